using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Xunit;

// The program reads its service address and settings folder from the environment, which is one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SynoTro.Ai.Gt.Tests;

/// <summary>
/// The program's main window with its settings in a new folder. Every window lives on one UI thread,
/// since Mono hands all UI continuations to the first thread that ran WinForms.
/// </summary>
internal sealed class App : IDisposable
{
    private static readonly Control Ui = StartUi();
    public MainForm Form { get; private set; } = null!;
    public string Home { get; } = Path.Combine(Path.GetTempPath(), "synotro-" + Guid.NewGuid().ToString("N"));

    private static Control StartUi()
    {
        Control? ui = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ui = new Control();
            ui.CreateControl();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui!;
    }

    public App(string origin, ClientSettings? settings = null)
    {
        Environment.SetEnvironmentVariable("SYNOTRO_API", origin);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        settings?.Save();
        var shown = new ManualResetEventSlim();
        Ui.Invoke(new Action(() =>
        {
            Form = new MainForm(smoke: true);
            Form.Shown += (_, _) => shown.Set();
            Form.Show();
        }));
        Assert.True(shown.Wait(TimeSpan.FromSeconds(30)));
    }

    public T On<T>(Func<T> work) => (T)Form.Invoke(work);
    public object? Call(string method, params object?[] arguments) =>
        On(() => typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(Form, arguments));
    public Task<T> CallAsync<T>(string method, params object?[] arguments) => (Task<T>)Call(method, arguments)!;
    public Task CallAsync(string method, params object?[] arguments) => (Task)Call(method, arguments)!;
    public T Get<T>(string field) => On(() => (T)typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Form)!);
    public void Set(string field, object? value) => On(() => { typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(Form, value); return 0; });
    public ClientSettings Settings => Get<ClientSettings>("settings");
    public string Status => On(() => Form.Controls.OfType<TabControl>().Single().TabPages[0].Controls.OfType<Label>().Single().Text);
    public string Text(string key) => LiveOpsText.Get(Settings.Locale, key);

    /// <summary>Clicks the button with that text in an open window of the program.</summary>
    public void Click(string window, string button) => On(() =>
    {
        var form = Application.OpenForms.Cast<Form>().Single(f => f.Text == window && f.Owner == Form);
        IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(All).Prepend(c);
        All(form).OfType<Button>().First(b => b.Text == button).PerformClick();
        return 0;
    });

    public static async Task Until(Func<bool> condition, int seconds = 30)
    {
        for (var clock = Stopwatch.StartNew(); !condition(); await Task.Delay(100))
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException();
    }

    public void Dispose() => On(() => { Form.Close(); return 0; });

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}

/// <summary>The service stand-in of stubs/AtmoService, started for the tests on a free loopback port.</summary>
public sealed class StandIn : IDisposable
{
    private readonly Process process;
    private readonly HttpClient http = new();
    public string Origin { get; } = $"http://127.0.0.1:{App.FreePort()}/";
    public List<string> Output { get; } = [];

    public StandIn()
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SynoTroAiGt.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "AtmoService", "bin"), "AtmoService.dll", SearchOption.AllDirectories).First();
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Origin}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        process.OutputDataReceived += (_, e) => { lock (Output) Output.Add(e.Data ?? ""); };
        process.BeginOutputReadLine();
        App.Until(() => { try { return http.GetAsync(Origin + "atmolive/api/release/latest").Result.IsSuccessStatusCode; } catch (AggregateException) { return false; } }).Wait();
    }

    public async Task<JsonElement> Post(string path, object body)
    {
        using var response = await http.PostAsync(Origin + "atmolive/api/" + path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    public JsonElement[] Frames() => JsonDocument.Parse(http.GetStringAsync(Origin + "atmolive/api/stub/frames").Result).RootElement.EnumerateArray().ToArray();

    /// <summary>The final result the program sent for a command.</summary>
    public async Task<JsonElement> Result(JsonElement command)
    {
        var id = command.GetProperty("commandId").GetString();
        JsonElement[] Final() => Frames().Where(f => f.TryGetProperty("commandId", out var c) && c.GetString() == id
            && f.GetProperty("status").GetString() is not ("accepted" or "started")).ToArray();
        await App.Until(() => Final().Length > 0);
        return Final()[0];
    }

    /// <summary>A PC paired as a person would pair it on the service's website.</summary>
    internal async Task<ClientSettings> Paired()
    {
        var settings = new ClientSettings { Locale = "en" };
        var ticket = await Post("pair/start", new { deviceName = "test", locale = "en", deviceId = settings.Gate.DeviceId });
        var account = await Post("stub/approve", new { userCode = ticket.GetProperty("userCode").GetString() });
        settings.DeviceSecret = ticket.GetProperty("deviceSecret").GetString()!;
        settings.Gate.AccountId = account.GetProperty("accountId").GetString()!;
        return settings;
    }

    /// <summary>The program started paired and connected to the stand-in.</summary>
    internal async Task<App> Connected()
    {
        var app = new App(Origin, await Paired());
        await App.Until(() => app.Get<LiveGate>("gate").HasLease(DateTimeOffset.UtcNow));
        return app;
    }

    public void Dispose()
    {
        process.Kill();
        process.Dispose();
    }
}

/// <summary>A loopback HTTP server that answers each request as the test says.</summary>
internal sealed class Listener : IDisposable
{
    private readonly HttpListener listener = new();
    public string Origin { get; } = $"http://127.0.0.1:{App.FreePort()}/";
    public List<string> Requests { get; } = [];

    public Listener(Func<string, (int Status, string Body)> answer)
    {
        listener.Prefixes.Add(Origin);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var path = context.Request.Url!.AbsolutePath;
                lock (Requests) Requests.Add(path);
                var (status, body) = answer(path);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                if (status == 429) context.Response.AddHeader("Retry-After", "90");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => listener.Close();
}
