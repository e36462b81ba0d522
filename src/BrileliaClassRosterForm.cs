/*
 * Shows a full-screen, topmost roster of scanned students as a five-column grid of "Id Name"
 * cells, with dropped students greyed out and struck through. ShowRoster sets the title and
 * restyles each cell; it rebuilds the grid only when the class label, the ordered ids or the row
 * count change. ReapplyFontSize then finds one font size that fits every cell's text, and it also
 * runs on resize. The button, Escape and a user close all hide the form rather than dispose it,
 * then call the return callback. Every font replaced during a rebuild or refit is disposed once it
 * has been swapped out.
 */
using System.Drawing;
using System.Windows.Forms;
namespace TorbeNo;

public sealed record BrileliaClassItem(string Value, string Label);
public sealed record BrileliaClassSnapshot(bool SignedIn, string Username, string Selected, List<BrileliaClassItem> Classes);

public sealed class BrileliaClassRosterForm : Form
{
    private static readonly Color Navy = Color.FromArgb(20, 35, 62);
    private readonly TableLayoutPanel _table;
    private readonly Label _title;
    private readonly Action _returnToSlide;
    private readonly List<Label> _rowLabels = [];
    /// <summary>
    /// Layout key for the current grid, built as the class label plus the row ids joined by "|". It
    /// stays empty until the first RebuildGrid, so resize refits are skipped before any grid
    /// exists.
    /// </summary>
    private string _shape = "";

    public BrileliaClassRosterForm(Screen screen, Action returnToSlide)
    {
        _returnToSlide = returnToSlide;
        Text = "BRILELIA · DS lớp";
        StartPosition = FormStartPosition.Manual;
        Bounds = screen.Bounds;
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        // Lets Escape reach the form's KeyDown even when a child control has focus.
        KeyPreview = true;
        BackColor = Color.FromArgb(9, 16, 30);

        var screenPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(245, 248, 252), Padding = new Padding(12) };
        Controls.Add(screenPanel);
        var screenLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = Color.FromArgb(245, 248, 252),
            Padding = Padding.Empty, Margin = Padding.Empty
        };
        screenLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        screenLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 66));
        screenLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        screenPanel.Controls.Add(screenLayout);

        var content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Navy,
            Margin = Padding.Empty, Padding = Padding.Empty
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        screenLayout.Controls.Add(content, 0, 0);

        _title = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.White,
            Font = new Font("Segoe UI", 18F, FontStyle.Bold), Padding = new Padding(16, 0, 8, 0),
            AutoEllipsis = true, Text = "BRILELIA · DS lớp"
        };
        content.Controls.Add(_title, 0, 0);

        var close = new Button
        {
            Text = "Đóng",
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(14, 140, 110),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            Margin = new Padding(10, 10, 10, 10),
            Cursor = Cursors.Hand
        };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => HideAndReturn();
        content.Controls.Add(close, 1, 0);

        _table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Color.White, CellBorderStyle = TableLayoutPanelCellBorderStyle.Single,
            Margin = new Padding(0, 10, 0, 0), Padding = Padding.Empty
        };
        _table.AutoScroll = false;
        screenLayout.Controls.Add(_table, 0, 1);
        // Refits only while visible and once a grid exists; a resize while hidden is caught up
        // when ShowRoster shows the form again and schedules a fit.
        Resize += (_, _) => { if (Visible && _shape.Length > 0) ReapplyFontSize(); };

        FormClosing += (_, e) =>
        {
            // Cancelling a user close keeps this instance alive for later ShowRoster calls; other
            // close reasons are not cancelled.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                HideAndReturn();
            }
        };
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                HideAndReturn();
                e.Handled = true;
            }
        };
    }

    public void ShowRoster(string classLabel, IReadOnlyList<BrileliaScanRow> rows)
    {
        // A blank or whitespace label falls back to "DS lớp", so the title and the shape key never
        // start empty.
        classLabel = string.IsNullOrWhiteSpace(classLabel) ? "DS lớp" : classLabel.Trim();
        _title.Text = rows.Count == 0
            ? "BRILELIA · " + classLabel + " · Đang tải danh sách học sinh..."
            : $"BRILELIA · {classLabel} · {rows.Count} học sinh";

        bool changed = false;
        // Class "10A1" with ids 3 and 7 gives "10A1|3|7", so a new class, a reorder or a changed
        // id rebuilds the grid, while a name change alone only updates the text.
        var shape = classLabel + "|" + string.Join("|", rows.Select(x => x.Id));
        if (_shape != shape || _rowLabels.Count != rows.Count)
        {
            RebuildGrid(rows, shape);
            changed = true;
        }
        // After any rebuild _rowLabels has exactly rows.Count entries, so indexing it by the same
        // index is in range.
        for (int index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            var label = _rowLabels[index];
            string display = row.Id + " " + row.Name;
            if (label.Text != display) { label.Text = display; changed = true; }

            label.BackColor = row.Dropped ? Color.FromArgb(229, 231, 235) : Color.White;
            label.ForeColor = Color.FromArgb(15, 23, 42);
            var style = row.Dropped ? FontStyle.Strikeout : FontStyle.Regular;
            // Replaces the font only when the style flips, keeping the size chosen by
            // ReapplyFontSize; the old font is disposed after the label stops using it.
            if (label.Font.Style != style)
            {
                var old = label.Font;
                label.Font = new Font("Segoe UI", old.Size, style);
                old.Dispose();
            }
        }

        bool wasVisible = Visible;
        if (!wasVisible)
        {
            Show();
            BringToFront();
            Activate();
        }
        // BeginInvoke defers fitting until Show and layout have run, so the table's ClientSize is
        // final; without a handle no fit is scheduled.
        if ((!wasVisible || changed) && IsHandleCreated) BeginInvoke(new Action(ReapplyFontSize));
    }

    private void HideAndReturn()
    {
        Hide();
        _returnToSlide?.Invoke();
    }

    private void RebuildGrid(IReadOnlyList<BrileliaScanRow> rows, string shape)
    {
        _table.SuspendLayout();
        try
        {
            // Controls are copied before Clear so each old label and its font can be disposed
            // after it leaves the table.
            var oldControls = _table.Controls.Cast<Control>().ToArray();
            _table.Controls.Clear();
            foreach (var oldControl in oldControls)
            {
                var oldFont = oldControl.Font;
                oldControl.Dispose();
                oldFont.Dispose();
            }
            _rowLabels.Clear();
            _table.ColumnStyles.Clear();
            _table.RowStyles.Clear();

            const int columns = 5;
            // For 23 students, ceil(23 / 5.0) gives 5 rows; an empty list still gets one row so
            // the percent row styles never divide by zero.
            int rowCount = Math.Max(1, (int)Math.Ceiling(rows.Count / (double)columns));
            _table.ColumnCount = columns;
            _table.RowCount = rowCount;
            for (int index = 0; index < columns; index++)
                _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns));
            for (int index = 0; index < rowCount; index++)
                _table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / rowCount));

            // The final layout is calculated explicitly below. Start from a
            // readable default instead of using Label.AutoSize and hoping the
            // relative font-size scales are identical from one install to
            // another.
            float tentativeSize = 15F;
            for (int index = 0; index < rows.Count; index++)
            {
                // Cells fill column by column: with 5 rows, indexes 0–4 go down column 0 and index
                // 5 starts column 1. Because rowCount is ceil(n/5), the column always stays below
                // 5.
                int column = index / rowCount;
                int row = index % rowCount;
                var cell = new Label
                {
                    Text = "",
                    AutoEllipsis = true,
                    Dock = DockStyle.Fill,
                    Margin = Padding.Empty,
                    Padding = new Padding(5, 0, 2, 0),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", tentativeSize, FontStyle.Regular),
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(15, 23, 42)
                };
                // Labels start empty; ShowRoster fills in the text and style right after a
                // rebuild.
                _rowLabels.Add(cell);
                _table.Controls.Add(cell, column, row);
            }
            _shape = shape;
        }
        finally
        {
            _table.ResumeLayout(true);
        }
    }

    private void ReapplyFontSize()
    {
        if (IsDisposed || Disposing || _rowLabels.Count == 0) return;
        int columns = Math.Max(1, _table.ColumnCount);
        int rows = Math.Max(1, _table.RowCount);
        int tableWidth = _table.ClientSize.Width;
        int tableHeight = _table.ClientSize.Height;
        // Below 300×160 pixels the measurements are not meaningful, so the current sizes are kept.
        if (tableWidth < 300 || tableHeight < 160) return;

        // Reserve enough horizontal breathing room for the widest MASV/name in
        // the current shape. The vertical guard keeps one-line rows readable
        // without scrollbars.
        int availableWidth = Math.Max(40, tableWidth / columns - 17);
        // For a 1500×800 table with 5 columns and 10 rows, each cell allows 300−17=283 px of width
        // and 80−10=70 px of height.
        int availableHeight = Math.Max(12, tableHeight / rows - 10);
        // Each text's current style is captured so struck-through rows are measured with the
        // strikeout font.
        var texts = _rowLabels.Select(x => (x.Text, x.Font.Style)).ToArray();

        // A size fits only if every label's single-line text stays within both cell limits.
        bool Fits(float pt)
        {
            using var regular = new Font("Segoe UI", pt, FontStyle.Regular);
            using var strike = new Font("Segoe UI", pt, FontStyle.Strikeout);
            foreach (var item in texts)
            {
                var font = item.Style == FontStyle.Strikeout ? strike : regular;
                var size = TextRenderer.MeasureText(item.Text, font, Size.Empty,
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                if (size.Width > availableWidth || size.Height > availableHeight) return false;
            }
            return true;
        }

        // Binary search in half-point increments. Every candidate is measured
        // against the longest full name and the real client area before it is
        // accepted.
        int lowHalfPoints = 16, highHalfPoints = 112, bestHalfPoints = 16;
        // The range 16..112 half-points covers 8pt to 56pt; the first try is 64, or 32pt. If even
        // 8pt does not fit, bestHalfPoints stays 16 and 8pt is applied anyway.
        while (lowHalfPoints <= highHalfPoints)
        {
            int candidateHalfPoints = lowHalfPoints + (highHalfPoints - lowHalfPoints) / 2;
            if (Fits(candidateHalfPoints / 2F))
            {
                bestHalfPoints = candidateHalfPoints;
                lowHalfPoints = candidateHalfPoints + 1;
            }
            else
            {
                highHalfPoints = candidateHalfPoints - 1;
            }
        }
        float target = bestHalfPoints / 2F;
        _table.SuspendLayout();
        try
        {
            foreach (var label in _rowLabels)
            {
                // Labels already within a quarter point of the target keep their font, which
                // avoids creating new fonts on every resize.
                if (Math.Abs(label.Font.Size - target) < 0.25F)
                    continue;
                var oldFont = label.Font;
                label.Font = new Font("Segoe UI", target, oldFont.Style);
                oldFont.Dispose();
            }
        }
        finally
        {
            _table.ResumeLayout(true);
        }
    }
}
