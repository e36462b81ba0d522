/*
 * Tests answer-card scanning end to end against the Site. Answers posted to the site arrive as
 * BrileliaScanSnapshot events on the panel, and a full roster can be requested. Saves are checked
 * by the site, kept once per record id, and refused for dropped students. A round can be frozen
 * and reset. A toolbar run opens the roster, shows the split over the detected slide show, and
 * saves from phone commands.
 */
namespace TorbeNo.Tests;

/// <summary>
/// Answer-card scans and the class roster, through BrileliaPanel, the toolbar and the site stand-in.
/// </summary>
public class ScanTests
{
    [Fact]
    public void ScanRowsAndTheFullRosterComeFromThePage()
    {
        using var site = new Site();
        Ui.Run(async () =>
        {
            using var panel = new BrileliaPanel();
            var scans = new List<BrileliaScanSnapshot>();
            BrileliaScanSnapshot? roster = null;
            panel.ScanUpdated += scans.Add;
            panel.FullClassRosterUpdated += x => roster = x;
            // The remote is started first; scans are expected only after that.
            await panel.SetPowerPointRemoteActiveAsync(true);
            await site.AnswerAsync("HS01", "B");
            await Ui.Until(() => scans.Any(x => x.FirstScan), "the scan");
            var scan = scans.First(x => x.FirstScan);
            Assert.Equal("10A1 · Toán", scan.Mon);
            Assert.Equal(8, scan.Rows.Count);
            // Rows are compared by value: id, name, answer and dropped flag.
            Assert.Equal(new BrileliaScanRow("HS01", "Nguyễn Văn An", "B", false), scan.Rows[0]);
            Assert.True(scan.Rows.Single(x => x.Id == "HS04").Dropped);

            await panel.RequestFullClassRosterAsync();
            await Ui.Until(() => roster is not null, "the full roster");
            Assert.Equal(scan.Rows.Select(x => x.Id), roster!.Rows.Select(x => x.Id));
            // The full roster lists the same students in the same order, but with no answers.
            Assert.All(roster.Rows, x => Assert.Equal("", x.Answer));
        });
    }

    [Fact]
    public void SavesAreCheckedAndKeptOncePerRoundAndARoundResets()
    {
        using var site = new Site();
        Ui.Run(async () =>
        {
            using var panel = new BrileliaPanel();
            await panel.SetPowerPointRemoteActiveAsync(true);
            // HS01 answers B and HS02 answers A with B correct, which gives 1/2 right.
            var request = new BrileliaScanSaveRequest("10A1 · Toán", "B", new() { ["HS01"] = "B", ["HS02"] = "A" }, "round-1");
            Assert.Equal((true, "Đã lưu kết quả 10A1 · Toán: 1/2 đúng"), await panel.SaveNativeScanResultAsync(request));
            // Saving the same record id again still reports success, but the site keeps one
            // result.
            Assert.True((await panel.SaveNativeScanResultAsync(request)).Ok);
            Assert.Equal(1, (await site.GetAsync("api/results")).GetArrayLength());
            // HS04 is dropped, so a save that answers for it is refused even with a new record id.
            var dropped = request with { Answers = new() { ["HS04"] = "A" }, RecordId = "round-2" };
            Assert.Equal((false, "Kết quả quét không hợp lệ."), await panel.SaveNativeScanResultAsync(dropped));

            await site.AnswerAsync("HS01", "C");
            await panel.FreezeNativeScanRoundAsync(true);
            // HS02 keeps answering until the site replies with ok false, which shows that the
            // freeze has taken hold.
            await Ui.Until(() => site.AnswerAsync("HS02", "C"), x => x.TryGetProperty("ok", out var ok) && !ok.GetBoolean(), "the round to freeze");
            await panel.ResetNativeScanRoundAsync();
            // After the reset, the round is no longer frozen and every row's answer is blank.
            await Ui.Until(() => site.GetAsync("api/scan"), x => !x.GetProperty("frozen").GetBoolean() &&
                x.GetProperty("rows").EnumerateArray().All(row => row.GetProperty("answer").GetString() == ""), "the round to reset");
        });
    }

    [Fact]
    public void ToolbarShowsTheRosterAndTheSplitAndSavesFromThePhone()
    {
        // The returned path is not needed; the slide show only has to exist for the detector
        // below.
        Ui.SlideShow();
        using var site = new Site();
        Ui.Run(async () =>
        {
            using var toolbar = new BrileliaToolbar();
            toolbar.Show();
            await Ui.Until(() => toolbar.StatusText == "BRILELIA · sẵn sàng", "the panel to start");
            // Opening the roster also turns the remote on.
            await toolbar.RunRemoteCommandAsync("open:roster");
            Assert.True(toolbar.Panel.IsPowerPointRemoteEnabled);
            await Ui.Until(() => Ui.All<Label>(toolbar.Roster!).Any(x => x.Text.EndsWith("· 8 học sinh")), "the roster");

            await site.AnswerAsync("HS01", "B");
            await site.AnswerAsync("HS02", "A");
            await Ui.Until(() => toolbar.ScanSplit is { Visible: true, HasScanAnswers: true }, "the split");
            Assert.True(PowerPointSlideShowDetector.TryGetSlideShowWindow(out var show, Screen.PrimaryScreen));
            // The split records the slide-show window it was opened over.
            Assert.Equal(show, toolbar.ScanSplit!.SourceWindow);

            await site.CommandAsync("scan_B");
            await Ui.Until(() => toolbar.ScanSplit.SelectedCorrect == "B", "the phone's choice");
            await site.CommandAsync("scan_save");
            await Ui.Until(() => !toolbar.ScanSplit.Visible, "the split to return to the slides");
            var results = await site.GetAsync("api/results");
            Assert.Equal(1, results.GetArrayLength());
            // HS01's B is right and HS02's A is wrong, so one right answer is stored.
            Assert.Equal(1, results[0].GetProperty("right").GetInt32());
        });
    }
}
