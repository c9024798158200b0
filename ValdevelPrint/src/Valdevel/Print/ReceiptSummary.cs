/*
 * Bundles receipt counts and money totals into one immutable value.
 */
namespace Valdevel.Print;

/// <summary>
/// Record equality: summaries with equal fields compare equal.
/// </summary>
public record ReceiptSummary(int Sales, decimal SalesAmount, int Returns, decimal ReturnAmount, int Pending, int Attention);
