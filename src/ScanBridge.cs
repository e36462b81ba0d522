using System.Collections.Generic;

namespace TorbeNo;

/// <summary>
/// One participant row of a scan.
/// </summary>
public sealed record BrileliaScanRow(string Id, string Name, string Answer, bool Dropped);

/// <summary>
/// Data needed to save the answers of a scan.
/// </summary>
public sealed record BrileliaScanSaveRequest(string Mon, string Correct, Dictionary<string, string> Answers, string RecordId);

/// <summary>
/// Full snapshot of a scan with all of its rows.
/// </summary>
public sealed record BrileliaScanSnapshot(string Mon, List<BrileliaScanRow> Rows, bool FirstScan);
