/*
 * Hosts the site in a WebView2 control inside a borderless form and lets the rest of the program
 * open tools, drive the phone remote and save scan results by running small scripts in the page.
 * InitializeBrowserAsync has to succeed first. It builds the WebView2 profile, registers two
 * document-created scripts, hooks message and navigation handlers, loads the home page and only
 * then sets _initialized. Page scripts answer through web messages, which OnBrowserMessage filters
 * by origin and type and turns into view flags, footer changes, events or a completed save. The
 * footer hides while the active tool shows its own full view. ReturnToSlide hides the form and
 * clears all tool state.
 */
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using WinFormsLabel = System.Windows.Forms.Label;

namespace TorbeNo;

/// <summary>
/// A borderless, always-on-top window hosting the BRILELIA site in WebView2. Every public async
/// entry point takes _actionGate before it touches the page, so scripts from the phone remote, scan
/// saving and tool switching never interleave.
/// </summary>
public sealed class BrileliaPanel : Form
{
    /// <summary>
    /// Loaded by InitializeBrowserAsync on each attempt until one succeeds, and by OpenActionAsync
    /// when the current source is missing or off the allowed host.
    /// </summary>
    private const string HomeUrl = "https://brilelia.vn/";

    private readonly WebView2 _browser;
    private readonly WinFormsLabel _status;
    private readonly TableLayoutPanel _panelLayout;
    private readonly Panel _footerPanel;
    /// <summary>
    /// A single-slot semaphore that is not reentrant. Code holding it may call private helpers such
    /// as InitializeBrowserAsync, but a call into another public gated method would wait on itself
    /// forever.
    /// </summary>
    private readonly SemaphoreSlim _actionGate = new(1, 1);

    /// <summary>
    /// Mirrors the footer's current state, so UpdateFooterVisibility re-lays out the form only when
    /// the wanted state differs.
    /// </summary>
    private bool _footerHidden;
    /// <summary>
    /// Per-tool view flags, set from page messages and, for bank and relay, by OpenActionAsync.
    /// UpdateFooterVisibility reads only the flags that match ActiveTool, and ReturnToSlide clears
    /// them all.
    /// </summary>
    private bool _bankQuestionShowing;
    private bool _bankEditorShowing;
    private bool _wheelShowing;
    private bool _duckShowing;
    private bool _relayShowing;
    /// <summary>
    /// Becomes true only after the home page has loaded in InitializeBrowserAsync; nothing in this
    /// class sets it back to false.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Completed by NavigationCompleted with its success flag. A new one is created just before
    /// each Navigate call whose result a method awaits.
    /// </summary>
    private TaskCompletionSource<bool>? _navigationWaiter;
    /// <summary>
    /// Written by SetPowerPointRemoteActiveAsync before it takes the gate. Remote command and scan
    /// messages are dropped while it is false.
    /// </summary>
    private bool _remoteEnabled;
    /// <summary>
    /// The last UI state pushed to the phone remote. It is cleared on every navigation after
    /// initialization, because the newly loaded page has lost that state and the next
    /// SetPhoneUiAsync call must resend it even if nothing changed.
    /// </summary>
    private string _remoteUiJson = "";
    /// <summary>
    /// Id of the one save in flight. OnBrowserMessage completes _pendingSaveCompletion only for a
    /// reply carrying this id, and the save's finally block clears both fields.
    /// </summary>
    private string? _pendingSaveId;
    private TaskCompletionSource<(bool Ok, string Message)>? _pendingSaveCompletion;
    /// <summary>
    /// Remote command ids seen in the last two minutes, compared ordinally, so that repeated
    /// deliveries of the same command are dropped.
    /// </summary>
    private readonly Dictionary<string, DateTime> _recentRemoteIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Empty when no tool is open; otherwise one of wheel, duck, stats, bank, whiteboard or relay.
    /// It is set only after the bridge script reports ok.
    /// </summary>
    public string ActiveTool { get; private set; } = "";
    public bool IsPowerPointRemoteEnabled => _remoteEnabled;

    public event Action<BrileliaClassSnapshot>? ClassInfoChanged;
    public event Action<bool>? PowerPointRemoteArrowRequested;
    public event Action<string>? PowerPointRemoteCommandRequested;
    public event Action? ToolViewChanged;
    public event Action<string>? AccountRemoteStatusChanged;
    public event Action<BrileliaScanSnapshot>? ScanUpdated;
    public event Action<BrileliaScanSnapshot>? FullClassRosterUpdated;
    public event Action<string, string>? ScanConnectionStatusChanged;

    /// <summary>
    /// Pushes the phone remote's UI state to the page. A state identical to the last one recorded
    /// returns at once, without taking the gate.
    /// </summary>
    public async Task SetPhoneUiAsync(
        string mode,
        string title,
        object controls,
        string selectedMon = "",
        int countdownSeconds = 0)
    {
        // The anonymous object serializes its properties in a fixed order, so two calls with the
        // same arguments give the same string and the second call returns early.
        var stateJson = JsonSerializer.Serialize(new { mode, title, controls, selectedMon, countdownSeconds });
        if (stateJson == _remoteUiJson)
        {
            return;
        }

        await _actionGate.WaitAsync();
        try
        {
            if (_initialized && _browser.CoreWebView2 is not null)
            {
                await _browser.CoreWebView2.ExecuteScriptAsync(
                    $"window.__BRILELIAPptAccountRemoteV9?.setUiState({stateJson});");
            }
            // Recorded even when the browser is not ready yet, so SetPowerPointRemoteActiveAsync
            // can replay it after initialization.
            _remoteUiJson = stateJson;
        }
        finally
        {
            _actionGate.Release();
        }
    }

    /// <summary>
    /// Reports the open game's phase as closed, ready, running or result. The wheel is read from
    /// CSS classes on its modal; the duck race asks the page API first, then falls back to the
    /// start button's accent-stripped text.
    /// </summary>
    public async Task<string> ReadGameStageAsync()
    {
        // Checked before the gate, so a hidden panel or a tool that is not a game answers closed
        // without waiting behind other actions.
        if (!_initialized || _browser.CoreWebView2 is null || !Visible || (ActiveTool is not "wheel" and not "duck"))
        {
            return "closed";
        }
        await _actionGate.WaitAsync();
        try
        {
            // ExecuteScriptAsync returns the script's value as JSON, so the string arrives quoted
            // and must be deserialized. A null result maps to closed below.
            var status = JsonSerializer.Deserialize<string>(await _browser.CoreWebView2.ExecuteScriptAsync(
                $$"""
                (() => {
                const wheel = {{(ActiveTool == "wheel" ? "true" : "false")}};
                const m = document.getElementById(wheel ? 'cv7991MagicWheelModal' : 'brileliaDuckRaceModal');
                if (!m || m.hidden || getComputedStyle(m).display === 'none') return 'closed';
                if (wheel) {
                    if (m.classList.contains('has-result')) return 'result';
                    if (m.classList.contains('is-spinning')) return 'running';
                    return 'ready';
                }
                const api = window.brileliaDuckRace;
                const b = document.getElementById('brileliaDuckRaceStartBtn');
                if (api && typeof api.isRunning === 'function' && api.isRunning()) return 'running';
                const text = String(b?.textContent || '').normalize('NFD')
                    .replace(/[\u0300-\u036f]/g,'').toLowerCase().replace(/đ/g,'d');
                if (text.includes('dang dua')) return 'running';
                if (text.includes('dua lai')) return 'result';
                return 'ready';
                })()
                """));
            return status ?? "closed";
        }
        catch
        {
            // Any script or parse failure is reported as closed.
            return "closed";
        }
        finally
        {
            _actionGate.Release();
        }
    }

    /// <summary>
    /// Clicks the game button that matches a phone command. It returns true only when the button
    /// exists, is enabled and is displayed.
    /// </summary>
    public async Task<bool> RunPhoneGameCommandAsync(string command)
    {
        if (!_initialized || _browser.CoreWebView2 is null || !Visible)
        {
            return false;
        }
        // An unknown command maps to an empty id and is rejected by the next check.
        var id = command switch {
            "wheel_spin" => "cv7991MagicWheelSpinBtn",
            "wheel_close" => "cv7991MagicWheelCloseBtn",
            "duck_start" => "brileliaDuckRaceStartBtn",
            "duck_close" => "brileliaDuckRaceCloseBtn",
            _ => "" };
        // Only accepts a command whose prefix matches the open game. For example, "duck_start"
        // while the wheel, another tool or none is active returns false.
        if (id.Length == 0 || !command.StartsWith(ActiveTool + "_", StringComparison.Ordinal))
        {
            return false;
        }
        await _actionGate.WaitAsync();
        try
        {
            // The id is JSON-serialized so it lands in the script as a quoted string literal.
            var clicked = await _browser.CoreWebView2.ExecuteScriptAsync($$"""
                (()=>{const b=document.getElementById({{JsonSerializer.Serialize(id)}});if(!b||b.disabled||b.hidden||getComputedStyle(b).display==='none')return false; b.click();return true;})()
                """);
            // The script's boolean comes back as JSON text, so only the literal true means the
            // button was clicked.
            return clicked.Trim() == "true";
        }
        finally
        {
            _actionGate.Release();
        }
    }

    /// <summary>
    /// Turns the page's account-remote and scan scripts on or off together, initializing the
    /// browser first when turning on.
    /// </summary>
    public async Task SetPowerPointRemoteActiveAsync(bool active)
    {
        // Written before the gate so the latest call wins. If a newer call changes the flag while
        // this one waits, the check after the gate makes this call return without acting.
        _remoteEnabled = active;
        // Turning off a panel that was never initialized needs no script, so this path skips the
        // gate entirely.
        if (!active && !_initialized)
        {
            return;
        }
        await _actionGate.WaitAsync();
        try
        {
            if (_remoteEnabled != active)
            {
                return;
            }
            if (active)
            {
                // May navigate and may throw if the home page fails to load; finally still
                // releases the gate.
                await InitializeBrowserAsync();
            }
            // Checked again because InitializeBrowserAsync awaits, and a newer call can flip
            // _remoteEnabled meanwhile.
            if (_remoteEnabled == active && _initialized && _browser.CoreWebView2 is not null)
            {
                // Both scripts receive the same flag. Any recorded UI state is resent so the page
                // starts from the last state that was pushed.
                await _browser.CoreWebView2.ExecuteScriptAsync(
                    "window.__BRILELIAPptAccountRemoteV9?.setActive(" + (active ? "true" : "false") + ");" +
                    "window.__BRILELIAPptScanV13?.setActive(" + (active ? "true" : "false") + ");" +
                    (_remoteUiJson.Length == 0 ? "" : $"window.__BRILELIAPptAccountRemoteV9?.setUiState({_remoteUiJson});"));
            }
        }
        finally
        {
            _actionGate.Release();
        }
    }

    /// <summary>
    /// Initializes the browser under the gate without showing the form. Once _initialized is set,
    /// later calls return at once.
    /// </summary>
    public async Task InitializeForClassPickerAsync()
    {
        await _actionGate.WaitAsync();
        try
        {
            await InitializeBrowserAsync();
        }
        finally
        {
            _actionGate.Release();
        }
    }

    /// <summary>
    /// Re-enables either page script that reports itself inactive, replays the recorded UI state to
    /// the account remote when it was off, then ticks both scripts.
    /// </summary>
    public async Task RefreshPowerPointRemoteAsync()
    {
        // Checked before the gate so an idle remote causes no wait.
        if (!_remoteEnabled || !_initialized || _browser.CoreWebView2 is null)
        {
            return;
        }
        await _actionGate.WaitAsync();
        try
        {
            // Checked again inside the gate because SetPowerPointRemoteActiveAsync may have turned
            // the remote off while this call was waiting.
            if (_remoteEnabled)
            {
                await _browser.CoreWebView2.ExecuteScriptAsync(
                    "(()=>{const r=window.__BRILELIAPptAccountRemoteV9;" +
                    "if(r && r.getStatus && !r.getStatus().enabled){r.setActive(true);" +
                    (_remoteUiJson.Length == 0 ? "" : $"r.setUiState({_remoteUiJson});") + "}" +
                    "const s=window.__BRILELIAPptScanV13;" +
                    "if(s && s.getStatus && !s.getStatus().active)s.setActive(true);r?.tick();s?.tick();})();");
            }
        }
        finally
        {
            _actionGate.Release();
        }
    }

    /// <summary>
    /// Asks the account-remote script to restore its state after a scan; does nothing before
    /// initialization.
    /// </summary>
    public async Task RestorePhoneRemoteAfterScanAsync()
    {
        await _actionGate.WaitAsync();
        try
        {
            if (_initialized && _browser.CoreWebView2 is not null)
            {
                await _browser.CoreWebView2.ExecuteScriptAsync(
                    "window.__BRILELIAPptAccountRemoteV9?.restoreAfterScan();");
            }
        }
        finally { _actionGate.Release(); }
    }

    /// <summary>
    /// Hands one scan result to the page script and waits for its matching brilelia_ppt_save_result
    /// reply, for at most 35 seconds. The gate is held the whole time, so no other page action runs
    /// during a save.
    /// </summary>
    public async Task<(bool Ok, string Message)> SaveNativeScanResultAsync(
        BrileliaScanSaveRequest request)
    {
        await _actionGate.WaitAsync();
        try
        {
            // Without a loaded page there is no script to hand the save to, so the method fails
            // with a message.
            if (!_initialized || _browser.CoreWebView2 is null)
            {
                return (false, "Hãy đăng nhập BRILELIA trên máy tính trước.");
            }
            // Input limits: 1 to 250 answers, a Mon of 1 to 160 characters, and a Correct that is
            // exactly one of A, B, C or D. For example, Correct "AB" fails the length check, and
            // an empty Answers list fails the count check.
            if (request.Answers.Count == 0 || request.Answers.Count > 250 ||
                request.Mon.Length == 0 || request.Mon.Length > 160 ||
                request.Correct.Length != 1 || !"ABCD".Contains(request.Correct, StringComparison.Ordinal))
            {
                return (false, "Không có kết quả quét hợp lệ để lưu.");
            }

            // A fresh id for each save means a late reply to an earlier, timed-out save no longer
            // matches _pendingSaveId and is ignored.
            string id = Guid.NewGuid().ToString("N");
            // RunContinuationsAsynchronously keeps the code awaiting this save from running inline
            // inside OnBrowserMessage when TrySetResult is called.
            var waiter = new TaskCompletionSource<(bool, string)>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Set before the script starts, so a reply delivered while startSave is still running
            // already finds the id.
            _pendingSaveId = id;
            _pendingSaveCompletion = waiter;
            // Serialized as a JSON object, which the script below takes directly as a JavaScript
            // object literal.
            string payload = JsonSerializer.Serialize(
                new
                {
                    mon = request.Mon,
                    correct = request.Correct,
                    answers = request.Answers,
                    recordId = request.RecordId,
                });
            string script =
                "(()=>{const api=window.__BRILELIAPptScanV14;" +
                "return !!(api && typeof api.startSave==='function' && api.startSave(" +
                JsonSerializer.Serialize(id) + "," + payload + "));})()";
            string started = await _browser.CoreWebView2.ExecuteScriptAsync(script);
            // startSave has to return true. Otherwise the page API is missing or refused the
            // request, and the waiter is never used.
            if (started.Trim() != "true")
            {
                return (false, "Chưa nạp được bộ lưu BRILELIA. Hãy đóng và mở lại chương trình PowerPoint BRILELIA.");
            }
            // Waits for whichever comes first, the matching reply or 35 seconds.
            var finished = await Task.WhenAny(waiter.Task, Task.Delay(TimeSpan.FromSeconds(35)));
            if (finished != waiter.Task)
            {
                return (false, "Chưa xác nhận được trạng thái lưu. Hãy kiểm tra lịch sử kết quả trước khi thử Lưu lại; dữ liệu quét vẫn được giữ nguyên.");
            }
            // The task has already completed here, so this await only unwraps its result.
            return await waiter.Task;
        }
        catch (Exception ex)
        {
            // Script or serialization errors become a failed result carrying the exception message
            // instead of propagating to the caller.
            return (false, "Lỗi gửi yêu cầu lưu: " + ex.Message);
        }
        finally
        {
            // Cleared on every exit path, so a reply that arrives after a timeout or an error
            // finds no pending save.
            _pendingSaveId = null;
            _pendingSaveCompletion = null;
            _actionGate.Release();
        }
    }

    /// <summary>
    /// Asks the scan script to reset its round; does nothing before initialization.
    /// </summary>
    public async Task ResetNativeScanRoundAsync()
    {
        await _actionGate.WaitAsync();
        try
        {
            if (_initialized && _browser.CoreWebView2 is not null)
            {
                await _browser.CoreWebView2.ExecuteScriptAsync(
                    "window.__BRILELIAPptScanV14?.resetRound();");
            }
        }
        finally { _actionGate.Release(); }
    }

    /// <summary>
    /// Freezes or unfreezes the scan round in the page; does nothing before initialization.
    /// </summary>
    public async Task FreezeNativeScanRoundAsync(bool freeze)
    {
        await _actionGate.WaitAsync();
        try
        {
            if (_initialized && _browser.CoreWebView2 is not null)
            {
                await _browser.CoreWebView2.ExecuteScriptAsync(
                    "window.__BRILELIAPptScanV14?.setFrozen(" +
                    (freeze ? "true" : "false") + ");");
            }
        }
        finally { _actionGate.Release(); }
    }

    /// <summary>
    /// Builds a two-row layout: the browser fills the top row, and a 54-pixel footer holds a status
    /// label and a back button. The WebView2 core is not created here; InitializeBrowserAsync
    /// creates it on first use.
    /// </summary>
    public BrileliaPanel()
    {
        Text = "BRILELIA · Công cụ PowerPoint";
        TopMost = true;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(242, 246, 251);
        // Manual placement, because OpenActionAsync sets Bounds to the destination screen each
        // time a tool opens.
        StartPosition = FormStartPosition.Manual;
        Width = 1100;
        Height = 750;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Color.White,
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Row 0 takes the remaining height. Row 1 is the footer, whose height
        // UpdateFooterVisibility switches between 54 and 0.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        Controls.Add(layout);
        _panelLayout = layout;

        _browser = new WebView2
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            DefaultBackgroundColor = Color.White,
        };
        layout.Controls.Add(_browser, 0, 0);

        var footer = new Panel
        {
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty,
            BackColor = Color.FromArgb(20, 35, 62),
        };
        layout.Controls.Add(footer, 0, 1);
        _footerPanel = footer;
        _status = new WinFormsLabel
        {
            Text = "BRILELIA · kết nối trang BRILELIA hiện có",
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            AutoEllipsis = true,
            Location = new Point(16, 4),
            Size = new Size(700, 46),
            Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right,
        };
        footer.Controls.Add(_status);
        var back = new Button
        {
            Text = "← Trở lại slide",
            Width = 170,
            Height = 38,
            Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(22, 137, 112),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
        };
        back.FlatAppearance.BorderSize = 0;
        // The back button returns without forcing the slide show to the front, unless the closing
        // tool itself calls for it.
        back.Click += (_, _) => ReturnToSlide();
        footer.Controls.Add(back);
        // Repositioned on every resize, since the button and label are placed by computed
        // coordinates rather than by docking.
        footer.Resize += (_, _) => PositionFooterControls(back);
        PositionFooterControls(back);

        _browser.NavigationCompleted += (_, e) =>
        {
            // Kept through the first home page, which never had the state, so that
            // SetPowerPointRemoteActiveAsync can replay it.
            if (_initialized) _remoteUiJson = "";
            // Completes whichever navigation wait is current; with no waiter the result is simply
            // dropped.
            _navigationWaiter?.TrySetResult(e.IsSuccess);
            // A page load while bank is open turns bank mode back on, since the new document
            // starts without it.
            if (e.IsSuccess && ActiveTool == "bank" && _browser.CoreWebView2 is not null)
            {
                _ = _browser.CoreWebView2.ExecuteScriptAsync(
                    "window.__BRILELIAPptAccountRemoteV9?.setBankMode(true);");
            }
        };
        // A user close only hides the panel through ReturnToSlide, keeping the browser and its
        // page alive for reuse; other close reasons proceed normally.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                ReturnToSlide();
            }
        };
    }

    /// <summary>
    /// Hides the footer while the active tool shows its own full view. For example, with ActiveTool
    /// bank and the editor open the footer hides, while a stale wheel flag has no effect under
    /// bank.
    /// </summary>
    private void UpdateFooterVisibility()
    {
        var hide = ActiveTool switch
        {
            "bank" => _bankQuestionShowing || _bankEditorShowing,
            "wheel" => _wheelShowing,
            "duck" => _duckShowing,
            "relay" => _relayShowing,
            _ => false,
        };
        if (_footerHidden == hide)
        {
            return;
        }

        _footerHidden = hide;
        // Layout is suspended so the visibility change and the row height change apply in one
        // pass.
        _panelLayout.SuspendLayout();
        try
        {
            _footerPanel.Visible = !hide;
            _panelLayout.RowStyles[1].Height = hide ? 0 : 54;
        }
        finally
        {
            _panelLayout.ResumeLayout(true);
        }
    }

    /// <summary>
    /// Closes the page state of the current tool, hides the form, clears ActiveTool and every view
    /// flag, then brings the slide show forward for bank, stats, relay and whiteboard, or when
    /// asked to. Its scripts are not awaited and do not take the gate.
    /// </summary>
    private void ReturnToSlide(bool activatePowerPoint = false)
    {
        // These tool checks are captured before ActiveTool is cleared below, because the
        // activation decision at the end still needs them.
        var closingWhiteboard = ActiveTool == "whiteboard";
        if (closingWhiteboard && _initialized && _browser.CoreWebView2 is not null)
        {
            _ = _browser.CoreWebView2.ExecuteScriptAsync(
                "(()=>{const p=document.getElementById('brileliaWhiteboardPanel');if(p&&!p.hidden)document.getElementById('brileliaWhiteboardCloseBtn')?.click();document.body.classList.remove('brilelia-ppt-whiteboard');})();");
        }
        var closingBank = ActiveTool == "bank";
        var closingStats = ActiveTool == "stats";
        var closingRelay = ActiveTool == "relay";
        if (ActiveTool == "bank" && _initialized && _browser.CoreWebView2 is not null)
        {
            _ = _browser.CoreWebView2.ExecuteScriptAsync(
                "window.__BRILELIAPptAccountRemoteV9?.setBankMode(false);");
        }
        if (ActiveTool == "relay" && _initialized && _browser.CoreWebView2 is not null)
        {
            // Hides the game picker and relay overlay, empties the relay frame, leaves fullscreen
            // if the overlay holds it, then lets the page refresh its remote state.
            _ = _browser.CoreWebView2.ExecuteScriptAsync(
                "(()=>{const p=document.getElementById('brileliaGamePicker');const o=document.getElementById('brileliaRelayOverlay');const f=document.getElementById('brileliaRelayFrame');if(p)p.hidden=true;if(o)o.hidden=true;if(f){f.srcdoc='';f.dataset.brileliaGameMode='';}if(document.fullscreenElement===o)document.exitFullscreen().catch(()=>{});window.brileliaRemoteRefreshState?.();})();");
        }
        // Guarded because ReturnToSlide also runs from FormClosing.
        if (!IsDisposed && !Disposing)
        {
            Hide();
        }
        // ToolViewChanged fires only when a tool was actually open.
        if (ActiveTool.Length > 0)
        {
            ActiveTool = "";
            ToolViewChanged?.Invoke();
        }
        _bankQuestionShowing = false;
        _bankEditorShowing = false;
        _wheelShowing = false;
        _duckShowing = false;
        _relayShowing = false;
        UpdateFooterVisibility();
        if (closingBank || closingStats || closingRelay || closingWhiteboard || activatePowerPoint)
        {
            // Uses the screen under this form's bounds, so the slide show is activated on the
            // display the panel was on.
            PowerPointSlideController.ActivateSlideShow(Screen.FromRectangle(Bounds));
        }
    }

    /// <summary>
    /// Right-aligns the back button with a 14-pixel margin, centers it vertically and fits the
    /// label to its left. For a 1076x54 footer: button x = 1076 - 170 - 14 = 892, y = (54 - 38) / 2
    /// = 8, label width 892 - 28 = 864, label height max(38, 46) = 46.
    /// </summary>
    private void PositionFooterControls(Button back)
    {
        var footerSize = _footerPanel.ClientSize;
        back.Location = new Point(
            Math.Max(12, footerSize.Width - back.Width - 14),
            Math.Max(4, (footerSize.Height - back.Height) / 2));
        _status.Location = new Point(16, 4);
        _status.Width = Math.Max(100, back.Left - 28);
        _status.Height = Math.Max(38, footerSize.Height - 8);
    }

    /// <summary>
    /// Shows the panel on the destination screen, makes sure the site is loaded, runs the bridge
    /// script with the action name and, on success, records the tool. Opening any other action
    /// while whiteboard or bank is active first closes that tool's page state.
    /// </summary>
    public async Task OpenActionAsync(string action, Screen destination)
    {
        await _actionGate.WaitAsync();
        try
        {
        // Leaving the whiteboard removes its panel and body class in the page before the new
        // action runs.
        if (action != "whiteboard" && ActiveTool == "whiteboard")
        {
            ActiveTool = "";
            if (_initialized && _browser.CoreWebView2 is not null)
            {
                await _browser.CoreWebView2.ExecuteScriptAsync(
                    "(()=>{const p=document.getElementById('brileliaWhiteboardPanel');if(p&&!p.hidden)document.getElementById('brileliaWhiteboardCloseBtn')?.click();document.body.classList.remove('brilelia-ppt-whiteboard');})();");
            }
            UpdateFooterVisibility();
            ToolViewChanged?.Invoke();
        }
        // Bank flags are cleared and the footer updated before bank mode is turned off in the
        // page, so the footer is back once ActiveTool resets.
        if (action != "bank" && ActiveTool == "bank" &&
            _initialized && _browser.CoreWebView2 is not null)
        {
            _bankQuestionShowing = false;
            _bankEditorShowing = false;
            UpdateFooterVisibility();
            await _browser.CoreWebView2.ExecuteScriptAsync(
                "window.__BRILELIAPptAccountRemoteV9?.setBankMode(false);");
            ActiveTool = "";
            ToolViewChanged?.Invoke();
        }
        var bounds = destination.Bounds;
        // The whiteboard fills the screen. Other tools get a 12-pixel inset with a minimum size of
        // 750x520: a 1920x1080 screen at 0,0 gives 12,12,1896x1056, while a 700x500 screen still
        // gives 750x520.
        Bounds = action == "whiteboard"
            ? bounds
            : new Rectangle(
                bounds.Left + 12,
                bounds.Top + 12,
                Math.Max(750, bounds.Width - 24),
                Math.Max(520, bounds.Height - 24));
        Show();
        // TopMost is set again along with BringToFront and Activate so the panel comes up above
        // the slide show.
        TopMost = true;
        BringToFront();
        Activate();
        _status.Text = "BRILELIA · đang kết nối...";
        // Throws if the home page cannot be loaded; the exception leaves this method after finally
        // releases the gate.
        await InitializeBrowserAsync();
        if (!_initialized)
        {
            return;
        }

        // Returns to the home page when the browser has no source or is not on the allowed host,
        // and fails if that navigation does not succeed.
        var current = _browser.Source;
        if (current is null || !IsBrileliaSite(current))
        {
            _navigationWaiter = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _browser.CoreWebView2.Navigate(HomeUrl);
            if (!await _navigationWaiter.Task)
            {
                throw new InvalidOperationException("Không truy cập được trang BRILELIA.");
            }
        }

        // The bridge script is read from disk on every call and is required here, unlike during
        // initialization.
        var bridgePath = Path.Combine(AppContext.BaseDirectory, "brilelia-bridge.js");
        if (!File.Exists(bridgePath))
        {
            throw new FileNotFoundException("Thiếu brilelia-bridge.js đi cùng chương trình.", bridgePath);
        }

        // The placeholder is replaced with the action as a JSON string literal, quotes included.
        var script = File.ReadAllText(bridgePath)
            .Replace("__BRILELIA_ACTION__",
                JsonSerializer.Serialize(action));
        var result = await _browser.CoreWebView2.ExecuteScriptAsync(script);
        // The bridge script has to evaluate to an object whose ok is a boolean and whose message
        // is a string or absent.
        using var doc = JsonDocument.Parse(result);
        var ok = doc.RootElement.TryGetProperty("ok", out var okValue) && okValue.GetBoolean();
        var message = doc.RootElement.TryGetProperty("message", out var msg)
            ? msg.GetString() : "";
        _status.Text = ok ? "BRILELIA · " + message : "BRILELIA · " + (message ?? "Hãy đăng nhập và chọn Lớp–Môn");
        if (!ok)
        {
            return;
        }

        // Only these actions become ActiveTool; any other action that succeeds leaves ActiveTool
        // as it was.
        if (action is "wheel" or "duck" or "stats" or "bank" or "whiteboard" or "relay")
        {
            ActiveTool = action;
            if (action == "relay")
            {
                // Relay's full view counts as showing from the start, so the footer hides at once.
                _relayShowing = true;
            }
            UpdateFooterVisibility();
            if (action == "bank")
            {
                // Bank checks whether the question presenter is already visible, so the footer is
                // right before any presenter message arrives.
                var presenterResult = await _browser.CoreWebView2.ExecuteScriptAsync(
                    "(()=>{const p=document.getElementById('singleExamPresenter');" +
                    "return !!(p&&!p.hidden&&getComputedStyle(p).display!=='none');})()");
                _bankQuestionShowing = presenterResult.Trim() == "true";
                UpdateFooterVisibility();
                await _browser.CoreWebView2.ExecuteScriptAsync(
                    "window.__BRILELIAPptAccountRemoteV9?.setBankMode(true);");
            }
            ToolViewChanged?.Invoke();
        }
        }
        finally { _actionGate.Release(); }
    }

    /// <summary>
    /// Asks the bridge object to select a class and returns its ok flag and message, also showing
    /// the message in the footer. ok counts only when the JSON value is literally true.
    /// </summary>
    public async Task<(bool Ok, string Message)> SelectClassAsync(string classKey)
    {
        await _actionGate.WaitAsync();
        try
        {
            if (!_initialized || _browser.CoreWebView2 is null)
            {
                return (false, "Hãy đăng nhập BRILELIA trước.");
            }
            // If the bridge object is missing, the ?? fallback returns an object with ok false and
            // a message, so the parse below still succeeds.
            var script = $"window.__BRILELIAPowerPointBridgeV2?.selectClass({JsonSerializer.Serialize(classKey)}) ?? {{ok:false,message:'Chưa kết nối với BRILELIA'}}";
            using var doc = JsonDocument.Parse(await _browser.CoreWebView2.ExecuteScriptAsync(script));
            var ok = doc.RootElement.TryGetProperty("ok", out var value) && value.ValueKind == JsonValueKind.True;
            var message = doc.RootElement.TryGetProperty("message", out var text)
                ? text.GetString() ?? ""
                : "";
            _status.Text = "BRILELIA · " + message;
            return (ok, message);
        }
        finally
        {
            _actionGate.Release();
        }
    }

    /// <summary>
    /// Asks the scan script for the full roster. A class_roster_full message is what
    /// OnBrowserMessage raises as FullClassRosterUpdated.
    /// </summary>
    public async Task RequestFullClassRosterAsync()
    {
        await _actionGate.WaitAsync();
        try
        {
            if (_initialized && _browser.CoreWebView2 is not null)
            {
                await _browser.CoreWebView2.ExecuteScriptAsync(
                    "window.__BRILELIAPptScanV13?.requestFullRoster?.();");
            }
        }
        finally
        {
            _actionGate.Release();
        }
    }

    /// <summary>
    /// Accepts HTTPS only, with the host either the bare domain or its www form, compared
    /// case-insensitively. Plain http on the same host, or any other subdomain, fails.
    /// </summary>
    private static bool IsBrileliaSite(Uri uri)
    {
        return uri.Scheme == Uri.UriSchemeHttps &&
               (uri.Host.Equals("brilelia.vn", StringComparison.OrdinalIgnoreCase) ||
                uri.Host.Equals("www.brilelia.vn", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Creates the WebView2 core once, with a per-user profile folder, two document-created
    /// scripts, message handling and navigation limits, then loads the home page and waits for the
    /// result. Every caller holds the gate.
    /// </summary>
    private async Task InitializeBrowserAsync()
    {
        if (_initialized)
        {
            return;
        }

        // A retry after a failed home page keeps this CoreWebView2, which takes no second
        // environment, and its scripts and handlers.
        if (_browser.CoreWebView2 is null)
        {
            // The profile folder sits under the user's local application data and is created if it
            // does not exist.
            var data = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BRILELIA",
                "PowerPoint4Tools",
                "WebView2Profile");
            Directory.CreateDirectory(data);
            var environment = await CoreWebView2Environment.CreateAsync(null, data);
            // Forces the form and browser window handles to exist, since the form may not have
            // been shown yet when initialization runs.
            CreateControl();
            _ = _browser.Handle;
            await _browser.EnsureCoreWebView2Async(environment);
            var remotePath = Path.Combine(
                AppContext.BaseDirectory, "brilelia-account-remote.js");
            if (!File.Exists(remotePath))
            {
                throw new FileNotFoundException(
                    "Thiếu brilelia-account-remote.js", remotePath);
            }
            // Scripts registered this way run in every new document, so they are present again
            // after each reload or navigation.
            await _browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                File.ReadAllText(remotePath));
            var scanPath = Path.Combine(AppContext.BaseDirectory, "brilelia-auto-scan.js");
            if (!File.Exists(scanPath))
            {
                throw new FileNotFoundException(
                    "Thiếu brilelia-auto-scan.js", scanPath);
            }
            await _browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                File.ReadAllText(scanPath));
            // Hides the status bar and turns off developer tools for this browser.
            _browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
            _browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            _browser.CoreWebView2.WebMessageReceived += OnBrowserMessage;
            // New windows never open inside the panel. An http or https target is opened in the
            // default browser through the shell, and any other target is ignored.
            _browser.CoreWebView2.NewWindowRequested += (_, e) =>
            {
                e.Handled = true;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                {
                    Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
                }
            };
            // Keeps the panel on brilelia.vn over HTTPS. Any other address is cancelled and, if it is
            // http or https, opened in the default browser.
            _browser.CoreWebView2.NavigationStarting += (_, e) =>
            {
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || !IsBrileliaSite(uri))
                {
                    e.Cancel = true;
                    if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var outside) &&
                        (outside.Scheme == Uri.UriSchemeHttps || outside.Scheme == Uri.UriSchemeHttp))
                    {
                        Process.Start(new ProcessStartInfo(outside.ToString()) { UseShellExecute = true });
                    }
                }
            };
        }
        // Navigated on each attempt until one succeeds.
        _navigationWaiter = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        _browser.CoreWebView2.Navigate(HomeUrl);
        if (!await _navigationWaiter.Task)
        {
            throw new InvalidOperationException("Không truy cập được brilelia.vn. Kiểm tra mạng Internet.");
        }

        // Set only after the home page loaded. A failure above leaves the panel uninitialized, so
        // the next call loads the home page again.
        _initialized = true;
        // Runs the bridge script once with the login action. A missing file is not an error here.
        var bridgePath = Path.Combine(AppContext.BaseDirectory, "brilelia-bridge.js");
        if (File.Exists(bridgePath))
        {
            var script = File.ReadAllText(bridgePath)
                .Replace("__BRILELIA_ACTION__", "\"login\"");
            await _browser.CoreWebView2.ExecuteScriptAsync(script);
        }
    }

    /// <summary>
    /// Dispatches page messages by their type field. Each branch bounds lengths, counts or allowed
    /// values before use, and any parse or handler exception is swallowed by the empty catch.
    /// </summary>
    private void OnBrowserMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Messages from any page other than brilelia.vn are dropped before parsing.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var source) || !IsBrileliaSite(source))
            {
                return;
            }
            using var document = JsonDocument.Parse(e.WebMessageAsJson);
            if (!document.RootElement.TryGetProperty("type", out var typeElement))
            {
                return;
            }
            var type = typeElement.GetString() ?? "";
            // Status text from the page is cut to 200 characters before it is shown.
            if (type == "brilelia_ppt_status" && document.RootElement.TryGetProperty("message", out var stateMessage))
            {
                var text = stateMessage.GetString() ?? "";
                if (text.Length > 200) text = text[..200];
                _status.Text = "BRILELIA · " + text;
                return;
            }
            // Only a literal true counts as visible; a missing or non-boolean field hides the
            // presenter.
            if (type == "brilelia_ppt_bank_presenter")
            {
                _bankQuestionShowing = document.RootElement.TryGetProperty("visible", out var visibleElement) &&
                    visibleElement.ValueKind == JsonValueKind.True;
                UpdateFooterVisibility();
                return;
            }
            // Unknown tool names return without touching the footer.
            if (type == "brilelia_ppt_tool_view")
            {
                var tool = document.RootElement.TryGetProperty("tool", out var toolElement)
                    ? toolElement.GetString() ?? ""
                    : "";
                var visible = document.RootElement.TryGetProperty("visible", out var visibleElement) &&
                    visibleElement.ValueKind == JsonValueKind.True;
                if (tool == "bank_editor")
                {
                    _bankEditorShowing = visible;
                }
                else if (tool == "wheel")
                {
                    _wheelShowing = visible;
                }
                else if (tool == "duck")
                {
                    _duckShowing = visible;
                }
                else if (tool == "relay")
                {
                    _relayShowing = visible;
                }
                else
                {
                    return;
                }
                UpdateFooterVisibility();
                return;
            }
            // Each case returns only when the matching tool is open, with three exceptions:
            // login_success returns whenever the panel is visible, and wheel and duck return
            // whatever ActiveTool is. Unknown tools are ignored.
            if (type == "brilelia_ppt_return_slide")
            {
                var requestedTool = document.RootElement.TryGetProperty("tool", out var toolElement)
                    ? toolElement.GetString() ?? ""
                    : "";
                switch (requestedTool)
                {
                    case "bank":
                    case "bank_editor":
                    case "bank_no_bank":
                        if (ActiveTool == "bank")
                        {
                            ReturnToSlide();
                        }
                        break;
                    case "whiteboard":
                        if (ActiveTool == "whiteboard")
                        {
                            ReturnToSlide(activatePowerPoint: true);
                        }
                        break;
                    case "login_success":
                        if (Visible)
                        {
                            ReturnToSlide(activatePowerPoint: true);
                        }
                        break;
                    case "stats":
                        if (ActiveTool == "stats")
                        {
                            ReturnToSlide();
                        }
                        break;
                    case "duck":
                    case "wheel":
                    case "relay":
                        if (requestedTool != "relay" || ActiveTool == "relay")
                        {
                            ReturnToSlide();
                        }
                        break;
                }
                return;
            }
            if (type == "brilelia_ppt_remote_command")
            {
                // Commands are ignored while the remote is off, and commands longer than 64
                // characters are dropped.
                if (!_remoteEnabled) return;
                var command = document.RootElement.TryGetProperty("command", out var commandElement)
                    ? commandElement.GetString() ?? "" : "";
                if (command.Length > 64) return;
                string id = document.RootElement.TryGetProperty("id", out var idElement)
                    ? idElement.GetString() ?? "" : "";
                var now = DateTime.UtcNow;
                // Ids older than two minutes are pruned, looping over a copy of the keys because
                // the dictionary changes inside the loop. An id seen again within that window is
                // dropped; commands with no id are never deduplicated.
                foreach (var seenId in new List<string>(_recentRemoteIds.Keys))
                {
                    var age = now - _recentRemoteIds[seenId];
                    if (age.TotalMinutes > 2) _recentRemoteIds.Remove(seenId);
                }
                if (id.Length > 0 && _recentRemoteIds.ContainsKey(id)) return;
                if (id.Length > 0) _recentRemoteIds[id] = now;
                // ppt_next maps to true and ppt_prev to false for the arrow event; any other
                // command is passed on as text.
                if (command == "ppt_prev" || command == "ppt_next")
                {
                    PowerPointRemoteArrowRequested?.Invoke(command == "ppt_next");
                }
                else
                {
                    PowerPointRemoteCommandRequested?.Invoke(command);
                }
                return;
            }
            if (type == "brilelia_ppt_scan_v12")
            {
                if (!_remoteEnabled) return;
                var scanEvent = document.RootElement.TryGetProperty("event", out var eventElement)
                    ? eventElement.GetString() ?? "" : "";
                // A status event is forwarded as is. Only scan, roster and class_roster_full
                // events carry rows; any other event is ignored.
                if (scanEvent == "status")
                {
                    var scanStatus = document.RootElement.TryGetProperty("status", out var statusElement)
                        ? statusElement.GetString() ?? "" : "";
                    var scanMessage = document.RootElement.TryGetProperty("message", out var messageElement)
                        ? messageElement.GetString() ?? "" : "";
                    ScanConnectionStatusChanged?.Invoke(scanStatus, scanMessage);
                    return;
                }
                if (scanEvent != "scan" && scanEvent != "roster" && scanEvent != "class_roster_full")
                {
                    return;
                }
                var mon = document.RootElement.TryGetProperty("mon", out var monElement)
                    ? monElement.GetString() ?? "" : "";
                if (string.IsNullOrWhiteSpace(mon) || mon.Length > 160)
                {
                    return;
                }
                // At most 250 rows are kept, and reading stops at the first item that is not an
                // object. Rows with an id over 16 characters, a name over 100, or an answer other
                // than empty or A to D are skipped, and so are rows with an empty id.
                var rows = new List<BrileliaScanRow>();
                if (document.RootElement.TryGetProperty("rows", out var rowsElement) &&
                    rowsElement.ValueKind == JsonValueKind.Array)
                {
                    foreach (var item in rowsElement.EnumerateArray())
                    {
                        if (rows.Count >= 250 || item.ValueKind != JsonValueKind.Object)
                        {
                            break;
                        }
                        var id = item.TryGetProperty("id", out var idElement)
                            ? idElement.GetString() ?? ""
                            : "";
                        var name = item.TryGetProperty("name", out var nameElement)
                            ? nameElement.GetString() ?? ""
                            : "";
                        var answer = item.TryGetProperty("answer", out var answerElement)
                            ? answerElement.GetString() ?? ""
                            : "";
                        var dropped = item.TryGetProperty("dropped", out var dropElement) &&
                            dropElement.ValueKind == JsonValueKind.True;
                        if (id.Length > 16 || name.Length > 100 ||
                            answer is not ("" or "A" or "B" or "C" or "D"))
                        {
                            continue;
                        }
                        if (id.Length > 0)
                        {
                            rows.Add(new BrileliaScanRow(id, name, answer, dropped));
                        }
                    }
                }
                // The third snapshot argument is true only for scan events; roster and full-roster
                // snapshots pass false.
                if (scanEvent == "class_roster_full")
                {
                    FullClassRosterUpdated?.Invoke(new BrileliaScanSnapshot(mon, rows, false));
                }
                else
                {
                    ScanUpdated?.Invoke(new BrileliaScanSnapshot(mon, rows, scanEvent == "scan"));
                }
                return;
            }
            if (type == "brilelia_ppt_save_result")
            {
                var id = document.RootElement.TryGetProperty("id", out var idElement)
                    ? idElement.GetString() ?? "" : "";
                // Only a reply whose id matches the save in flight is used; once that save has
                // ended, both fields are null and every reply is ignored.
                if (id != _pendingSaveId || _pendingSaveCompletion is null)
                {
                    return;
                }
                var ok = document.RootElement.TryGetProperty("ok", out var okElement) &&
                    okElement.ValueKind == JsonValueKind.True;
                // A missing or non-string message gets a default text, and any message is cut to
                // 350 characters.
                var message = document.RootElement.TryGetProperty("message", out var msgElement) &&
                    msgElement.ValueKind == JsonValueKind.String
                    ? msgElement.GetString() ?? "" : "Máy chủ chưa xác nhận kết quả";
                if (message.Length > 350) message = message[..350];
                _pendingSaveCompletion.TrySetResult((ok, message));
                return;
            }
            if (type == "brilelia_ppt_remote_status")
            {
                var status = document.RootElement.TryGetProperty("status", out var statusElement)
                    ? statusElement.GetString() ?? "" : "";
                // The remote status string is forwarded unchanged, or as an empty string when the
                // field is missing.
                AccountRemoteStatusChanged?.Invoke(status);
                return;
            }
            // From here on only brilelia_ppt_classes messages are handled.
            if (type != "brilelia_ppt_classes")
            {
                return;
            }
            var signedIn = document.RootElement.TryGetProperty("signedIn", out var signedInElement) &&
                           signedInElement.ValueKind == JsonValueKind.True;
            var username = document.RootElement.TryGetProperty("username", out var usernameElement) &&
                           usernameElement.ValueKind == JsonValueKind.String
                ? usernameElement.GetString() ?? ""
                : "";
            // The username is cut to 160 characters and blanked when signedIn is not literally
            // true.
            if (username.Length > 160) username = username[..160];
            if (!signedIn) username = "";
            var selected = document.RootElement.TryGetProperty("selected", out var selectedElement)
                ? selectedElement.GetString() ?? "" : "";
            var classes = new List<BrileliaClassItem>();
            if (document.RootElement.TryGetProperty("classes", out var classesElement) &&
                classesElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in classesElement.EnumerateArray())
                {
                    // A class label falls back to its value. Blank values are skipped, and at most
                    // 200 classes are kept.
                    var value = item.TryGetProperty("value", out var valueElement)
                        ? valueElement.GetString() ?? ""
                        : "";
                    var label = item.TryGetProperty("label", out var labelElement)
                        ? labelElement.GetString() ?? value
                        : value;
                    if (!string.IsNullOrWhiteSpace(value) && classes.Count < 200)
                    {
                        classes.Add(new BrileliaClassItem(value, label));
                    }
                }
            }
            ClassInfoChanged?.Invoke(new BrileliaClassSnapshot(signedIn, username, selected, classes));
        }
        catch
        {
        }
    }
}
