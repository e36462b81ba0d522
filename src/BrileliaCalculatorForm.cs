using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace TorbeNo;

/// <summary>
/// Floating, always-on-top tool window hosting the calculator page; it stays out of the taskbar and
/// closes itself after reporting the first load failure.
/// </summary>
public sealed class BrileliaCalculatorForm : Form
{
    private const string CalculatorHost = "brilelia-calculator.local";
    private const string CalculatorUrl = "https://brilelia-calculator.local/brilelia-fx500ms.html";
    private readonly WebView2 _browser;
    private bool _started;
    private bool _reported;

    public BrileliaCalculatorForm(Screen screen)
    {
        Text = "BRILELIA · Máy tính khoa học fx-500MS";
        TopMost = true;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        StartPosition = FormStartPosition.Manual;
        MinimumSize = new Size(340, 465);
        // The calculator needs its complete 24-key keyboard, display and
        // annotation row at every supported Windows DPI. Keep the floating
        // window compact but not undersized, and move it to the top-right (not
        // centre) so PowerPoint remains visible while the panel is used.
        var bounds = screen.Bounds;
        // Width is clamped to 340..450 and height to 465..815; on a 1920x1080 screen this gives
        // 450x815 at x = 1920 - 450 - 12 = 1458.
        int width = Math.Min(450, Math.Max(MinimumSize.Width, bounds.Width - 40));
        int height = Math.Min(815, Math.Max(MinimumSize.Height, bounds.Height - 75));
        Bounds = new Rectangle(bounds.Right - width - 12, bounds.Top + 55, width, height);
        BackColor = Color.FromArgb(36, 40, 44);

        _browser = new WebView2 { Dock = DockStyle.Fill, Margin = Padding.Empty, DefaultBackgroundColor = Color.FromArgb(36, 40, 44) };
        Controls.Add(_browser);
        // Loading waits for Shown so that a window handle exists when a failure message box needs
        // an owner.
        Shown += async (_, _) => await LoadCalculatorAsync();
    }

    private async Task LoadCalculatorAsync()
    {
        // Shown can fire again after a re-show, and the _started guard keeps the environment and
        // event handlers from being created twice.
        if (_started || IsDisposed || Disposing) return;
        _started = true;
        try
        {
            var calculatorPath = Path.Combine(AppContext.BaseDirectory, "brilelia-fx500ms.html");
            if (!File.Exists(calculatorPath))
                throw new FileNotFoundException("Thiếu tệp máy tính brilelia-fx500ms.html trong thư mục cài đặt.", calculatorPath);
            // A dedicated user-data folder keeps this WebView2 profile apart from any other
            // WebView2 host in the program.
            var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRILELIA", "PowerPoint4Tools", "CalculatorWebView2Profile");
            Directory.CreateDirectory(profile);
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: profile);
            // The await can outlast the window, so each resumption checks disposal before touching
            // the control.
            if (IsDisposed) return;
            await _browser.EnsureCoreWebView2Async(environment);
            if (IsDisposed || _browser.CoreWebView2 is null) return;
            var core = _browser.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.WebMessageReceived += (_, e) =>
            {
                // Only the exact string "close" closes the window, and TryGetWebMessageAsString
                // throws for non-string messages, which is why the catch is there.
                try { if (e.TryGetWebMessageAsString() == "close" && !IsDisposed) Close(); }
                catch { /* a closed host should not produce an unhandled error */ }
            };
            core.NavigationStarting += (_, e) =>
            {
                // Navigation is internal only. Do not allow links/new frames to
                // leave the calculator bundle or to spawn a second WebView.
                if (!string.Equals(e.Uri, CalculatorUrl, StringComparison.OrdinalIgnoreCase) &&
                    !e.Uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase)) e.Cancel = true;
            };
            // Handlers are attached before Navigate so the first navigation is both filtered and
            // verified.
            core.NavigationCompleted += async (_, e) => await VerifyLoadedAsync(e);
            // Maps the virtual host onto the install folder; this must happen before Navigate or
            // CalculatorUrl will not resolve.
            core.SetVirtualHostNameToFolderMapping(CalculatorHost, AppContext.BaseDirectory, CoreWebView2HostResourceAccessKind.DenyCors);
            core.Navigate(CalculatorUrl);
        }
        catch (Exception error) { ReportFailure(error.Message); }
    }

    /// <summary>
    /// Checks a finished navigation and reports the first failure; a page is accepted only when its
    /// panel element is present and visible.
    /// </summary>
    private async Task VerifyLoadedAsync(CoreWebView2NavigationCompletedEventArgs e)
    {
        if (IsDisposed || Disposing || _reported) return;
        if (!e.IsSuccess)
        {
            // A link that NavigationStarting cancelled leaves the loaded calculator in place.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            ReportFailure("WebView2 không tải được giao diện máy tính: " + e.WebErrorStatus);
            return;
        }
        try
        {
            // Give fonts and the inline script time to lay out before
            // deciding whether the page is blank.
            string status = "";
            // Polls at most 10 times at 160 ms, which is about 1.6 s in total before the page is
            // judged blank.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                if (IsDisposed) break;
                await Task.Delay(160);
                if (IsDisposed || _browser.CoreWebView2 is null) return;
                status = await _browser.CoreWebView2.ExecuteScriptAsync(
                    "(()=>{const p=document.getElementById('brileliaCalculatorPanel');if(!p)return 'missing'; if(p.hidden||getComputedStyle(p).display==='none')return 'hidden';return 'ready';})()");
                // ExecuteScriptAsync returns JSON, so the string result arrives wrapped in double
                // quotes.
                if (status == "\"ready\"") return;
            }
            if (!IsDisposed) ReportFailure("Trang máy tính đã mở nhưng chưa hiển thị các phím (trạng thái " + status + ").");
        }
        catch (Exception error) { ReportFailure("Lỗi khởi tạo giao diện máy tính: " + error.Message); }
    }

    /// <summary>
    /// Logs and shows a failure only once; the _reported flag also blocks reports from later
    /// navigations or polls.
    /// </summary>
    private void ReportFailure(string detail)
    {
        if (_reported || IsDisposed || Disposing) return;
        _reported = true;
        try
        {
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRILELIA", "PowerPoint4Tools");
            Directory.CreateDirectory(logPath);
            File.AppendAllText(Path.Combine(logPath, "calculator-v21_5.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " | " + detail + Environment.NewLine);
        }
        catch { /* Logging should never hide the primary failure. */ }

        // The close button still lives in the page. If the WebView2 runtime
        // fails to become ready, closing the host window is the safest escape
        // and leaves the main scanner untouched.
        if (!IsDisposed && IsHandleCreated)
        {
            MessageBox.Show(this,
                "Không hiển thị được máy tính Casio. " + detail + "\n\nNhật ký: %LOCALAPPDATA%\\BRILELIA\\PowerPoint4Tools\\calculator-v21_5.log",
                "BRILELIA · Máy tính fx-500MS", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The message box is modal, and the window may have been disposed while it was open.
            if (!IsDisposed) Close();
        }
    }
}
