using System;
using System.Globalization;

namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// A mod version "major.minor.patch" (minor and patch may be left out and count as 0) with an
/// optional "-label"; a labelled version sorts before the same version without a label, and
/// labels compare ordinally.
/// </summary>
public readonly struct ArenaSemVerV01 : IComparable<ArenaSemVerV01>
{
    private ArenaSemVerV01(int major, int minor, int patch, string label)
    {
        Major = major;
        Minor = minor;
        Patch = patch;
        Label = label;
    }

    public int Major { get; }
    public int Minor { get; }
    public int Patch { get; }
    public string Label { get; }

    public static bool TryParse(string text, out ArenaSemVerV01 version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string value = text.Trim();
        string label = "";
        int dash = value.IndexOf('-');
        if (dash >= 0)
        {
            label = value.Substring(dash + 1);
            value = value.Substring(0, dash);
            if (label.Length == 0) return false;
        }

        string[] parts = value.Split('.');
        if (parts.Length > 3) return false;
        var numbers = new int[3];
        for (int i = 0; i < parts.Length; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i])) return false;
        }

        version = new ArenaSemVerV01(numbers[0], numbers[1], numbers[2], label);
        return true;
    }

    public int CompareTo(ArenaSemVerV01 other)
    {
        int result = Major.CompareTo(other.Major);
        if (result == 0) result = Minor.CompareTo(other.Minor);
        if (result == 0) result = Patch.CompareTo(other.Patch);
        if (result != 0) return result;
        bool labelled = !string.IsNullOrEmpty(Label), otherLabelled = !string.IsNullOrEmpty(other.Label);
        if (labelled != otherLabelled) return labelled ? -1 : 1;
        return string.CompareOrdinal(Label ?? "", other.Label ?? "");
    }

    public override string ToString()
    {
        string core = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", Major, Minor, Patch);
        return string.IsNullOrEmpty(Label) ? core : core + "-" + Label;
    }
}
