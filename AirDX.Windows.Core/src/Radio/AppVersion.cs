/*
 * Compares dotted version strings by their first three numeric parts, and IsNewer builds on that
 * comparison.
 */
namespace AirDX.Windows.Core.Radio;

public static class AppVersion
{
    public const string Current = "0.1.0";

    public static int Compare(string a, string b)
    {
        var va = Parse(a);
        var vb = Parse(b);
        for (var i = 0; i < 3; i++)
        {
            var c = va[i].CompareTo(vb[i]);
            if (c != 0) return c;
        }
        return 0;
    }

    public static bool IsNewer(string candidate, string current) => Compare(candidate, current) > 0;

    private static int[] Parse(string v)
    {
        // Splitting on '-' as well as '.' means a suffix does not change the third number:
        // "1.2.3-beta" gives 1, 2, 3 and so equals "1.2.3". Missing or non-numeric parts count as
        // 0, so "1.2" equals "1.2.0".
        var parts = v.Split('.', '-');
        var nums = new int[3];
        for (var i = 0; i < 3; i++)
        {
            nums[i] = i < parts.Length && int.TryParse(parts[i], out var n) ? n : 0;
        }
        return nums;
    }
}
