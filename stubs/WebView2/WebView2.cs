// Stand-in for the WebView2 WinForms control off Windows: paints the headless Chromium page's
// screencast and forwards clicks, the wheel and typing to it. Not the real control; see README.md.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private static readonly Dictionary<Keys, (string Key, int Code, string Text)> SpecialKeys = new()
    {
        [Keys.Back] = ("Backspace", 8, ""),
        [Keys.Tab] = ("Tab", 9, ""),
        [Keys.Enter] = ("Enter", 13, "\r"),
        [Keys.Escape] = ("Escape", 27, ""),
        [Keys.Delete] = ("Delete", 46, ""),
        [Keys.Left] = ("ArrowLeft", 37, ""),
        [Keys.Up] = ("ArrowUp", 38, ""),
        [Keys.Right] = ("ArrowRight", 39, ""),
        [Keys.Down] = ("ArrowDown", 40, ""),
    };

    private Task? _creation;
    private Image? _frame;
    private bool _leftDown;

    public WebView2()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true);
        TabStop = true;
    }

    public CoreWebView2? CoreWebView2 { get; private set; }
    /// <summary>
    /// Source can only be read here and is null until the core exists; the real control's Source
    /// can also be set, which starts a navigation.
    /// </summary>
    public Uri? Source => CoreWebView2 is null ? null : new Uri(CoreWebView2.Source);

    public Color DefaultBackgroundColor
    {
        get => BackColor;
        set => BackColor = value;
    }

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (_creation is null || _creation.IsFaulted)
        {
            _creation = CreateCoreAsync(environment);
        }
        // The real control refuses another environment once initialized. Each one the program
        // creates is a new object there; here one folder's environments are one, so any is refused.
        else if (environment is not null)
        {
            return Task.FromException(new ArgumentException("WebView2 was already initialized with a different CoreWebView2Environment."));
        }
        return _creation;
    }

    private async Task CreateCoreAsync(CoreWebView2Environment? environment)
    {
        environment ??= await CoreWebView2Environment.CreateAsync();
        var core = await CoreWebView2.CreateAsync(environment, ClientSize);
        if (IsDisposed)
        {
            core.Close();
            return;
        }
        core.NavigationCompleted += (sender, e) => NavigationCompleted?.Invoke(this, e);
        core.FrameReceived += ShowFrame;
        CoreWebView2 = core;
    }

    private void ShowFrame(byte[] jpeg)
    {
        if (IsDisposed)
        {
            return;
        }
        using (var stream = new MemoryStream(jpeg))
        using (var decoded = Image.FromStream(stream))
        {
            _frame?.Dispose();
            _frame = new Bitmap(decoded);
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        if (_frame is not null)
        {
            e.Graphics.DrawImage(_frame, new Rectangle(Point.Empty, ClientSize));
        }
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        if (CoreWebView2 is not null && ClientSize.Width > 0 && ClientSize.Height > 0)
        {
            CoreWebView2.Resize(ClientSize);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        Focus();
        // Only the left button is passed to the page. Right and middle buttons are ignored here,
        // while the real control's own window receives every button.
        if (e.Button == MouseButtons.Left)
        {
            _leftDown = true;
            SendMouse("mousePressed", e.Location);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left)
        {
            _leftDown = false;
            SendMouse("mouseReleased", e.Location, "left");
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        SendMouse("mouseMoved", e.Location);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        CoreWebView2?.SendInBackground("Input.dispatchMouseEvent", new { type = "mouseWheel", x = e.X, y = e.Y, deltaX = 0, deltaY = -e.Delta });
    }

    private void SendMouse(string type, Point point, string? button = null)
    {
        // The page is laid out at the control's size, so control and page points are the same.
        CoreWebView2?.SendInBackground("Input.dispatchMouseEvent", new
        {
            type,
            x = point.X,
            y = point.Y,
            button = button ?? (_leftDown ? "left" : "none"),
            buttons = _leftDown ? 1 : 0,
            clickCount = type == "mouseMoved" ? 0 : 1,
        });
    }

    protected override bool IsInputKey(Keys keyData) =>
        SpecialKeys.ContainsKey(keyData & Keys.KeyCode) || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Only the keys in SpecialKeys reach the page as key events, and modifiers are not sent.
        // Other keys reach it only as text through OnKeyPress, so shortcuts such as Ctrl
        // combinations never arrive, unlike the real control, which gets keyboard input natively.
        if (CoreWebView2 is null || !SpecialKeys.TryGetValue(e.KeyCode, out var key))
        {
            return;
        }
        CoreWebView2.SendInBackground("Input.dispatchKeyEvent", new { type = key.Text.Length > 0 ? "keyDown" : "rawKeyDown", key = key.Key, code = key.Key, windowsVirtualKeyCode = key.Code, text = key.Text });
        CoreWebView2.SendInBackground("Input.dispatchKeyEvent", new { type = "keyUp", key = key.Key, code = key.Key, windowsVirtualKeyCode = key.Code });
        e.Handled = true;
    }

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        base.OnKeyPress(e);
        if (!char.IsControl(e.KeyChar))
        {
            CoreWebView2?.SendInBackground("Input.insertText", new { text = e.KeyChar.ToString() });
            e.Handled = true;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Chromium ends with the control.
            CoreWebView2?.Close();
            CoreWebView2 = null;
            _frame?.Dispose();
        }
        base.Dispose(disposing);
    }
}
