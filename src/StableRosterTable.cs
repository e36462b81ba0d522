namespace TorbeNo;

/// <summary>
/// The scan split's roster table. Double-buffered, so it does not flicker while its labels change
/// on every scan.
/// </summary>
public sealed class StableRosterTable : TableLayoutPanel
{
    public StableRosterTable()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
    }
}
