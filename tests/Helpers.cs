// Test helpers: the repository's folders, the stand-in server from stubs/, sign-in as the login
// page does, running a program and calling a private async step of a form or Kkm.
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json.Nodes;
using Valdevel.Print;

namespace Valdevel.Tests;

static class Repo
{
    public static readonly string Root = Find(AppContext.BaseDirectory);
    public static string Build => Path.Combine(Root, "build");
    public static string Stubs => Path.Combine(Root, "stubs");
    static string Find(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : Find(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    public static string Temp()
    {
        var dir = Path.Combine(Path.GetTempPath(), "valdevel-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Runs a program of the build folder under Mono and returns its exit code.</summary>
    public static int Run(string exe, params string[] args)
    {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Build, exe) + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false };
        using var process = Process.Start(info)!;
        if (!process.WaitForExit(600_000)) { process.Kill(); return -1; }
        return process.ExitCode;
    }

    /// <summary>
    /// Runs a test on the one UI thread with a message loop (Mono's Windows Forms takes one), as the
    /// program runs, so awaits inside forms come back to the thread that made them.
    /// </summary>
    public static void OnUiThread(Func<Task> body)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Ui.Value.Post(async _ => { try { await body(); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
        done.Wait();
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
    }

    static readonly Lazy<SynchronizationContext> Ui = new(() =>
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    });

    /// <summary>Awaits a private async method, as the program's timers do.</summary>
    public static Task Step(object target, string method) =>
        (Task)target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(target, null)!;

    /// <summary>Waits until the CUPS-PDF queue has written more PDFs than before.</summary>
    public static bool PdfArrives(int before)
    {
        for (var i = 0; i < 60 && Pdfs() <= before; i++) Thread.Sleep(500);
        return Pdfs() > before;
    }

    public static int Pdfs()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.pdf").Length : 0;
    }
}

/// <summary>stubs/server.py on a free port with a fresh state file, and the app's settings in a fresh folder.</summary>
sealed class StubServer : IDisposable
{
    readonly Process process;
    public readonly string Url;

    public StubServer()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var info = new ProcessStartInfo("python3", $"\"{Path.Combine(Repo.Stubs, "server.py")}\" {port}") { UseShellExecute = false, RedirectStandardOutput = true };
        info.EnvironmentVariables["VALDEVEL_STUB_STATE"] = Path.Combine(Repo.Temp(), "state.json");
        process = Process.Start(info)!;
        Url = $"http://127.0.0.1:{port}/api/v2/";
        for (var i = 0; i < 100; i++)
        {
            try { using var client = new TcpClient("127.0.0.1", port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        Environment.SetEnvironmentVariable("VALDEVEL_API_URL", Url);
        Store.Folder = Repo.Temp();
    }

    /// <summary>Signs in as the login page does, picks device 1 as Settings does and saves the config.</summary>
    public async Task<Api> SignIn(string printer = "PDF")
    {
        var api = new Api();
        var response = await api.Call("print/login", new { name = "Тест" }, "POST", "demo", "demo-secret");
        api.Token = response["token"]!.GetValue<string>();
        await api.Call("print/settings", new { name = "Тест", devices = new[] { 1 } }, "PUT");
        Store.Save("settings.json", new Config { Token = Store.Protect(api.Token), StationName = "Тест", LabelPrinter = printer, TagPrinter = printer, ReceiptPrinter = printer });
        return api;
    }

    /// <summary>The stub-only call a handheld or till makes.</summary>
    public async Task<JsonObject> Add(string path, object body)
    {
        using var api = new Api();
        return await api.Call("../../stub/" + path, body, "POST");
    }

    public void Dispose() { process.Kill(); process.Dispose(); }
}
