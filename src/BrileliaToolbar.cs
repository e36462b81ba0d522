using System.Drawing;
using WinFormsLabel = System.Windows.Forms.Label;

namespace TorbeNo;

/// <summary>
/// The program's main window: a small top-most toolbar beside the slide show. It owns the one
/// BrileliaPanel and joins what the page reports to the native windows: the scan split, the class
/// roster, the calculator and PowerPoint itself.
/// </summary>
public sealed class BrileliaToolbar : Form
{
    private static readonly (string Text, string Action)[] Tools =
    [
        ("Vòng quay", "wheel"),
        ("Đua vịt", "duck"),
        ("Thống kê", "stats"),
        ("Ngân hàng", "bank"),
        ("Bảng trắng", "whiteboard"),
        ("Tiếp sức", "relay"),
    ];

    private readonly BrileliaPanel _panel = new();
    private readonly ComboBox _classes;
    private readonly WinFormsLabel _user;
    private readonly WinFormsLabel _remoteStatus;
    private readonly WinFormsLabel _scanStatus;
    private readonly WinFormsLabel _status;
    private readonly System.Windows.Forms.Timer _remoteTimer = new() { Interval = 1500 };
    private BrileliaCalculatorForm? _calculator;
    private BrileliaClassRosterForm? _roster;
    private BrileliaScanSplit? _split;
    private string _scanMon = "";
    private bool _refreshing;

    internal BrileliaPanel Panel => _panel;
    internal BrileliaScanSplit? ScanSplit => _split;
    internal BrileliaClassRosterForm? Roster => _roster;
    internal string StatusText => _status.Text;

    public BrileliaToolbar()
    {
        Text = "TorbeNo · BRILELIA";
        TopMost = true;
        FormBorderStyle = FormBorderStyle.FixedToolWindow;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.FromArgb(20, 35, 62);
        var work = Screen.PrimaryScreen.WorkingArea;
        Location = new Point(work.Left + 12, work.Top + 12);
        ClientSize = new Size(1060, 86);

        // Added in reverse, because docked controls stack from the last one added.
        var info = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(6, 0, 6, 0) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(6, 4, 6, 0) };
        Controls.Add(info);
        Controls.Add(bar);
        AddButton(bar, "Đăng nhập", () => OpenAsync("login"));
        foreach (var (text, action) in Tools)
        {
            AddButton(bar, text, () => OpenAsync(action));
        }
        AddButton(bar, "Điện thoại", () => SetRemoteAsync(!_panel.IsPowerPointRemoteEnabled));
        AddButton(bar, "DS lớp", ShowClassRosterAsync);
        AddButton(bar, "Máy tính", ShowCalculatorAsync);
        AddButton(bar, "Thoát", () =>
        {
            Close();
            return Task.CompletedTask;
        });

        _classes = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            DisplayMember = nameof(BrileliaClassItem.Label),
            Width = 220,
            Margin = new Padding(4, 6, 4, 4),
        };
        _classes.SelectionChangeCommitted += (_, _) => Run(SelectClassAsync);
        info.Controls.Add(_classes);
        _user = AddLabel(info, "Chưa đăng nhập");
        _remoteStatus = AddLabel(info, "Điện thoại: tắt");
        _scanStatus = AddLabel(info, "");
        _status = AddLabel(info, "BRILELIA · đang kết nối...");

        _panel.ClassInfoChanged += ShowClassInfo;
        _panel.AccountRemoteStatusChanged += status => _remoteStatus.Text = "Điện thoại: " + status switch
        {
            "off" => "tắt",
            "waiting" => "đang chờ điện thoại",
            "connected" => "đã kết nối",
            "error" => "lỗi kết nối",
            _ => status,
        };
        _panel.ToolViewChanged += () => Run(PushPhoneUiAsync);
        _panel.PowerPointRemoteArrowRequested += next =>
        {
            PowerPointSlideController.Step(next, SlideScreen());
            Run(PushPhoneUiAsync);
        };
        _panel.PowerPointRemoteCommandRequested += command => Run(() => RunRemoteCommandAsync(command));
        _panel.ScanUpdated += ShowScan;
        _panel.FullClassRosterUpdated += snapshot =>
        {
            if (_roster is { IsDisposed: false, Visible: true })
            {
                _roster.ShowRoster(snapshot.Mon, snapshot.Rows);
            }
        };
        _panel.ScanConnectionStatusChanged += (status, message) =>
            _scanStatus.Text = "Quét thẻ: " + (message.Length > 0 ? message : status);
        _remoteTimer.Tick += (_, _) => Run(RefreshRemoteAsync);
        Shown += (_, _) => Run(async () =>
        {
            await _panel.InitializeForClassPickerAsync();
            _status.Text = "BRILELIA · sẵn sàng";
        });
    }

    protected override void Dispose(bool disposing)
    {
        // The panel is no child of the toolbar, and its browser ends with it.
        if (disposing)
        {
            _remoteTimer.Dispose();
            _panel.Dispose();
        }
        base.Dispose(disposing);
    }

    private void AddButton(FlowLayoutPanel bar, string text, Func<Task> action)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 36,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(22, 137, 112),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            Margin = new Padding(3),
        };
        button.FlatAppearance.BorderSize = 0;
        bar.Controls.Add(button);
        button.Click += (_, _) => Run(action);
    }

    private static WinFormsLabel AddLabel(FlowLayoutPanel bar, string text)
    {
        var label = new WinFormsLabel
        {
            Text = text,
            AutoSize = true,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9),
            Margin = new Padding(8, 10, 8, 4),
        };
        bar.Controls.Add(label);
        return label;
    }

    /// <summary>
    /// Runs a toolbar or page action; a failure shows in the status label instead of ending the
    /// program.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            _status.Text = "Lỗi: " + ex.Message;
        }
    }

    private string SelectedClassLabel => (_classes.SelectedItem as BrileliaClassItem)?.Label ?? "";

    /// <summary>
    /// The screen of the slide show, else the toolbar's own.
    /// </summary>
    private Screen SlideScreen() =>
        Screen.AllScreens.FirstOrDefault(screen => PowerPointSlideShowDetector.TryGetSlideShowWindow(out _, screen))
        ?? Screen.FromControl(this);

    private async Task OpenAsync(string action)
    {
        await _panel.OpenActionAsync(action, SlideScreen());
        await PushPhoneUiAsync();
    }

    private void ShowClassInfo(BrileliaClassSnapshot snapshot)
    {
        _user.Text = snapshot.SignedIn ? "Tài khoản: " + snapshot.Username : "Chưa đăng nhập";
        _classes.BeginUpdate();
        _classes.Items.Clear();
        foreach (var item in snapshot.Classes)
        {
            _classes.Items.Add(item);
            if (item.Value == snapshot.Selected)
            {
                _classes.SelectedItem = item;
            }
        }
        _classes.EndUpdate();
    }

    private async Task SelectClassAsync()
    {
        if (_classes.SelectedItem is BrileliaClassItem item)
        {
            var (_, message) = await _panel.SelectClassAsync(item.Value);
            _status.Text = "BRILELIA · " + message;
        }
    }

    private async Task SetRemoteAsync(bool active)
    {
        await _panel.SetPowerPointRemoteActiveAsync(active);
        _remoteTimer.Enabled = active;
        if (active)
        {
            await PushPhoneUiAsync();
        }
    }

    private async Task RefreshRemoteAsync()
    {
        // A slow page must not stack up timer ticks.
        if (_refreshing)
        {
            return;
        }
        _refreshing = true;
        try
        {
            await _panel.RefreshPowerPointRemoteAsync();
            await PushPhoneUiAsync();
        }
        finally
        {
            _refreshing = false;
        }
    }

    private BrileliaScanSplit? VisibleSplit() => _split is { IsDisposed: false, Visible: true } ? _split : null;

    internal async Task RunRemoteCommandAsync(string command)
    {
        var split = VisibleSplit();
        switch (command)
        {
            case "open:roster":
                await ShowClassRosterAsync();
                break;
            case "open:wheel" or "open:duck" or "open:stats" or "open:bank" or "open:whiteboard" or "open:relay":
                await _panel.OpenActionAsync(command.Substring("open:".Length), SlideScreen());
                break;
            case "wheel_spin" or "wheel_close" or "duck_start" or "duck_close":
                await _panel.RunPhoneGameCommandAsync(command);
                break;
            case "scan_A" or "scan_B" or "scan_C" or "scan_D":
                split?.RemoteChooseCorrect(command.Substring("scan_".Length));
                break;
            case "scan_save" when split is not null:
                await split.RemoteSaveAsync();
                break;
            case "scan_cancel" when split is not null:
                await split.RemoteCancelAsync();
                break;
        }
        await PushPhoneUiAsync();
    }

    private static object PhoneControl(string command, string label, bool enabled = true) => new { command, label, enabled };

    /// <summary>
    /// Tells the phone what to show: the scan's buttons while the split shows, the game's buttons
    /// for the wheel and duck race, the arrows for other tools, else the slide buttons.
    /// </summary>
    internal async Task PushPhoneUiAsync()
    {
        var mon = _scanMon.Length > 0 ? _scanMon : SelectedClassLabel;
        var split = VisibleSplit();
        if (split is not null)
        {
            var letters = split.HasScanAnswers && !split.IsSaving;
            await _panel.SetPhoneUiAsync(
                "scan",
                split.HasCorrectChoice ? "Đáp án đúng: " + split.SelectedCorrect : "Chọn đáp án đúng",
                new[]
                {
                    PhoneControl("scan_A", "A", letters),
                    PhoneControl("scan_B", "B", letters),
                    PhoneControl("scan_C", "C", letters),
                    PhoneControl("scan_D", "D", letters),
                    PhoneControl("scan_save", "Lưu", split.HasCorrectChoice && !split.IsSaving),
                    PhoneControl("scan_cancel", "Hủy", !split.IsSaving),
                },
                mon);
            return;
        }
        var tool = _panel.ActiveTool;
        if (tool is "wheel" or "duck")
        {
            var stage = await _panel.ReadGameStageAsync();
            var wheel = tool == "wheel";
            var canStart = stage is "ready" or "result";
            await _panel.SetPhoneUiAsync(
                "game",
                (wheel ? "Vòng quay" : "Đua vịt") + " · " + stage switch
                {
                    "ready" => "sẵn sàng",
                    "running" => "đang chạy",
                    "result" => "đã có kết quả",
                    _ => "đã đóng",
                },
                new[]
                {
                    wheel
                        ? PhoneControl("wheel_spin", "Quay", canStart)
                        : PhoneControl("duck_start", stage == "result" ? "Đua lại" : "Bắt đầu", canStart),
                    PhoneControl(wheel ? "wheel_close" : "duck_close", "Đóng", stage != "closed"),
                },
                mon);
            return;
        }
        var arrows = new List<object> { PhoneControl("ppt_prev", "◀ Trước"), PhoneControl("ppt_next", "Sau ▶") };
        if (tool.Length > 0)
        {
            await _panel.SetPhoneUiAsync("tool", Tools.FirstOrDefault(x => x.Action == tool).Text ?? tool, arrows, mon);
            return;
        }
        arrows.AddRange(Tools.Select(x => PhoneControl("open:" + x.Action, x.Text)));
        arrows.Add(PhoneControl("open:roster", "DS lớp"));
        await _panel.SetPhoneUiAsync("slides", "Trình chiếu", arrows, mon);
    }

    /// <summary>
    /// Opens or updates the scan split. It is reused while it still mirrors the slide show window
    /// found on that screen (none, when no show runs).
    /// </summary>
    private void ShowScan(BrileliaScanSnapshot snapshot)
    {
        _scanMon = snapshot.Mon;
        var screen = SlideScreen();
        var isPptShow = PowerPointSlideShowDetector.TryGetSlideShowWindow(out var window, screen);
        if (_split is null || _split.IsDisposed || _split.SourceWindow != window)
        {
            // Dispose, not Close: the split turns a close into a hide.
            _split?.Dispose();
            _split = new BrileliaScanSplit(
                screen,
                window,
                isPptShow,
                next => PowerPointSlideController.Step(next, screen),
                _panel.SaveNativeScanResultAsync,
                _panel.ResetNativeScanRoundAsync,
                _panel.FreezeNativeScanRoundAsync,
                () =>
                {
                    PowerPointSlideController.ActivateSlideShow(screen);
                    Run(_panel.RestorePhoneRemoteAfterScanAsync);
                });
            _split.RemoteViewChanged += () => Run(PushPhoneUiAsync);
        }
        _split.UpdateRoster(snapshot);
        if (snapshot.FirstScan && !_split.Visible)
        {
            _split.Show();
        }
        Run(PushPhoneUiAsync);
    }

    private async Task ShowClassRosterAsync()
    {
        var screen = SlideScreen();
        if (_roster is null || _roster.IsDisposed)
        {
            _roster = new BrileliaClassRosterForm(screen, () => PowerPointSlideController.ActivateSlideShow(screen));
        }
        _roster.ShowRoster(SelectedClassLabel, []);
        // Scan-kind page messages, the roster among them, only pass while the remote is on.
        if (!_panel.IsPowerPointRemoteEnabled)
        {
            await SetRemoteAsync(true);
        }
        await _panel.RequestFullClassRosterAsync();
    }

    private Task ShowCalculatorAsync()
    {
        if (_calculator is null || _calculator.IsDisposed)
        {
            _calculator = new BrileliaCalculatorForm(SlideScreen());
        }
        _calculator.Show();
        _calculator.Activate();
        return Task.CompletedTask;
    }
}
