/*
 * Holds one queued fiscal receipt: its request payload and provider result as JSON, its state and
 * error text, and the shifts in which it was attempted.
 */
using System.Text.Json.Nodes;

namespace Valdevel.Print;

public sealed class FiscalReceipt
{
    public string Kind { get; set; } = "WEBKASSA";
    public int CashboxId { get; set; }
    public string Id { get; set; } = "";
    public string Number { get; set; } = "";
    public JsonObject Payload { get; set; } = new();
    public JsonObject Result { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the object is constructed.
    /// </summary>
    public DateTime Created { get; set; } = DateTime.UtcNow;
    public string State { get; set; } = "QUEUED";
    public string Error { get; set; } = "";
    public string ReturnId { get; set; } = "";
    public JsonArray? Lines { get; set; }
    public List<int> AttemptShifts { get; set; } = [];
    public int? AttemptShift { get; set; }
    public bool ServerSaved { get; set; }
}
