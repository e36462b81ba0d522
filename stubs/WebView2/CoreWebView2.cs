// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core) off Windows: the members TorbeNo
// uses, over Debian's headless Chromium spoken to through the DevTools protocol. Not the real
// runtime; see README.md.
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2HostResourceAccessKind
{
    Deny,
    Allow,
    DenyCors,
}

public enum CoreWebView2WebErrorStatus
{
    Unknown,
    CannotConnect,
    OperationCanceled,
}

public class CoreWebView2Settings
{
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus status)
    {
        IsSuccess = isSuccess;
        WebErrorStatus = status;
    }

    public bool IsSuccess { get; }
    public CoreWebView2WebErrorStatus WebErrorStatus { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
    {
        Source = source;
        WebMessageAsJson = json;
    }

    public string Source { get; }
    public string WebMessageAsJson { get; }

    public string TryGetWebMessageAsString()
    {
        using var document = JsonDocument.Parse(WebMessageAsJson);
        if (document.RootElement.ValueKind != JsonValueKind.String)
        {
            throw new ArgumentException("The message posted is not a string.");
        }
        return document.RootElement.GetString()!;
    }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

    public string Uri { get; }
    public bool Handled { get; set; }
}

/// <summary>
/// One Chromium per environment, with the environment's user-data folder, reached through its
/// browser-wide DevTools socket. Every reply and event is handed to the synchronization context
/// that created the environment (the UI thread), in the order it arrived.
/// </summary>
public class CoreWebView2Environment
{
    private static readonly List<Process> Browsers = [];
    // As with WebView2, environments of one user-data folder share its browser.
    private static readonly Dictionary<string, Task<CoreWebView2Environment>> Folders = [];
    private static readonly JsonSerializerOptions CommandOptions = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    // Script results keep their text as JSON.stringify writes it, not as DevTools escapes it.
    internal static readonly JsonSerializerOptions ResultOptions = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly Process _process;
    private readonly string _folder;
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly Dictionary<int, TaskCompletionSource<JsonElement>> _pending = [];
    private readonly SynchronizationContext? _context;
    private int _nextId;
    internal readonly Dictionary<string, CoreWebView2> Sessions = [];

    static CoreWebView2Environment()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            lock (Browsers)
            {
                foreach (var browser in Browsers)
                {
                    Kill(browser);
                }
            }
        };
    }

    private CoreWebView2Environment(Process process, string folder)
    {
        _process = process;
        _folder = folder;
        _context = SynchronizationContext.Current;
    }

    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
    {
        var folder = Path.GetFullPath(userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2StandIn"));
        if (!Folders.TryGetValue(folder, out var environment) || environment.IsFaulted ||
            (environment.IsCompleted && environment.Result._process.HasExited))
        {
            environment = Folders[folder] = LaunchAsync(folder);
        }
        return environment;
    }

    private static async Task<CoreWebView2Environment> LaunchAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        var portFile = Path.Combine(folder, "DevToolsActivePort");
        File.Delete(portFile);
        var browser = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_BROWSER");
        var start = new ProcessStartInfo(
            string.IsNullOrEmpty(browser) ? "/usr/bin/chromium" : browser,
            "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
            "--disable-component-update --disable-sync --disable-dev-shm-usage --remote-debugging-port=0 " +
            $"\"--user-data-dir={folder}\" about:blank")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        var process = Process.Start(start) ?? throw new InvalidOperationException("Chromium did not start.");
        // Chromium writes much to its streams; they are drained so it never blocks on them.
        process.ErrorDataReceived += (_, _) => { };
        process.OutputDataReceived += (_, _) => { };
        process.BeginErrorReadLine();
        process.BeginOutputReadLine();
        lock (Browsers)
        {
            Browsers.Add(process);
        }
        var environment = new CoreWebView2Environment(process, folder);
        try
        {
            string[] lines = [];
            for (var waited = 0; lines.Length < 2; waited += 100)
            {
                if (process.HasExited || waited > 30000)
                {
                    throw new InvalidOperationException("Chromium did not open its DevTools port.");
                }
                await Task.Delay(100);
                try
                {
                    lines = File.Exists(portFile) ? File.ReadAllLines(portFile) : [];
                }
                catch (IOException)
                {
                }
            }
            await environment._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{lines[0].Trim()}{lines[1].Trim()}"), CancellationToken.None);
            _ = environment.ReceiveAsync();
            return environment;
        }
        catch
        {
            environment.Close();
            throw;
        }
    }

    internal async Task<JsonElement> SendAsync(string method, object? parameters = null, string? sessionId = null)
    {
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        int id;
        lock (_pending)
        {
            id = ++_nextId;
            _pending[id] = waiter;
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { }, sessionId }, CommandOptions);
        // ClientWebSocket takes one send at a time.
        await _sendGate.WaitAsync();
        try
        {
            await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception error)
        {
            lock (_pending)
            {
                _pending.Remove(id);
            }
            throw new InvalidOperationException("The browser is closed.", error);
        }
        finally
        {
            _sendGate.Release();
        }
        return await waiter.Task;
    }

    private async Task ReceiveAsync()
    {
        var buffer = new byte[256 * 1024];
        var message = new MemoryStream();
        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                // Long replies, such as screencast frames, arrive in pieces.
                var part = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close)
                {
                    break;
                }
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage)
                {
                    continue;
                }
                JsonElement root;
                using (var document = JsonDocument.Parse(message.ToArray()))
                {
                    root = document.RootElement.Clone();
                }
                message.SetLength(0);
                Dispatch(() => Handle(root));
            }
        }
        catch
        {
        }
        Dispatch(() =>
        {
            lock (_pending)
            {
                foreach (var waiter in _pending.Values)
                {
                    waiter.TrySetException(new InvalidOperationException("The browser is closed."));
                }
                _pending.Clear();
            }
        });
    }

    private void Handle(JsonElement root)
    {
        if (root.TryGetProperty("id", out var idElement))
        {
            TaskCompletionSource<JsonElement>? waiter;
            lock (_pending)
            {
                if (_pending.TryGetValue(idElement.GetInt32(), out waiter))
                {
                    _pending.Remove(idElement.GetInt32());
                }
            }
            if (root.TryGetProperty("error", out var error))
            {
                waiter?.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
            }
            else
            {
                waiter?.TrySetResult(root.GetProperty("result"));
            }
            return;
        }
        if (root.TryGetProperty("sessionId", out var session) &&
            Sessions.TryGetValue(session.GetString() ?? "", out var core))
        {
            core.OnEvent(root.GetProperty("method").GetString() ?? "",
                root.TryGetProperty("params", out var parameters) ? parameters : default);
        }
    }

    private void Dispatch(Action action)
    {
        if (_context is null)
        {
            action();
        }
        else
        {
            _context.Post(_ => action(), null);
        }
    }

    internal void Close()
    {
        Folders.Remove(_folder);
        lock (Browsers)
        {
            Browsers.Remove(_process);
        }
        _socket.Dispose();
        Kill(_process);
    }

    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }
        catch
        {
        }
    }
}

/// <summary>
/// One page target of the environment's Chromium, attached with a flat session.
/// </summary>
public class CoreWebView2
{
    private const string PostBinding = "__webview2StandInPost";
    private static readonly HttpClient Forwarder = new(new HttpClientHandler { UseCookies = false, UseProxy = false, AllowAutoRedirect = false });
    private static readonly string[] SkippedResponseHeaders = ["Transfer-Encoding", "Connection", "Keep-Alive"];

    private readonly CoreWebView2Environment _environment;
    private readonly string _targetId;
    private readonly string _sessionId;
    private readonly Dictionary<string, string> _virtualHosts = new(StringComparer.OrdinalIgnoreCase);
    private bool _errorPage;
    private bool _failureReported;

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    internal event Action<byte[]>? FrameReceived;

    private CoreWebView2(CoreWebView2Environment environment, string targetId, string sessionId)
    {
        _environment = environment;
        _targetId = targetId;
        _sessionId = sessionId;
    }

    public CoreWebView2Settings Settings { get; } = new();
    internal string Source { get; private set; } = "about:blank";

    internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment environment, Size size)
    {
        var target = await environment.SendAsync("Target.createTarget", new { url = "about:blank" });
        var targetId = target.GetProperty("targetId").GetString()!;
        var attached = await environment.SendAsync("Target.attachToTarget", new { targetId, flatten = true });
        var core = new CoreWebView2(environment, targetId, attached.GetProperty("sessionId").GetString()!);
        environment.Sessions[core._sessionId] = core;
        await core.SendAsync("Page.enable");
        await core.SendAsync("Runtime.enable");
        await core.SendAsync("Runtime.addBinding", new { name = PostBinding });
        await core.SendAsync("Page.addScriptToEvaluateOnNewDocument", new
        {
            source = "window.chrome=window.chrome||{};window.chrome.webview={postMessage:m=>" + PostBinding + "(JSON.stringify(m===undefined?null:m))};",
        });
        await core.SendAsync("Fetch.enable", new { patterns = new[] { new { urlPattern = "*" } } });
        await core.SendAsync("Emulation.setFocusEmulationEnabled", new { enabled = true });
        core.Resize(size);
        await core.SendAsync("Page.startScreencast", new { format = "jpeg", quality = 80 });
        return core;
    }

    private Task<JsonElement> SendAsync(string method, object? parameters = null) =>
        _environment.SendAsync(method, parameters, _sessionId);

    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var reply = await SendAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
        // As in WebView2, undefined, a throw or a value that has no JSON form reads as null.
        if (reply.TryGetProperty("exceptionDetails", out _) ||
            !reply.GetProperty("result").TryGetProperty("value", out var value))
        {
            return "null";
        }
        return JsonSerializer.Serialize(value, CoreWebView2Environment.ResultOptions);
    }

    public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        var reply = await SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript });
        return reply.GetProperty("identifier").GetString() ?? "";
    }

    public void Navigate(string uri)
    {
        SendInBackground("Page.navigate", new { url = uri });
    }

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
    {
        _virtualHosts[hostName] = Path.GetFullPath(folderPath);
    }

    internal void Resize(Size size) => SendInBackground("Emulation.setDeviceMetricsOverride", new
    {
        width = Math.Max(1, size.Width),
        height = Math.Max(1, size.Height),
        deviceScaleFactor = 1,
        mobile = false,
    });

    /// <summary>
    /// Sends without waiting for the reply; a closed browser is no failure here.
    /// </summary>
    internal void SendInBackground(string method, object parameters) => _ = SendQuietlyAsync(method, parameters);

    internal void Close()
    {
        _environment.Sessions.Remove(_sessionId);
        _environment.Close();
    }

    private async Task SendQuietlyAsync(string method, object? parameters)
    {
        try
        {
            await SendAsync(method, parameters);
        }
        catch
        {
        }
    }

    internal void OnEvent(string method, JsonElement parameters)
    {
        switch (method)
        {
            case "Fetch.requestPaused":
                _ = OnRequestPausedAsync(parameters);
                break;
            case "Page.frameNavigated":
                var frame = parameters.GetProperty("frame");
                if (!frame.TryGetProperty("parentId", out _))
                {
                    _errorPage = frame.TryGetProperty("unreachableUrl", out var unreachable);
                    Source = _errorPage ? unreachable.GetString()! : frame.GetProperty("url").GetString()!;
                }
                break;
            case "Page.loadEventFired":
                // A refused navigation still loads Chromium's error page.
                if (!_errorPage)
                {
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true, CoreWebView2WebErrorStatus.Unknown));
                }
                else if (!_failureReported)
                {
                    ReportFailure(CoreWebView2WebErrorStatus.Unknown);
                }
                break;
            case "Runtime.bindingCalled" when parameters.GetProperty("name").GetString() == PostBinding:
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, parameters.GetProperty("payload").GetString()!));
                break;
            case "Page.windowOpen":
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(parameters.GetProperty("url").GetString()!));
                break;
            case "Page.screencastFrame":
                SendInBackground("Page.screencastFrameAck", new { sessionId = parameters.GetProperty("sessionId").GetInt32() });
                FrameReceived?.Invoke(Convert.FromBase64String(parameters.GetProperty("data").GetString()!));
                break;
        }
    }

    private void ReportFailure(CoreWebView2WebErrorStatus status)
    {
        _failureReported = true;
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, status));
    }

    private async Task OnRequestPausedAsync(JsonElement paused)
    {
        var requestId = paused.GetProperty("requestId").GetString();
        var request = paused.GetProperty("request");
        var url = request.GetProperty("url").GetString()!;
        // Page.navigate answers only once this request is answered, so nothing here waits for it.
        var document = paused.GetProperty("resourceType").GetString() == "Document" &&
            paused.GetProperty("frameId").GetString() == _targetId;
        if (document)
        {
            _failureReported = false;
            var starting = new CoreWebView2NavigationStartingEventArgs(url);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
            {
                await SendQuietlyAsync("Fetch.failRequest", new { requestId, errorReason = "Aborted" });
                ReportFailure(CoreWebView2WebErrorStatus.OperationCanceled);
                return;
            }
        }
        var uri = new Uri(url);
        try
        {
            if (_virtualHosts.TryGetValue(uri.Host, out var folder))
            {
                var path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/')));
                var found = path.StartsWith(folder, StringComparison.Ordinal) && File.Exists(path);
                await FulfillAsync(requestId, found ? 200 : 404,
                    [new { name = "Content-Type", value = ContentType(path) }],
                    found ? File.ReadAllBytes(path) : []);
            }
            else if (ForwardedHosts().TryGetValue(uri.Host, out var server))
            {
                await ForwardAsync(requestId, request, new Uri(server, uri.PathAndQuery));
            }
            else
            {
                await SendAsync("Fetch.continueRequest", new { requestId });
            }
        }
        catch (HttpRequestException)
        {
            await SendQuietlyAsync("Fetch.failRequest", new { requestId, errorReason = "ConnectionRefused" });
            if (document)
            {
                ReportFailure(CoreWebView2WebErrorStatus.CannotConnect);
            }
        }
        catch
        {
            await SendQuietlyAsync("Fetch.failRequest", new { requestId, errorReason = "Failed" });
        }
    }

    private async Task ForwardAsync(string? requestId, JsonElement request, Uri target)
    {
        using var message = new HttpRequestMessage(new HttpMethod(request.GetProperty("method").GetString()!), target);
        if (request.TryGetProperty("postData", out var body))
        {
            message.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body.GetString() ?? ""));
        }
        foreach (var header in request.GetProperty("headers").EnumerateObject())
        {
            if (!message.Headers.TryAddWithoutValidation(header.Name, header.Value.GetString()))
            {
                message.Content?.Headers.TryAddWithoutValidation(header.Name, header.Value.GetString());
            }
        }
        using var response = await Forwarder.SendAsync(message);
        var headers = response.Headers.Concat(response.Content.Headers)
            .Where(header => !SkippedResponseHeaders.Contains(header.Key, StringComparer.OrdinalIgnoreCase))
            .SelectMany(header => header.Value.Select(value => new { name = header.Key, value }))
            .ToArray();
        await FulfillAsync(requestId, (int)response.StatusCode, headers, await response.Content.ReadAsByteArrayAsync());
    }

    private Task FulfillAsync(string? requestId, int status, object[] headers, byte[] body) =>
        SendAsync("Fetch.fulfillRequest", new
        {
            requestId,
            responseCode = status,
            responseHeaders = headers,
            body = Convert.ToBase64String(body),
        });

    /// <summary>
    /// Hosts served by another server, from WEBVIEW2_STANDIN_HOSTS: "host=http://address:port", comma separated.
    /// </summary>
    private static Dictionary<string, Uri> ForwardedHosts()
    {
        var hosts = new Dictionary<string, Uri>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in (Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_HOSTS") ?? "").Split([','], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split(['='], 2);
            if (parts.Length == 2 && Uri.TryCreate(parts[1].Trim(), UriKind.Absolute, out var server))
            {
                hosts[parts[0].Trim()] = server;
            }
        }
        return hosts;
    }

    private static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json",
        ".png" => "image/png",
        ".svg" => "image/svg+xml",
        _ => "application/octet-stream",
    };
}
