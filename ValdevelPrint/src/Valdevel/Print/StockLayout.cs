/*
 * Holds four fixed rectangles named as white areas; the class only stores them and computes
 * nothing.
 */
using System.Drawing;
namespace Valdevel.Print;
public static class StockLayout
{
    public static readonly RectangleF[] WhiteAreas =
    [
        new RectangleF(1.6f, 4f, 81.8f, 11.5f),
        new RectangleF(1.6f, 18f, 31.9f, 4.5f),
        new RectangleF(1.6f, 23.5f, 31.9f, 14.5f),
        new RectangleF(35f, 17f, 48.4f, 21f)
    ];
}
