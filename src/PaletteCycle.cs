/*
 * Custom palette support. A parser turns text such as "#FF0000|#00FF00FF" into RGBA colours in the
 * 0 to 1 range, and a per-stick cycle steps through them as frame time is fed in. The cycle
 * remembers its last settings and restarts from the first colour whenever the palette array or the
 * interval options change. Random order and random intervals come from the cycle's own seeded
 * generator, so each stick can differ.
 */
using System;

namespace GlowStickOnBodyRestored;

internal readonly struct PaletteColor
{
    public readonly float R;
    public readonly float G;
    public readonly float B;
    public readonly float A;

    public PaletteColor(float r, float g, float b, float a)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    /// <summary>
    /// Premultiplies the colour by its alpha for the light source; for example, (1, 0.5, 0, 0.5)
    /// becomes (0.5, 0.25, 0, 0.5).
    /// </summary>
    public PaletteColor LightColor() => new(R * A, G * A, B * A, A);
}

internal static class PaletteParser
{
    public static bool TryParse(string text, out PaletteColor[] colors)
    {
        colors = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string[] tokens = text.Split('|');
        var parsed = new PaletteColor[tokens.Length];
        for (int i = 0; i < tokens.Length; i++)
        {
            string value = tokens[i].Trim();
            if (value.StartsWith("#", StringComparison.Ordinal)) value = value.Substring(1);
            // Any token that is not 6 or 8 hex digits after an optional leading #, including an
            // empty token from "||", fails the whole list.
            if ((value.Length != 6 && value.Length != 8) ||
                !uint.TryParse(value, System.Globalization.NumberStyles.AllowHexSpecifier,
                    System.Globalization.CultureInfo.InvariantCulture, out uint encoded))
                return false;
            // Six digits get an opaque alpha byte appended, so 00FF00 becomes 00FF00FF and gives
            // (0, 1, 0, 1).
            if (value.Length == 6) encoded = (encoded << 8) | 255;
            parsed[i] = new PaletteColor(((encoded >> 24) & 255) / 255f, ((encoded >> 16) & 255) / 255f,
                ((encoded >> 8) & 255) / 255f, (encoded & 255) / 255f);
        }
        colors = parsed;
        return true;
    }
}

internal sealed class PaletteCycle
{
    private uint _rng;
    private PaletteColor[] _palette;
    private bool _randomOrder, _randomInterval;
    private double _min, _max;
    private double _remaining;

    public int Index { get; private set; }
    public double Remaining => _remaining;
    public int SwitchCount { get; private set; }

    public PaletteCycle(uint seed)
    {
        _rng = seed == 0 ? 1 : seed;
    }

    public PaletteColor Evaluate(PaletteColor[] palette, bool randomOrder, bool randomInterval,
        double fixedSeconds, double minSeconds, double maxSeconds, double deltaSeconds)
    {
        if (palette == null || palette.Length == 0) throw new ArgumentException("Palette must contain a color", nameof(palette));
        double min = ValidInterval(randomInterval ? minSeconds : fixedSeconds);
        // With a fixed interval, min and max are equal, so NextInterval always returns that value.
        // Both bounds are clamped before a reversed pair is swapped.
        double max = randomInterval ? ValidInterval(maxSeconds) : min;
        if (max < min) (min, max) = (max, min);
        // Any change, including a new palette array from an edited list, restarts at index 0 with
        // a fresh interval.
        if (_palette != palette || _randomOrder != randomOrder || _randomInterval != randomInterval ||
            _min != min || _max != max)
        {
            _palette = palette; _randomOrder = randomOrder; _randomInterval = randomInterval;
            _min = min; _max = max; Index = 0; SwitchCount = 0; _remaining = NextInterval();
        }
        if (palette.Length == 1) return palette[0];
        // A frame time that is zero, negative or not finite holds the current colour without
        // advancing.
        if (!double.IsFinite(deltaSeconds) || deltaSeconds <= 0) return palette[Index];

        double available = deltaSeconds;
        int safety = 0;
        // Consumes elapsed time across as many switches as fit. Example: three colours, a fixed 1
        // s interval, remaining 1 and delta 2.5 give two switches, moving the index from 0 to 2
        // and leaving remaining at 0.5. The 1024 cap bounds the loop after a very long frame.
        while (available >= _remaining && safety++ < 1024)
        {
            available -= _remaining;
            if (randomOrder)
            {
                // Draws from the other Length-1 slots and skips over the current one, so a colour
                // never repeats back to back. With three colours and index 1, draws of 0 and 1 map
                // to 0 and 2.
                int next = (int)(NextFloat() * (palette.Length - 1));
                Index = next >= Index ? next + 1 : next;
            }
            else Index = (Index + 1) % palette.Length;
            SwitchCount++;
            _remaining = NextInterval();
        }
        // This guard only matters when the 1024 cap stopped the loop early; in that case the
        // remaining time is left unchanged.
        if (available < _remaining) _remaining -= available;
        return palette[Index];
    }

    /// <summary>
    /// Clamps the interval to 0.05 to 3600 seconds; NaN or infinity becomes 1 second.
    /// </summary>
    private static double ValidInterval(double value) =>
        double.IsFinite(value) ? Math.Max(0.05, Math.Min(value, 3600.0)) : 1.0;

    private double NextInterval() => _randomInterval ? _min + (_max - _min) * NextFloat() : _min;

    private double NextFloat()
    {
        // Linear congruential step; the top 24 bits of the state, divided by 2^24, give a value in
        // [0, 1).
        _rng = _rng * 1664525u + 1013904223u;
        return (_rng >> 8) / 16777216.0;
    }
}
