/*
 * net48 has no float.IsFinite; Template.Validate calls it.
 */
namespace Valdevel.Print;

internal static class FloatPolyfill
{
    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
