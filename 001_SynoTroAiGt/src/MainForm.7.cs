using System.IO;
using System.Windows.Forms;
using SynoTro.Ai.Gt.Core;
using SynoTro.Ai.Gt.Studio;

namespace SynoTro.Ai.Gt;

/// <summary>The Spotify qualification dialog and spotify_control.</summary>
internal sealed partial class MainForm
{
    private ISpotifyPlatform? spotifyPlatform;
    private SpotifyProfile? spotifyProfile;
    private long spotifyProfileRevision;
    private Guid spotifyProfileSession;
    private string? spotifyProfileAccount;
    private SpotifyExecutor? spotifyExecutor;
    private SpotifyObservation? spotifyObservation;
    private DateTimeOffset spotifyObservedAt;
    private Form? spotifyQualificationDialog;

    private sealed partial class SpotifyQualificationScope
    {
        internal void Build(MainForm form)
        {
            owner = form;
            generation = form.liveGeneration;
            session = form.settings.Gate.SessionId;
            account = form.settings.Gate.AccountId;
            builder = new SpotifyQualificationSession(form.spotifyProfile);
            dialog = new Form { Text = "Spotify", Width = 760, Height = 640 };
            locale = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            locale.Items.AddRange(["it", "en", "es", "fr", "de"]);
            locale.SelectedItem = locale.Items.Contains(form.settings.Locale) ? form.settings.Locale : "it";
            english = (string)locale.SelectedItem != "it";
            inspect = new Button { Text = form.L("inspect_spotify"), AutoSize = true };
            list = new ListBox { Width = 720, Height = 260, HorizontalScrollbar = true };
            role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            foreach (var value in Enum.GetValues(typeof(SpotifyRole))) role.Items.Add(value);
            seconds = new CheckBox { Text = form.L("progressSeconds"), AutoSize = true };
            attestation = new CheckBox { Text = form.L("spotifyOptIn"), AutoSize = true };
            select = new Button { Text = form.L("select"), AutoSize = true, Enabled = false };
            var save = new Button { Text = form.L("saveReport"), AutoSize = true };
            status = new Label { Width = 720, Height = 60 };
            locale.SelectedIndexChanged += (_, _) => english = (string)locale.SelectedItem != "it";
            locale.SelectedIndexChanged += ResetProfile;
            inspect.Click += Inspect;
            list.SelectedIndexChanged += ResetAttestation;
            select.Click += (_, _) => RefreshAsync();
            save.Click += SaveProfile;
            dialog.FormClosed += OnClosed;
            var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            layout.Controls.AddRange([locale, inspect, list, role, seconds, attestation, select, save, status]);
            dialog.Controls.Add(layout);
            registration = form.nativeLifetime.Token.Register(CloseDialog);
        }
    }

    private void ShowSpotifyQualification()
    {
        if (spotifyQualificationDialog is { IsDisposed: false } open) { open.Activate(); return; }
        var scope = new SpotifyQualificationScope();
        scope.Build(this);
        spotifyQualificationDialog = scope.dialog;
        scope.dialog.Show(this);
    }

    private bool SpotifyProfileCurrent() => spotifyProfile is not null && spotifyObservation is not null
        && spotifyProfileSession == settings.Gate.SessionId && spotifyProfileAccount == settings.Gate.AccountId;

    /// <summary>
    /// spotify_control through the executor; without a current profile nothing is qualified, so only
    /// the installation and window are reported.
    /// </summary>
    private async Task<(string, PcResult?)> ExecuteSpotifyAsync(PcAction action, Func<bool> current, CancellationToken cancellation)
    {
        var platform = spotifyPlatform ??= new WindowsSpotifyPlatform(settings.Locale, () => clock.Now);
        var revision = spotifyProfileRevision;
        var executor = SpotifyProfileCurrent()
            ? spotifyExecutor ??= new SpotifyExecutor(platform, spotifyProfile!, () => clock.Now)
            : new SpotifyExecutor(platform, new SpotifyProfile("", "", settings.Locale, [], default), () => clock.Now);
        bool Current() => current() && revision == spotifyProfileRevision;
        var execution = await executor.ExecuteAsync(action, Current, cancellation);
        NativeExecution.RequireCurrent(Current, cancellation);
        if (SpotifyProfileCurrent() && execution.Result.Data is SpotifyResultData { Spotify.Installed: true } data)
        {
            spotifyObservation = data.Spotify;
            spotifyObservedAt = clock.Now;
            nextCapabilities = default;
        }
        return (execution.Status, execution.Result);
    }

    private void ExportReport(string kind, string json, Func<bool> current)
    {
        using var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = $"{kind}-{clock.Now:yyyyMMdd-HHmmss}.json" };
        if (dialog.ShowDialog(this) == DialogResult.OK && current()) File.WriteAllText(dialog.FileName, json);
    }

    private void CloseDialogOnUi(Form dialog)
    {
        if (dialog.IsDisposed) return;
        if (dialog.InvokeRequired) dialog.BeginInvoke(new Action(() => CloseDialogOnUi(dialog)));
        else dialog.Close();
    }
}
