/*
 * Drives two qualification dialogs, one for a studio application and one for Spotify. Each dialog
 * inspects the target window's visible automation controls, lists them, and lets the user bind a
 * chosen control to a role, building an observed profile that is stored on the owning form and in
 * settings. Every handler rechecks Current() or a captured liveness predicate after each await, so
 * results that arrive after the dialog closed or the session or generation changed are dropped.
 * Inspect must run before Select, because selection indexes into the snapshot that inspection left
 * in visible.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SynoTro.Ai.Gt.Core;
using SynoTro.Ai.Gt.Studio;
using Microsoft.Web.WebView2.Core;

namespace SynoTro.Ai.Gt;

internal sealed partial class MainForm : Form
{
    private sealed partial class StudioQualificationScope
    {
        /// <summary>
        /// Returns at once when the checkbox already matches owner.watcherEnabled, so setting
        /// Checked again in the finally block does nothing further if that change re-raises this
        /// handler.
        /// </summary>
        internal async void ToggleStudioWatch(object? sender, EventArgs e)
        {
            if (watch.Checked == owner.watcherEnabled) return;
            watch.Enabled = false;
            // Captures the gate epoch, revision and session before the await, so LiveNow reports
            // false if any of them moves while the action runs.
            var epoch = owner.gate.Epoch; var revision = owner.gate.Revision; var session = owner.settings.Gate.SessionId;
            bool LiveNow() => Current() && owner.LiveCurrent(generation, session, epoch, revision);
            try
            {
                // The requested watcher state is watch.Checked, and the status shows the watcher
                // text only when the result's first item is "completed".
                var result = await owner.ExecuteStudioWatchAsync(new PcAction("studio_watch", null, null, null, null, null, null, null, null, null, watch.Checked, null, null), LiveNow, owner.nativeLifetime.Token);
                if (LiveNow()) status.Text = result.Item1 == "completed" ? owner.PcText("watcher") : owner.PcText("alertFirst");
            }
            catch (OperationCanceledException) { }
            catch (InvalidOperationException) { }
            finally { if (!watch.IsDisposed) { watch.Checked = owner.watcherEnabled; watch.Enabled = true; } }
        }

        internal async void InspectStudio(object? sender, EventArgs e)
        {
            inspect.Enabled = false;
            try
            {
                var snap = await ResolveStudioAsync();
                if (!Current()) return;
                // visible is replaced even when the snapshot is null, which leaves Select disabled
                // until a later inspection succeeds.
                visible = snap; list.Items.Clear(); if (snap is null) { status.Text = owner.L("identityMissing"); select.Enabled = false; return; }
                var observedProfile = owner.observedProfile;
                // When the stored profile no longer binds to this snapshot and locale, the
                // builder, profile, receipt, watcher flag and incident id are all cleared
                // together.
                if (observedProfile is not null && !observedProfile.Bound(snap, owner.settings.Locale)) {
                    builder = new(null); owner.observedProfile = null; owner.studioReceipt = null; owner.watcherEnabled = false; watch.Checked = false; owner.editorIncidentId = null;
                }
                // Names are cut to 150 characters, so a 200-character name shows only its first
                // 150. Offscreen controls are tagged.
                foreach (var c in snap.Controls) list.Items.Add($"{c.ControlType} | {c.Name[..Math.Min(150,c.Name.Length)]} | {c.AutomationId} | {string.Join(',',c.Patterns)}{(c.Offscreen?" [offscreen]":"")}");
                select.Enabled = true; status.Text = $"{owner.studioInstallation.Publisher} · {snap.Version} · {snap.Controls.Length} · {owner.L("notQualified")}";
            }
            catch (Exception) { if (Current()) status.Text = owner.L("notQualified"); }
            finally { if (!dialog.IsDisposed) inspect.Enabled = true; }
        }

        internal async void SelectStudio(object? sender, EventArgs e)
        {
            // Needs a prior inspection, a list selection and a chosen role. Otherwise the handler
            // does nothing.
            if (visible is null || list.SelectedIndex < 0 || role.SelectedItem is not StudioRole selectedRole) return;
            // The list index maps straight into visible.Controls because the list was filled in
            // the same order.
            var selected = visible.Controls[list.SelectedIndex]; select.Enabled = false;
            try
            {
                var snap = await ResolveStudioAsync();
                if (!Current() || snap is null) return;
                // Re-resolves the window and finds the same control by runtime id, name,
                // automation id and type. FindIndex gives -1 when none matches, and that value is
                // passed to Observe unchanged.
                var index = Array.FindIndex(snap.Controls, c => c.RuntimeId == selected.RuntimeId && c.Name == selected.Name && c.AutomationId == selected.AutomationId && c.ControlType == selected.ControlType);
                // The incident role cannot be observed until an incident is picked in
                // incidentList.
                if (selectedRole == StudioRole.Incident && incidentList.SelectedItem is not string) { status.Text = owner.PcText("incidentRequired"); return; }
                var observed = builder.Observe(snap,owner.settings.Locale,index,selectedRole,attestation.Checked,owner.clock.Now);
                owner.observedProfile = observed; if (selectedRole == StudioRole.Incident) owner.editorIncidentId = (string)incidentList.SelectedItem!;
                // A receipt is produced only when the observed profile yields a live profile.
                // Otherwise the receipt is cleared.
                var live = observed.LiveProfile(); owner.studioReceipt = live is null ? null : StudioCalibration.Qualify(live,snap,owner.settings.Locale,owner.clock.Now);
                // The serialized record and its identity are written to settings, then saved.
                owner.settings.StudioQualificationRecord = JsonSerializer.Serialize(observed,Json); owner.settings.StudioProfileIdentity = observed.Identity; owner.Save();
                status.Text = owner.PcText("observedRoles") + string.Join(", ",observed.Controls.Select(c=>c.Role)) + "\n" + owner.L(owner.studioReceipt is null ? "notQualified" : "qualified");
                owner.nextCapabilities = default;
            }
            catch (Exception) { if (Current()) status.Text = owner.PcText("selectionChanged"); }
            finally { if (!dialog.IsDisposed) select.Enabled = true; }
        }

        internal async Task<StudioSnapshot?> ResolveStudioAsync()
        {
            // Creates the platform lazily and runs its Resolve on platformWorker. The installation
            // is stored before the window is inspected.
            owner.studioPlatform ??= new WindowsStudioPlatform();
            var resolved = await owner.platformWorker.RunAsync(_ => owner.studioPlatform.Resolve(), owner.lifetime.Token);
            if (!Current() || resolved is null) return null;
            owner.studioInstallation = resolved;
            return await owner.InspectQualifiedWindowAsync(Current, owner.nativeLifetime.Token);
        }
    }

    private sealed partial class SpotifyQualificationScope
    {
        public CheckBox attestation;
        public MainForm owner;
        public Form dialog;
        public long generation;
        public Guid session;
        public string? account;
        public ComboBox locale;
        public SpotifyQualificationSession builder;
        public Button select;
        public SpotifySnapshot? visible;
        public ListBox list;
        public Button inspect;
        public Label status;
        public bool english;
        public ComboBox role;
        public CheckBox seconds;
        /// <summary>
        /// Disposed in OnClosed along with the dialog.
        /// </summary>
        public CancellationTokenRegistration registration;

        internal void ResetAttestation(object? sender, EventArgs e) { attestation.Checked = false; }
        internal void CloseDialog() => owner.CloseDialogOnUi(dialog);
        /// <summary>
        /// True only while the dialog is open and the generation, session and account still match
        /// the owner's, with native work not cancelled.
        /// </summary>
        internal bool Current() => !dialog.IsDisposed && generation == owner.liveGeneration && session == owner.settings.Gate.SessionId && account == owner.settings.Gate.AccountId && !owner.nativeLifetime.IsCancellationRequested;
        internal async Task<SpotifySnapshot?> SpInspect()
        {
            owner.spotifyPlatform ??= new WindowsSpotifyPlatform(locale.Text,()=>owner.clock.Now);
            // Currency is checked again after each native await, before the result is used.
            var installation=await owner.spotifyPlatform.ResolveAsync(Current,owner.nativeLifetime.Token); NativeExecution.RequireCurrent(Current,owner.nativeLifetime.Token);
            if(installation is null) return null;
            var snapshot=await owner.spotifyPlatform.InspectAsync(installation,Current,owner.nativeLifetime.Token); NativeExecution.RequireCurrent(Current,owner.nativeLifetime.Token);
            return snapshot;
        }
        /// <summary>
        /// Bumps the profile revision, drops the profile and executor, and rebuilds the platform
        /// from the current locale text. The dialog is returned to its uninspected state.
        /// </summary>
        internal void ResetProfile(object? sender, EventArgs e)
        {
            owner.spotifyProfileRevision++;
            owner.spotifyProfile=null;
            builder=new(null);
            owner.spotifyPlatform=new WindowsSpotifyPlatform(locale.Text,()=>owner.clock.Now);
            owner.spotifyExecutor=null;
            select.Enabled=false;
            visible=null;
            list.Items.Clear();
        }
        internal async void Inspect(object? _,EventArgs __)
        {
            inspect.Enabled=false;select.Enabled=false;list.Items.Clear();
            try { visible=await SpInspect();
                if(!Current() ) return;
                // Status text is chosen in English or Italian by the english flag.
                if(visible is null){status.Text=english?"Signed Spotify installation/window not recognized. Open Spotify yourself.":"Installazione/finestra Spotify firmata non riconosciuta. Apri Spotify personalmente.";return;}
                // A profile that no longer binds to the new snapshot at the current time is
                // discarded, and the revision is bumped.
                if(owner.spotifyProfile is not null&&!owner.spotifyProfile.Bound(visible,owner.clock.Now)){owner.spotifyProfile=null;builder=new(null);owner.spotifyProfileRevision++;}
                // Each row shows the name cut to 160 characters and the value cut to 80.
                foreach(var c in visible.Controls) list.Items.Add($"{c.ControlType} | {c.Name[..Math.Min(160,c.Name.Length)]} | {c.Value[..Math.Min(80,c.Value.Length)]} | {c.AutomationId} | {string.Join(',',c.Patterns)}");
                select.Enabled=true; status.Text=$"{visible.Version} · {visible.Controls.Length} · {owner.L("notQualified")}"; }
            catch(Exception) { if(Current()) status.Text=owner.L("notQualified"); }
            finally { if(!dialog.IsDisposed) inspect.Enabled=true; }}
        /// <summary>
        /// Exports only when both the owner's profile and this dialog are current, as indented JSON
        /// tagged with kind "spotify".
        /// </summary>
        internal void SaveProfile(object? _,EventArgs __){if(owner.SpotifyProfileCurrent()&&Current())owner.ExportReport("qualification",JsonSerializer.Serialize(new{Kind="spotify",Profile=owner.spotifyProfile!,Qualified=owner.spotifyObservation!.Qualified,ObservedAt=owner.spotifyObservedAt},new JsonSerializerOptions(Json){WriteIndented=true}),Current);}
        /// <summary>
        /// Releases the registration, clears the owner's dialog reference, disposes the dialog and
        /// resets nextCapabilities.
        /// </summary>
        internal void OnClosed(object? _,FormClosedEventArgs __){registration.Dispose();owner.spotifyQualificationDialog=null;dialog.Dispose();owner.nextCapabilities=default;}
    }
}
