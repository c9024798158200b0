/*
 * Exercises the dashboard summary and update version comparison against fixed data, throwing on
 * the first mismatch. The sample rows include a duplicated queue row, a queued attempt, a receipt
 * of another kind and one that falls just outside a one-day window. A one-day summary and a
 * seven-day summary are checked against the same rows.
 */
namespace Valdevel.Print;

/// <summary>Deterministic coverage for the human dashboard: pairing repeated queue rows once and never
/// treating pending attempts, returns or another receipt kind as real sales.</summary>
internal static class DashboardVerification
{
    public static void Run()
    {
        FiscalReceipt[] items =
        [
            New("1", "WEBKASSA", 2, "03.10.2026 00:00:00", 100, true),
            New("1", "WEBKASSA", 2, "03.10.2026 00:00:00", 100, true),
            New("2", "WEBKASSA", 3, "03.10.2026 12:00:00", 20, true),
            New("3", "TRADE", 2, "03.10.2026 10:00:00", 999, true),
            New("4", "WEBKASSA", 2, "02.10.2026 23:59:59", 50, true),
            New("5", "WEBKASSA", 2, "", 500, false)
        ];
        // The test expects id 1 to count once (Sales 1, amount 100), operation 3 to count as a
        // return of 20, the TRADE row to be ignored, the 02.10 row to fall outside the day, and
        // the queued row as Pending 1.
        var dashboard = Kkm.Summarize(items, new DateTime(2026, 10, 3, 20, 0, 0), 1, "WEBKASSA");
        if (dashboard.Sales != 1 || dashboard.SalesAmount != 100 || dashboard.Returns != 1
            || dashboard.ReturnAmount != 20 || dashboard.Pending != 1)
            throw new Exception("Dashboard mixes duplicates, pending, returns or receipt kinds");
        // Seven days from 3 October take in the 02.10 row as well: 100 + 50 = 150.
        var week = Kkm.Summarize(items, new DateTime(2026, 10, 3), 7, "WEBKASSA");
        if (week.SalesAmount != 150) throw new Exception("Dashboard period boundary");
        // 1.10.0 must beat 1.9.0 numerically; equal-valued versions and unparsable text must not
        // count as newer.
        if (!MainForm.IsNewer("1.10.0", "1.9.0") || MainForm.IsNewer("1.7.0", "1.7.0.0")
            || MainForm.IsNewer("broken", "1.7.0"))
            throw new Exception("Update version ordering");
    }

    /// <summary>
    /// A done row gets a Result with Number and DateTime; an undone one is QUEUED with a null
    /// Result.
    /// </summary>
    internal static FiscalReceipt New(string id, string kind, int op, string date, decimal sum, bool done = true) => new()
    {
        Id = id,
        Kind = kind,
        Created = new DateTime(2026, 10, 2, 18, 59, 0),
        Result = done ? new System.Text.Json.Nodes.JsonObject { ["Number"] = id, ["DateTime"] = date } : null,
        State = done ? "PRINTED" : "QUEUED",
        Payload = new System.Text.Json.Nodes.JsonObject
        {
            ["OperationType"] = op,
            ["Payments"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["Sum"] = sum })
        }
    };
}
