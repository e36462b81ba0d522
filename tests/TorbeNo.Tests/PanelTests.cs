/*
 * Each test starts a Site, except the first, which begins with the host pointed at a port where
 * nothing answers. The tests then drive a BrileliaPanel or BrileliaToolbar inside Ui.Run and wait
 * on conditions with Ui.Until. They cover start failure and recovery, class info and selection,
 * the wheel and duck games with their phone commands, and a tool opened with no class chosen.
 */
namespace TorbeNo.Tests;

/// <summary>
/// Sign-in, class picking and the site's tools, through BrileliaPanel and the site stand-in.
/// </summary>
public class PanelTests
{
    /// <summary>
    /// The footer is found as the parent of its back-to-slides button.
    /// </summary>
    private static Control Footer(BrileliaPanel panel) => Ui.All<Button>(panel).Single(x => x.Text == "← Trở lại slide").Parent;

    [Fact]
    public void AFailedStartShowsInTheToolbarsStatusAndSigningInLaterStartsOver()
    {
        // Nothing listens on the discard port.
        Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN_HOSTS", "brilelia.vn=http://127.0.0.1:9");
        Ui.Run(async () =>
        {
            using var toolbar = new BrileliaToolbar();
            toolbar.Show();
            await Ui.Until(() => toolbar.StatusText.StartsWith("Lỗi"), "the failure");
            Assert.Equal("Lỗi: Không truy cập được brilelia.vn. Kiểm tra mạng Internet.", toolbar.StatusText);

            // The site is created only after the failure, so the sign-in click must start over
            // rather than reuse the failed start.
            using var site = new Site();
            Ui.All<Button>(toolbar).Single(x => x.Text == "Đăng nhập").PerformClick();
            // The wait also ends on a WebView2 status, so a failed sign-in stops the wait early
            // and the assertion below reports it.
            await Ui.Until(() => Ui.All<Label>(toolbar).Any(x => x.Text == "Tài khoản: giaovien") || toolbar.StatusText.Contains("WebView2"), "the sign-in after the site came up");
            Assert.DoesNotContain("WebView2", toolbar.StatusText);
        });
    }

    [Fact]
    public void ClassInfoArrivesAndOnlyAKnownClassCanBeSelected()
    {
        // With selected: null, the site starts with no class chosen.
        using var site = new Site(selected: null);
        Ui.Run(async () =>
        {
            using var panel = new BrileliaPanel();
            BrileliaClassSnapshot? info = null;
            panel.ClassInfoChanged += x => info = x;
            await panel.InitializeForClassPickerAsync();
            await Ui.Until(() => info is not null, "the class message");
            Assert.True(info!.SignedIn);
            Assert.Equal("giaovien", info.Username);
            Assert.Equal(["10A1 · Toán", "10A2 · Ngữ văn"], info.Classes.Select(x => x.Label));

            var (ok, message) = await panel.SelectClassAsync("10a2-van");
            Assert.True(ok, message);
            // The handler replaces info on every message, so this reads the latest snapshot.
            await Ui.Until(() => info.Selected == "10a2-van", "the class change to be reported");
            // An id not in the class list is refused.
            Assert.False((await panel.SelectClassAsync("11b9-su")).Ok);
        });
    }

    [Fact]
    public void WheelSpinsToAResultAndRefusesTheDuckCommands()
    {
        using var site = new Site();
        Ui.Run(async () =>
        {
            using var panel = new BrileliaPanel();
            await panel.OpenActionAsync("wheel", Screen.PrimaryScreen);
            Assert.Equal("wheel", panel.ActiveTool);
            Assert.Equal("ready", await panel.ReadGameStageAsync());
            await Ui.Until(() => !Footer(panel).Visible, "the footer to hide for the wheel");

            // While the wheel is open, duck commands are refused and wheel commands accepted.
            Assert.False(await panel.RunPhoneGameCommandAsync("duck_start"));
            Assert.True(await panel.RunPhoneGameCommandAsync("wheel_spin"));
            Assert.Equal("running", await panel.ReadGameStageAsync());
            // ReadGameStageAsync is passed as the value getter; its stage is checked until it
            // reads "result".
            await Ui.Until(panel.ReadGameStageAsync, x => x == "result", "the wheel's result");
        });
    }

    [Fact]
    public void TheDuckRaceReachesItsResultAndThePagesCloseButtonReturnsToTheSlides()
    {
        using var site = new Site();
        Ui.Run(async () =>
        {
            using var panel = new BrileliaPanel();
            var changes = 0;
            panel.ToolViewChanged += () => changes++;
            await panel.OpenActionAsync("duck", Screen.PrimaryScreen);
            Assert.True(panel.Visible);
            Assert.True(await panel.RunPhoneGameCommandAsync("duck_start"));
            await Ui.Until(panel.ReadGameStageAsync, x => x == "result", "the duck race's result");
            Assert.True(await panel.RunPhoneGameCommandAsync("duck_close"));
            await Ui.Until(() => !panel.Visible, "the panel to return to the slides");
            Assert.Equal("", panel.ActiveTool);
            // One view change for opening the duck race and one for closing it.
            Assert.Equal(2, changes);
        });
    }

    [Fact]
    public void AToolWithoutAClassShowsTheBridgesMessage()
    {
        using var site = new Site(selected: null);
        Ui.Run(async () =>
        {
            using var panel = new BrileliaPanel();
            await panel.OpenActionAsync("stats", Screen.PrimaryScreen);
            // With no class, no tool becomes active, and the panel holds a single label carrying
            // the message.
            Assert.Equal("", panel.ActiveTool);
            Assert.Equal("BRILELIA · Hãy chọn Lớp–Môn trước.", Ui.All<Label>(panel).Single().Text);
        });
    }
}
