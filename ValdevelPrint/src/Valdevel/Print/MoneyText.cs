/*
 * Rounds money to whole units, with midpoints away from zero, and separates thousands with spaces.
 * For example, 2490.5 becomes "2 491".
 */
namespace Valdevel.Print;

/// <summary>Whole-unit money formatting with space-separated thousands.</summary>
public static class MoneyText
{
    public static string Format(decimal value) => Math.Round(value, 0,
        MidpointRounding.AwayFromZero).ToString("#,0",
        System.Globalization.CultureInfo.InvariantCulture).Replace(",", " ");
}
