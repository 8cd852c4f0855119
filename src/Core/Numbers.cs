namespace VikingQoL.Core;

// Short counts for small boxes: 999, 1.2k, 45k, 1.5M.
internal static class Numbers
{
    internal static string Short(int value)
    {
        // Bands go by magnitude, so -1500 reads -1.5k just like 1500.
        int size = System.Math.Abs(value);
        if (size < 1000) return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (size < 10000) return Trim(value / 1000f, "0.#") + "k";
        // From 10k up the decimal is dropped: 45678 gives 45k, and 999999 still gives 999k.
        if (size < 1000000) return Trim(value / 1000f, "0") + "k";
        return Trim(value / 1000000f, "0.#") + "M";
    }

    // Rounds down, so 1999 never reads as 2k.
    private static string Trim(float value, string format)
    {
        // In decimal, since 1.3f / 0.1f lands just below 13 and would read as 1.2k.
        decimal step = format == "0" ? 1m : 0.1m;
        decimal down = decimal.Truncate((decimal)value / step) * step;
        return down.ToString(format, System.Globalization.CultureInfo.InvariantCulture);
    }
}
