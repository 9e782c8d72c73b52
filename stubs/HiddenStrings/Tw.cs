/*
 * Stand-in for the project's hidden-string accessor Tw. It decodes nothing: D returns a fixed
 * token made from its own call and arguments, e.g. "Tw.D(7065,17827)", never the text the real
 * accessor holds.
 */
using System.Globalization;

public static class Tw
{
    public static string D(int a, int b)
        => "Tw.D(" + a.ToString(CultureInfo.InvariantCulture) + "," + b.ToString(CultureInfo.InvariantCulture) + ")";
}
