/*
 * Exercises the phone remote. The site receives commands and serves the phone's screen, and the
 * panel raises arrow, command and status events that the tests record in lists. Checks cover the
 * status sequence, delivery of each command kind, the dropping of a repeated command id, and
 * silence after the remote stops. The bank tool's arrows move its question instead of raising
 * arrow events, and a full toolbar moves a real slide show and updates the phone's screen per game
 * stage.
 */
using System.Text.Json;

namespace TorbeNo.Tests;

/// <summary>
/// The phone remote, through BrileliaPanel, the toolbar's handlers and the site stand-in.
/// </summary>
public class RemoteTests
{
    /// <summary>
    /// A reply without a title under ui counts as not showing it.
    /// </summary>
    private static bool Shows(JsonElement reply, string title) =>
        reply.GetProperty("ui").TryGetProperty("title", out var shown) && shown.GetString() == title;

    [Fact]
    public void PhoneCommandsArriveOnceAndStopWithTheRemote()
    {
        using var site = new Site();
        Ui.Run(async () =>
        {
            using var panel = new BrileliaPanel();
            var arrows = new List<bool>();
            var commands = new List<string>();
            var statuses = new List<string>();
            panel.PowerPointRemoteArrowRequested += arrows.Add;
            panel.PowerPointRemoteCommandRequested += commands.Add;
            panel.AccountRemoteStatusChanged += statuses.Add;
            // Set before the browser exists, the phone's screen is sent once the remote starts it.
            await panel.SetPhoneUiAsync("slides", "Trình chiếu", Array.Empty<object>());
            await panel.SetPowerPointRemoteActiveAsync(true);
            await Ui.Until(() => statuses.Contains("waiting"), "the remote to wait for the phone");
            await Ui.Until(() => site.GetAsync("api/remote/ui"), x => Shows(x, "Trình chiếu"), "the phone's screen");
            await Ui.Until(() => statuses.Contains("connected"), "the phone to connect");

            await site.CommandAsync("ppt_next");
            await site.CommandAsync("open:wheel");
            // The arrow was sent before the command, so once the command has arrived the arrow
            // list is checked too.
            await Ui.Until(() => commands.Count == 1, "the phone's commands");
            Assert.Equal([true], arrows);
            Assert.Equal(["open:wheel"], commands);

            // A command delivered twice is acted on once.
            for (var i = 0; i < 2; i++)
            {
                // The page posts the same message with the same id twice, as if the phone's
                // command were delivered again.
                await Ui.Page(panel).ExecuteScriptAsync("chrome.webview.postMessage({type:'brilelia_ppt_remote_command',command:'duck_start',id:'twice'})");
            }
            // Only one of the two copies is added, so the count reaches 2 instead of 3.
            await Ui.Until(() => commands.Count == 2, "the repeated command");

            await panel.SetPowerPointRemoteActiveAsync(false);
            await Ui.Until(() => statuses.Last() == "off", "the remote to turn off");
            await site.CommandAsync("ppt_prev");
            // Nothing can signal a command that must not arrive, so the test waits a fixed time,
            // then checks that neither list changed.
            await Task.Delay(3000);
            Assert.Equal([true], arrows);
            Assert.Equal(["open:wheel", "duck_start"], commands);
        });
    }

    [Fact]
    public void InTheBankTheArrowsMoveTheQuestionNotTheSlide()
    {
        using var site = new Site();
        Ui.Run(async () =>
        {
            using var panel = new BrileliaPanel();
            var arrows = 0;
            panel.PowerPointRemoteArrowRequested += _ => arrows++;
            await panel.OpenActionAsync("bank", Screen.PrimaryScreen);
            await panel.SetPowerPointRemoteActiveAsync(true);
            var page = Ui.Page(panel);
            // Opening question 0 starts the presenter, where the next arrow moves to question 2 of
            // 3.
            await page.ExecuteScriptAsync("document.querySelector('[data-question=\"0\"]').click()");
            await site.CommandAsync("ppt_next");
            await Ui.Until(() => page.ExecuteScriptAsync("document.getElementById('brileliaPresenterTitle').textContent"), x => x == "\"Câu 2/3\"", "the next question");
            Assert.Equal(0, arrows);
        });
    }

    [Fact]
    public void ToolbarMovesTheSlidesAndShowsThePhoneTheGame()
    {
        // show is a file whose text the test reads; after ppt_next, its trimmed text must end in "
        // 2".
        var show = Ui.SlideShow();
        using var site = new Site();
        Ui.Run(async () =>
        {
            using var toolbar = new BrileliaToolbar();
            toolbar.Show();
            await Ui.Until(() => toolbar.StatusText == "BRILELIA · sẵn sàng", "the panel to start");
            // The phone button turns the remote on and shows the slide buttons on the phone.
            Ui.All<Button>(toolbar).Single(x => x.Text == "Điện thoại").PerformClick();
            await Ui.Until(() => site.GetAsync("api/remote/ui"), x => Shows(x, "Trình chiếu"), "the phone's slide buttons");

            await site.CommandAsync("ppt_next");
            await Ui.Until(() => File.ReadAllText(show).Trim().EndsWith(" 2"), "the next slide");
            await site.CommandAsync("open:wheel");
            await Ui.Until(() => site.GetAsync("api/remote/ui"), x => Shows(x, "Vòng quay · sẵn sàng"), "the wheel's buttons");
            await site.CommandAsync("wheel_spin");
            await Ui.Until(() => site.GetAsync("api/remote/ui"), x => Shows(x, "Vòng quay · đã có kết quả"), "the wheel's result on the phone");
        });
    }
}
