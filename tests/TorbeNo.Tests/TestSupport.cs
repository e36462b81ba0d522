/*
 * Ui runs each test body on one background STA thread with a Windows Forms synchronization
 * context, pumping messages until the body's task ends. It also offers polling waits, a recursive
 * control search and the slide show file. Site starts the Node server from the stubs folder on a
 * free loopback port and routes brilelia.vn to it through WEBVIEW2_STANDIN_HOSTS. It can sign in
 * and select a class, and lets tests call its JSON API. Both classes set process-wide environment
 * variables, so a test sees the values set last.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TorbeNo.Tests;

/// <summary>
/// Runs test bodies on one UI thread with a WindowsFormsSynchronizationContext, pumping its
/// messages until the body ends, as the program's message loop would.
/// </summary>
internal static class Ui
{
    /// <summary>
    /// Each Run adds one item, and the single UI thread takes items one at a time in the order
    /// added.
    /// </summary>
    private static readonly BlockingCollection<Action> Work = [];

    static Ui()
    {
        var thread = new Thread(() =>
        {
            // This is set before any work runs, so awaits inside a body resume on this thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var work in Work.GetConsumingEnumerable())
            {
                work();
            }
        }) { IsBackground = true };
        // Windows Forms controls expect a single-threaded apartment, and the apartment must be set
        // before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Func<Task> body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try
            {
                var task = body();
                var deadline = DateTime.UtcNow.AddSeconds(120);
                while (!task.IsCompleted && DateTime.UtcNow < deadline)
                {
                    // Continuations posted to the context run only when messages are pumped, so
                    // without this a body that awaits would never resume; the sleep keeps the loop
                    // from spinning.
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
                // GetBaseException unwraps the AggregateException to the first real error. After
                // 120 seconds the body is reported as timed out, even though its task is left
                // unfinished.
                failure = task.IsCompleted ? task.Exception?.GetBaseException() : new TimeoutException("The test body did not end.");
            }
            catch (Exception error)
            {
                failure = error;
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        if (failure is not null)
        {
            // Rethrows on the test's own thread and keeps the original stack trace.
            ExceptionDispatchInfo.Capture(failure).Throw();
        }
    }

    public static Task Until(Func<bool> condition, string what, int seconds = 20) =>
        Until(() => Task.FromResult(condition()), x => x, what, seconds);

    /// <summary>
    /// Reads at least once and checks the condition before the deadline, so a value that is met
    /// late still returns. Reads come about every 100 ms, roughly 200 over the default 20 seconds.
    /// </summary>
    public static async Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> condition, string what, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = await read();
            if (condition(value))
            {
                return value;
            }
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException($"Waited in vain for {what}; last: {value}");
            }
            await Task.Delay(100);
        }
    }

    public static IEnumerable<T> All<T>(Control root) where T : Control =>
        root.Controls.Cast<Control>().SelectMany(child => (child is T found ? [found] : Enumerable.Empty<T>()).Concat(All<T>(child)));

    /// <summary>
    /// Single throws unless the form holds exactly one WebView2, and the result is null until its
    /// CoreWebView2 has been initialized.
    /// </summary>
    public static CoreWebView2 Page(Control form) => All<WebView2>(form).Single().CoreWebView2!;

    /// <summary>
    /// A slide show stand-in file (x y width height slide) for the native stand-in to read.
    /// </summary>
    public static string SlideShow(string content = "0 0 800 600 1")
    {
        // The path is fixed, so every call overwrites the same file.
        var file = Path.Combine(Path.GetTempPath(), "torbeno-test-show.txt");
        File.WriteAllText(file, content);
        Environment.SetEnvironmentVariable("POWERPOINT_STANDIN", file);
        return file;
    }
}

/// <summary>
/// The BRILELIA site stand-in on a free port of this machine, for one test; WebView2's stand-in
/// forwards brilelia.vn to it.
/// </summary>
internal sealed class Site : IDisposable
{
    private readonly Process _node;
    private readonly HttpClient _http;

    public Site(bool signIn = true, string? selected = "10a1-toan")
    {
        // Port 0 makes the system choose a free port; the listener is stopped so that the server
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = AppContext.BaseDirectory;
        // Walks up from the output folder until it reaches a folder containing stubs.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        }
        var start = new ProcessStartInfo("node", $"\"{Path.Combine(root, "stubs", "brilelia-site", "server.js")}\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        start.EnvironmentVariables["BRILELIA_SITE_PORT"] = port.ToString();
        _node = Process.Start(start)!;
        // Blocks until the server writes its first line, before any request is sent to the port.
        _node.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_HOSTS", $"brilelia.vn=http://127.0.0.1:{port}");
        _http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        if (signIn)
        {
            // The constructor blocks here; PostAsync uses ConfigureAwait(false), so its
            // continuations do not need the UI thread that may be blocked.
            PostAsync("api/login", new { username = "giaovien", password = "brilelia123" }).Wait();
        }
        if (selected is not null)
        {
            PostAsync("api/select-class", new { value = selected }).Wait();
        }
    }

    public async Task<JsonElement> GetAsync(string path) =>
        JsonDocument.Parse(await _http.GetStringAsync(path).ConfigureAwait(false)).RootElement.Clone();

    public async Task<JsonElement> PostAsync(string path, object body)
    {
        var reply = await _http.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")).ConfigureAwait(false);
        return JsonDocument.Parse(await reply.Content.ReadAsStringAsync().ConfigureAwait(false)).RootElement.Clone();
    }

    public Task<JsonElement> AnswerAsync(string id, string answer) => PostAsync("api/scan/answer", new { id, answer });

    public Task<JsonElement> CommandAsync(string command) => PostAsync("api/remote/command", new { command });

    public void Dispose()
    {
        _http.Dispose();
        _node.Kill();
        // Waiting for exit ensures the server is gone before the next test starts another one.
        _node.WaitForExit();
    }
}
