/*
 * Supplies fixed user-interface text in five languages for the LiveOps screens: setup prompts,
 * confirmation questions, status messages and error notices. The strings sit in one static table
 * built once, when the type is first used, and are only read afterwards. Callers pass a locale
 * code and a key to Get. Get picks the matching language column and falls back to Italian for an
 * unknown locale. An unknown key comes back unchanged, so the caller still has something to
 * display.
 */
namespace SynoTro.Ai.Gt;

/// <summary>Shared, offline, non-secret text for the integrated LiveOps surfaces.</summary>
internal static class LiveOpsText
{
    /// <summary>
    /// Maps each message key to an array whose positions must follow the same order as the locale
    /// list in Get: Italian at 0, English at 1, Spanish at 2, French at 3, German at 4. If an array
    /// were shorter than five, a locale past its end would throw IndexOutOfRangeException in Get
    /// instead of falling back. Keys are compared ordinally, so "Yes" and "yes" are different keys.
    /// The initializer uses indexer assignment, not Add, so a repeated key silently replaces the
    /// earlier entry instead of throwing. Entries such as appealDraft hold {0}/{1} placeholders
    /// that the caller must fill with string.Format. Entries such as observedRoles end in a space
    /// or colon so that text can be appended.
    /// </summary>
    private static readonly Dictionary<string, string[]> Text = new(StringComparer.Ordinal)
    {
        ["wizard"] = ["Configura Studio", "Set up Studio", "Configurar Studio", "Configurer Studio", "Studio einrichten"],
        ["guarded"] = ["Osservazione e controllo sono facoltativi. La firma identifica l’app Studio; i controlli LIVE richiedono una versione verificata. Questa configurazione guidata non avvia una LIVE.", "Observation and control are optional. The signature identifies the Studio app; LIVE controls need a verified version. Guided setup never starts LIVE.", "Observación y control opcionales. La firma identifica la app Studio; los controles LIVE necesitan una versión verificada. Esta configuración guiada no inicia una LIVE.", "Observation et contrôle facultatifs. La signature identifie Studio ; les commandes LIVE nécessitent une version vérifiée. Cette configuration guidée ne lance pas de LIVE.", "Beobachtung und Steuerung sind optional. Die Signatur identifiziert Studio; LIVE-Steuerungen brauchen eine geprüfte Version. Die Einrichtung startet keinen LIVE."],
        ["logsOptIn"] = ["Consento la lettura limitata dei registri di Studio", "Allow bounded Studio log observation", "Permitir lectura limitada de registros de Studio", "Autoriser la lecture limitée des journaux Studio", "Begrenztes Lesen der Studio-Protokolle erlauben"],
        ["nativeOptIn"] = ["Consento i controlli Studio qualificati, con conferma", "Allow qualified Studio controls with confirmation", "Permitir controles Studio calificados con confirmación", "Autoriser les commandes Studio qualifiées avec confirmation", "Geprüfte Studio-Steuerungen mit Bestätigung erlauben"],
        ["verify"] = ["Verifica installazione firmata", "Verify signed installation", "Verificar instalación firmada", "Vérifier l’installation signée", "Signierte Installation prüfen"],
        ["inspect"] = ["Ispeziona la finestra Studio autorizzata", "Inspect the authorized Studio window", "Inspeccionar ventana Studio autorizada", "Inspecter la fenêtre Studio autorisée", "Autorisierte Studio-Fensterstruktur prüfen"],
        ["notQualified"] = ["Controlli LIVE disabilitati: questa versione di Studio non è ancora verificata. Avvio/arresto LIVE non disponibili.", "LIVE controls disabled: this Studio version has not yet been verified. LIVE start/stop unavailable.", "Controles LIVE desactivados: esta versión de Studio aún no está verificada. Inicio/parada LIVE no disponibles.", "Commandes LIVE désactivées : cette version de Studio n’est pas encore vérifiée. Démarrage/arrêt LIVE indisponibles.", "LIVE-Steuerungen deaktiviert: Diese Studio-Version ist noch nicht geprüft. LIVE-Start/Stopp nicht verfügbar."],
        ["identityMissing"] = ["Installazione firmata supportata non trovata. Non viene eseguito alcun programma.", "Supported signed installation not found. No program is executed.", "No se encontró una instalación firmada compatible. No se ejecuta ningún programa.", "Installation signée prise en charge introuvable. Aucun programme exécuté.", "Unterstützte signierte Installation nicht gefunden. Kein Programm wird ausgeführt."],
        ["windowMissing"] = ["Nessuna finestra Studio univoca. Apri Studio manualmente e riprova l’ispezione.", "No unique Studio window. Open Studio manually and inspect again.", "No hay una ventana Studio única. Abre Studio manualmente y repite la inspección.", "Aucune fenêtre Studio unique. Ouvrez Studio manuellement puis inspectez à nouveau.", "Kein eindeutiges Studio-Fenster. Studio manuell öffnen und erneut prüfen."],
        ["inspection"] = ["Elementi della finestra osservati, senza azioni:", "Window elements observed without actions:", "Elementos de ventana observados sin acciones:", "Éléments de fenêtre observés sans action :", "Fensterelemente ohne Aktion beobachtet:"],
        ["stopMedia"] = ["■ STOP media locale", "■ STOP local media", "■ STOP medios locales", "■ STOP médias locaux", "■ Lokale Medien STOPP"],
        ["sourceTitle"] = ["Credenziale sorgente output", "Output source credential", "Credencial de fuente output", "Identifiant de la source output", "Zugang zur Ausgabequelle"],
        ["sourceSecret"] = ["Questo URL è segreto: permette al ricevitore di riprodurre la tua Regia. Copialo nella sorgente browser Studio. Non condividerlo; rigenerarlo revoca il precedente. Aprirlo qui è solo una prova del lettore, non della LIVE.", "This URL is secret: it lets the receiver play your Regia. Copy it into the Studio browser source. Do not share it; rotation revokes the previous URL. Opening it tests the player, not the LIVE.", "Esta URL es secreta: permite reproducir tu Regia. Cópiala en la fuente navegador de Studio. No la compartas; regenerarla revoca la anterior. Abrirla prueba el reproductor, no la LIVE.", "Cette URL est secrète : elle permet la lecture de votre Regia. Copiez-la dans la source navigateur Studio. Ne la partagez pas ; la régénérer révoque l’ancienne. Son ouverture teste le lecteur, pas le LIVE.", "Diese URL ist geheim: Sie erlaubt dem Empfänger die Regia-Wiedergabe. In die Studio-Browserquelle kopieren. Nicht teilen; Erneuern widerruft die alte URL. Öffnen prüft den Player, nicht den LIVE."],
        ["reveal"] = ["Mostra URL segreto", "Reveal secret URL", "Mostrar URL secreta", "Afficher l’URL secrète", "Geheime URL anzeigen"],
        ["copySource"] = ["Copia URL sorgente", "Copy source URL", "Copiar URL de fuente", "Copier l’URL source", "Quell-URL kopieren"],
        ["openSource"] = ["Apri il lettore nel browser", "Open player in browser", "Abrir reproductor en navegador", "Ouvrir le lecteur dans le navigateur", "Player im Browser öffnen"],
        ["confirmLaunch"] = ["Aprire l’app TikTok LIVE Studio firmata? Questo non avvia la LIVE.", "Open the signed TikTok LIVE Studio app? This does not start LIVE.", "¿Abrir TikTok LIVE Studio firmado? Esto no inicia la LIVE.", "Ouvrir l’application TikTok LIVE Studio signée ? Cela ne lance pas le LIVE.", "Signierte TikTok LIVE Studio-App öffnen? Dies startet keinen LIVE."],
        ["confirmPrepare"] = ["Preparare Studio con i controlli verificati? Questa azione non avvia una LIVE.", "Prepare Studio using verified controls? This action does not start LIVE.", "¿Preparar Studio con controles verificados? Esta acción no inicia una LIVE.", "Préparer Studio avec les commandes vérifiées ? Cette action ne lance pas de LIVE.", "Studio mit geprüften Steuerungen vorbereiten? Dies startet keinen LIVE."],
        ["confirmStart"] = ["Avviare adesso la LIVE TikTok per questo account? Conferma solo se la scena e l’audio sono pronti.", "Start TikTok LIVE now for this account? Confirm only when the scene and audio are ready.", "¿Iniciar ahora TikTok LIVE para esta cuenta? Confirma solo si la escena y el audio están listos.", "Démarrer TikTok LIVE maintenant pour ce compte ? Confirmez si la scène et le son sont prêts.", "TikTok LIVE jetzt für dieses Konto starten? Nur bei bereiter Szene und Ton bestätigen."],
        ["confirmStop"] = ["Arrestare la LIVE TikTok di questo account? Questa azione è distinta da STOP media.", "Stop this account’s TikTok LIVE? This action is separate from media STOP.", "¿Detener TikTok LIVE de esta cuenta? Esta acción es distinta de STOP de medios.", "Arrêter le TikTok LIVE de ce compte ? Cette action est distincte du STOP médias.", "TikTok LIVE dieses Kontos beenden? Diese Aktion ist vom Medien-STOPP getrennt."],
        ["qualified"] = ["Controlli verificati per questa finestra. Ogni azione verrà ricontrollata e richiederà conferma.", "Controls verified for this window. Each action is rechecked and requires confirmation.", "Controles verificados para esta ventana. Cada acción se revisa y requiere confirmación.", "Commandes vérifiées pour cette fenêtre. Chaque action est revérifiée et demande confirmation.", "Steuerungen für dieses Fenster geprüft. Jede Aktion wird erneut geprüft und bestätigt."],
        ["guide"] = ["Guida alla connessione", "Connection guide", "Guía de conexión", "Guide de connexion", "Verbindungsassistent"],
        ["spotify"] = ["Configura Spotify", "Set up Spotify", "Configurar Spotify", "Configurer Spotify", "Spotify einrichten"],
        ["yes"] = ["Sì", "Yes", "Sí", "Oui", "Ja"],
        ["no"] = ["No", "No", "No", "Non", "Nein"],
        ["back"] = ["← Indietro", "← Back", "← Volver", "← Retour", "← Zurück"],
        ["update"] = ["Aggiorna", "Update", "Actualizar", "Mettre à jour", "Aktualisieren"],
        ["select"] = ["Usa il controllo selezionato per il ruolo", "Use the selected control for the role", "Usar el control seleccionado para el rol", "Utiliser le contrôle sélectionné pour le rôle", "Ausgewähltes Element für die Rolle verwenden"],
        ["inspect_spotify"] = ["Ispeziona la finestra Spotify", "Inspect the Spotify window", "Inspeccionar la ventana de Spotify", "Inspecter la fenêtre Spotify", "Spotify-Fenster prüfen"],
        ["progressSeconds"] = ["Avanzamento in secondi", "Progress in seconds", "Progreso en segundos", "Progression en secondes", "Fortschritt in Sekunden"],
        ["spotifyOptIn"] = ["Consento i controlli Spotify qualificati", "Allow qualified Spotify controls", "Permitir controles de Spotify calificados", "Autoriser les commandes Spotify qualifiées", "Geprüfte Spotify-Steuerungen erlauben"],
        ["saveReport"] = ["Salva il rapporto", "Save report", "Guardar informe", "Enregistrer le rapport", "Bericht speichern"],
        ["watcher"] = ["Osservazione dei registri attiva.", "Log observation is on.", "Observación de registros activa.", "Observation des journaux activée.", "Protokollbeobachtung aktiv."],
        ["alertFirst"] = ["Registri di Studio non trovati: osservazione non attiva.", "Studio logs not found: observation is off.", "No se encontraron registros de Studio: observación inactiva.", "Journaux Studio introuvables : observation désactivée.", "Studio-Protokolle nicht gefunden: Beobachtung aus."],
        ["incidentRequired"] = ["Scegli prima un incidente.", "Choose an incident first.", "Elige primero un incidente.", "Choisissez d’abord un incident.", "Zuerst einen Vorfall wählen."],
        ["observedRoles"] = ["Ruoli osservati: ", "Observed roles: ", "Roles observados: ", "Rôles observés : ", "Beobachtete Rollen: "],
        ["selectionChanged"] = ["La finestra è cambiata: ispeziona di nuovo e riseleziona.", "The window changed: inspect again and select again.", "La ventana cambió: inspecciona y selecciona de nuevo.", "La fenêtre a changé : inspectez et sélectionnez à nouveau.", "Das Fenster hat sich geändert: erneut prüfen und auswählen."],
        ["appealDraft"] = ["Buongiorno, il {0} il mio account ha ricevuto questa segnalazione: «{1}». Ritengo che sia un errore e chiedo una revisione.", "Hello, on {0} my account received this notice: “{1}”. I believe it is a mistake and ask for a review.", "Hola, el {0} mi cuenta recibió este aviso: «{1}». Creo que es un error y solicito una revisión.", "Bonjour, le {0} mon compte a reçu cet avis : « {1} ». Je pense qu’il s’agit d’une erreur et je demande un réexamen.", "Hallo, am {0} erhielt mein Konto diesen Hinweis: „{1}“. Ich halte das für einen Fehler und bitte um Prüfung."],
        ["browser_missing"] = ["Runtime del browser (WebView2) non disponibile su questo PC: la pagina non può essere mostrata.", "The browser runtime (WebView2) is missing on this PC: the page cannot be shown.", "Falta el runtime del navegador (WebView2) en este PC: la página no se puede mostrar.", "Le runtime du navigateur (WebView2) manque sur ce PC : la page ne peut pas s’afficher.", "Die Browser-Laufzeit (WebView2) fehlt auf diesem PC: die Seite kann nicht angezeigt werden."],
        ["confirm_browser"] = ["Conferma questo PC nel browser con il codice:", "Confirm this PC in the browser with the code:", "Confirma este PC en el navegador con el código:", "Confirmez ce PC dans le navigateur avec le code :", "Diesen PC im Browser mit dem Code bestätigen:"],
        ["connecting_pc"] = ["Connessione del PC…", "Connecting the PC…", "Conectando el PC…", "Connexion du PC…", "PC wird verbunden…"],
        ["preparing_page"] = ["Preparazione della pagina…", "Preparing the page…", "Preparando la página…", "Préparation de la page…", "Seite wird vorbereitet…"],
        ["guide_done"] = ["Connessione completata.", "Connection complete.", "Conexión completada.", "Connexion terminée.", "Verbindung hergestellt."],
        ["guide_failed"] = ["Connessione non riuscita. Riprova.", "Connection failed. Try again.", "La conexión falló. Inténtalo de nuevo.", "La connexion a échoué. Réessayez.", "Verbindung fehlgeschlagen. Erneut versuchen."],
        ["guide_cancelled"] = ["Guida annullata.", "Guide cancelled.", "Guía cancelada.", "Guide annulé.", "Assistent abgebrochen."],
        ["guide_timeout"] = ["Tempo scaduto. Riprova.", "Timed out. Try again.", "Tiempo agotado. Inténtalo de nuevo.", "Délai dépassé. Réessayez.", "Zeitüberschreitung. Erneut versuchen."],
        ["pair_expired"] = ["Il codice è scaduto. Riavvia la guida.", "The code expired. Start the guide again.", "El código caducó. Reinicia la guía.", "Le code a expiré. Relancez le guide.", "Der Code ist abgelaufen. Assistent neu starten."],
        ["reconnect_required"] = ["Accesso scaduto: ricollega il PC.", "Sign-in expired: connect the PC again.", "El acceso caducó: vuelve a conectar el PC.", "Connexion expirée : reconnectez le PC.", "Anmeldung abgelaufen: PC erneut verbinden."],
        ["pair_required"] = ["Questo PC non è più collegato: avvia la guida alla connessione.", "This PC is no longer paired: start the connection guide.", "Este PC ya no está vinculado: inicia la guía de conexión.", "Ce PC n’est plus associé : lancez le guide de connexion.", "Dieser PC ist nicht mehr gekoppelt: Verbindungsassistent starten."],
        ["account_reauthentication_required"] = ["Accedi di nuovo all’account.", "Sign in to the account again.", "Vuelve a iniciar sesión en la cuenta.", "Reconnectez-vous au compte.", "Erneut beim Konto anmelden."],
        ["pc_connected"] = ["PC connesso.", "PC connected.", "PC conectado.", "PC connecté.", "PC verbunden."],
        ["pc_offline"] = ["PC non connesso.", "PC not connected.", "PC no conectado.", "PC non connecté.", "PC nicht verbunden."],
        ["live"] = ["LIVE in corso.", "LIVE in progress.", "LIVE en curso.", "LIVE en cours.", "LIVE läuft."],
        ["stopped"] = ["Media fermati.", "Media stopped.", "Medios detenidos.", "Médias arrêtés.", "Medien gestoppt."],
        ["update_started"] = ["Aggiornamento avviato.", "Update started.", "Actualización iniciada.", "Mise à jour lancée.", "Aktualisierung gestartet."],
        ["update_rejected"] = ["Aggiornamento rifiutato: il file non corrisponde.", "Update refused: the file does not match.", "Actualización rechazada: el archivo no coincide.", "Mise à jour refusée : le fichier ne correspond pas.", "Aktualisierung abgelehnt: Datei stimmt nicht überein."],
        ["update_failed"] = ["Aggiornamento non riuscito.", "Update failed.", "La actualización falló.", "La mise à jour a échoué.", "Aktualisierung fehlgeschlagen."],
        ["request_failed"] = ["Richiesta non riuscita.", "Request failed.", "La solicitud falló.", "La requête a échoué.", "Anfrage fehlgeschlagen."],
    };

    /// <summary>
    /// Returns the text for the key in the requested language, or the key itself when the table has
    /// no such entry. For example, Get("en", "yes") gives "Yes" and Get("de", "back") gives "←
    /// Zurück". The result is returned as stored, with no placeholder substitution. Because
    /// TryGetValue on a Dictionary throws ArgumentNullException for a null key, a null key is not
    /// treated like a missing one.
    /// </summary>
    public static string Get(string locale, string key)
    {
        // Array.IndexOf uses ordinary string equality, which is exact and case-sensitive. So "en"
        // matches position 1, but "EN", "en-US" or "pt" give -1. A null locale also gives -1,
        // because no element of the array is null. The order of this list is what links a locale
        // to a column of the table above.
        var index = Array.IndexOf(new[] { "it", "en", "es", "fr", "de" }, locale);
        // Math.Max turns the -1 from an unmatched locale into 0, so Get("pt", "yes") or Get("EN",
        // "yes") return the Italian "Sì" rather than failing. A key not in the table returns the
        // key string, so Get("en", "nope") yields "nope". The locale index is only applied after
        // the key is found.
        return Text.TryGetValue(key, out var value) ? value[Math.Max(index, 0)] : key;
    }
}
