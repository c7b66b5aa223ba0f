/*
 * Orders version strings in semantic-version style: build metadata after '+' is dropped, the core
 * is compared as a Version, and a pre-release tag after the first '-' ranks below its release and
 * is compared dot-separated part by part.
 */
using System;

namespace Quavefen.Runtime.Packs;

/// <summary>Comparison of application versions (components, then pre-release ordering).</summary>
public static class AppVersion
{
    public static int Compare(string a, string b)
    {
        var (va, pa) = Split(a);
        var (vb, pb) = Split(b);
        var c = va.CompareTo(vb);
        if (c != 0) return c;
        if (pa.Length == 0 && pb.Length == 0) return 0;
        if (pa.Length == 0) return 1;   // a release is above its pre-release
        if (pb.Length == 0) return -1;
        var ia = pa.Split('.');
        var ib = pb.Split('.');
        for (var i = 0; i < Math.Max(ia.Length, ib.Length); i++)
        {
            // With all shared parts equal, the shorter tag ranks lower, e.g. 1.0-beta <
            // 1.0-beta.2.
            if (i >= ia.Length) return -1;
            if (i >= ib.Length) return 1;
            // Parts that both parse as integers compare numerically (2 < 10); others compare
            // ordinally ("alpha" < "beta").
            c = int.TryParse(ia[i], out var na) && int.TryParse(ib[i], out var nb)
                ? na.CompareTo(nb)
                : string.CompareOrdinal(ia[i], ib[i]);
            if (c != 0) return c;
        }
        return 0;
    }

    private static (Version, string) Split(string v)
    {
        v = v.Split('+')[0].Trim();
        var dash = v.IndexOf('-');
        var core = dash < 0 ? v : v[..dash];
        var pre = dash < 0 ? "" : v[(dash + 1)..];
        // An unparseable core falls back to 0.0 instead of throwing.
        return (Version.TryParse(core, out var vv) ? vv : new Version(0, 0), pre);
    }
}
