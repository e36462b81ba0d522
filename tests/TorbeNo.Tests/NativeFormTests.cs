/*
 * Tests the native roster and answer-split forms directly, without a browser. The roster test
 * checks how students are laid into a five-column table and that Escape hides the form and calls
 * its return callback. The split test feeds it rows and checks the rate of correct answers. It
 * also checks that a refused save keeps the round open and that an accepted one resets it.
 */
using System.Reflection;

namespace TorbeNo.Tests;

public class NativeFormTests
{
    /// <summary>
    /// Calls Control.OnKeyDown by reflection on the form, so the form's override handles Escape
    /// without a real keystroke or focus.
    /// </summary>
    private static void PressEscape(Form form) =>
        typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, [new KeyEventArgs(Keys.Escape)]);

    [Fact]
    public void RosterFillsFiveColumnsTopDownAndEscapeReturnsToTheSlides() => Ui.Run(async () =>
    {
        var returned = 0;
        using var roster = new BrileliaClassRosterForm(Screen.PrimaryScreen, () => returned++);
        // With an empty list, the title shows the loading text instead of a count.
        roster.ShowRoster("10A1 · Toán", []);
        var title = Ui.All<Label>(roster).Single(x => x.Text.StartsWith("BRILELIA"));
        Assert.Equal("BRILELIA · 10A1 · Toán · Đang tải danh sách học sinh...", title.Text);

        // Eight students, and only HS04 is dropped.
        var rows = Enumerable.Range(1, 8).Select(i => new BrileliaScanRow($"HS{i:00}", "Học sinh " + i, "", i == 4)).ToList();
        roster.ShowRoster("10A1 · Toán", rows);
        Assert.Equal("BRILELIA · 10A1 · Toán · 8 học sinh", title.Text);
        // Five columns filled top-down: 8 names need 2 rows. Column 0 takes students 1–2 and
        // column 1 takes 3–4, so HS04 lands at column 1, row 1.
        var table = Ui.All<TableLayoutPanel>(roster).Single(x => x.ColumnCount == 5);
        Assert.Equal(2, table.RowCount);
        var dropped = table.Controls.Cast<Control>().Single(x => x.Text == "HS04 Học sinh 4");
        Assert.Equal(new TableLayoutPanelCellPosition(1, 1), table.GetPositionFromControl(dropped));
        Assert.Equal(FontStyle.Strikeout, dropped.Font.Style);

        PressEscape(roster);
        Assert.False(roster.Visible);
        Assert.Equal(1, returned);
        await Task.Yield();
    });

    [Fact]
    public void SplitRatesOnlyLiveAnswersAndARefusedSaveKeepsTheRound() => Ui.Run(async () =>
    {
        var requests = new List<BrileliaScanSaveRequest>();
        var accept = false;
        var resets = 0;
        // The save callback records each request and replies with the current accept flag. The
        // reset callback only counts its calls.
        using var split = new BrileliaScanSplit(Screen.PrimaryScreen, IntPtr.Zero, false, _ => { },
            request =>
            {
                requests.Add(request);
                return Task.FromResult((accept, accept ? "Đã lưu" : "Máy chủ từ chối"));
            },
            () =>
            {
                resets++;
                return Task.CompletedTask;
            },
            _ => Task.CompletedTask, () => { });
        split.Show();
        // Before any roster arrives, no correct answer can be chosen.
        Assert.False(split.RemoteChooseCorrect("B"));

        // One right answer of eight live ones: 12.5 % rounds to 13 %; dropped and blank rows do not count.
        var rows = new List<BrileliaScanRow> { new("HS01", "An", "B", false), new("HS09", "Dũng", "B", true), new("HS10", "Hân", "", false) };
        // HS02–HS08 all answer A, so with HS01 there are eight live answers and only HS01's B is
        // right.
        rows.AddRange(Enumerable.Range(2, 7).Select(i => new BrileliaScanRow($"HS0{i}", "Học sinh " + i, "A", false)));
        split.UpdateRoster(new BrileliaScanSnapshot("10A1 · Toán", rows, true));
        Assert.False(split.RemoteChooseCorrect("E"));
        Assert.True(split.RemoteChooseCorrect("B"));
        Assert.Contains(Ui.All<Label>(split), x => x.Text == "Tỷ lệ đúng: 1/8 = 13%");

        // The refusal shows a message box; it is closed as a user would.
        using var closer = new System.Windows.Forms.Timer { Interval = 200 };
        closer.Tick += (_, _) => Application.OpenForms.Cast<Form>().Where(x => x.Text == "BRILELIA · Chưa lưu được kết quả").ToList().ForEach(x => x.Close());
        closer.Start();
        // The first save is refused, so the split must stay on screen and no reset happens.
        await split.RemoteSaveAsync();
        Assert.True(split.Visible);
        accept = true;
        await split.RemoteSaveAsync();

        Assert.Equal(2, requests.Count);
        // The retry reuses the round's record id rather than starting a new round.
        Assert.Equal(requests[0].RecordId, requests[1].RecordId);
        Assert.Equal("B", requests[1].Correct);
        // Eight answers: HS09 is dropped and HS10 left blank, so both are left out.
        Assert.Equal(8, requests[1].Answers.Count);
        Assert.DoesNotContain("HS09", requests[1].Answers.Keys);
        // Only the accepted save resets the round, so the count is 1 and the split hides.
        Assert.Equal(1, resets);
        Assert.False(split.Visible);
    });
}
