/*
 * Holds one cashbox shift record: its JSON data, a state that starts as WAITING, and error text.
 */
using System.Text.Json.Nodes;

namespace Valdevel.Print;

public sealed class ZReportRecord
{
    public int CashboxId { get; set; }
    public int Shift { get; set; }
    public JsonObject? Data { get; set; }
    public string State { get; set; } = "WAITING";
    public string Error { get; set; } = "";
}
