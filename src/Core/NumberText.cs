using System.Globalization;

namespace AskaConfigForge.Core;

/// <summary>
/// Parsing, formatting, stepping and slider snapping for numeric settings,
/// kept in one place so every input agrees.
///
/// A whole number steps by the declared step when there is one, else by 1. A
/// fraction steps by the declared step, or a tenth of a unit. Results are held
/// to the declared range.
/// </summary>
internal static class NumberText
{
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    internal const int MinSliderSteps = 20;

    internal const decimal MaxStepperSpan = 10;

    const double FloatEpsilon = 1.19209290E-07; // 2^-23
    const double DecimalLimit = 7.9e27;
    const int DecimalDigits = 27;

    // The span of each whole type.
    static readonly Dictionary<NumberType, (decimal Min, decimal Max)> WholeBounds =
        new()
        {
            [NumberType.SByte] = (-128, 127),
            [NumberType.Byte] = (0, 255),
            [NumberType.Int16] = (-32768, 32767),
            [NumberType.UInt16] = (0, 65535),
            [NumberType.Int32] = (-2147483648, 2147483647),
            [NumberType.UInt32] = (0, 4294967295),
            [NumberType.Int64] = (-9223372036854775808, 9223372036854775807),
            [NumberType.UInt64] = (0, 18446744073709551615),
        };

    /// <summary>Whether the type is one of the whole number types.</summary>
    internal static bool IsWhole(NumberType type)
    {
        return WholeBounds.ContainsKey(type);
    }

    /// <summary>The control a number row gets: a plain field when the range is
    /// open, a stepper for a whole range spanning at most ten, a slider when the
    /// range is wide enough to slide through, otherwise a plain field.</summary>
    internal static ControlKind ControlFor(NumberType type, string rangeMin, string rangeMax)
    {
        if (rangeMin == null || rangeMax == null)
        {
            return ControlKind.NumberField;
        }

        if (IsWhole(type)
            && TryParseWhole(rangeMin, out var low)
            && TryParseWhole(rangeMax, out var high)
            && high - low <= MaxStepperSpan)
        {
            return ControlKind.Stepper;
        }

        return !SliderCarries(type, rangeMin, rangeMax)
            ? ControlKind.NumberField
            : ControlKind.Slider;
    }

    /// <summary>Whether the range is ordered, finite in single precision and
    /// wide enough, relative to its magnitude, for a slider.</summary>
    static bool SliderCarries(NumberType type, string rangeMin, string rangeMax)
    {
        if (!TryParseNumber(type, rangeMin, out var min)
            || !TryParseNumber(type, rangeMax, out var max)
            || !(min < max))
        {
            return false;
        }

        if (float.IsInfinity((float)min) || float.IsInfinity((float)max)
            || float.IsInfinity((float)max - (float)min) || !((float)min < (float)max))
        {
            return false;
        }

        var tick = Math.Max(Math.Abs(min), Math.Abs(max)) * FloatEpsilon;
        return max - min >= MinSliderSteps * tick;
    }

    /// <summary>
    /// The canonical form of <paramref name="text"/> for the row's type, or
    /// <c>null</c> when the text is not a number of this type or lies outside
    /// the declared range.
    /// </summary>
    internal static string? Normalize(SettingRow row, string text)
    {
        return Normalize(row.NumberType, row.RangeMin, row.RangeMax, text);
    }

    /// <summary>The canonical form of <paramref name="text"/>, or null — the
    /// same check as <see cref="Normalize(SettingRow,string)"/> without a range.</summary>
    internal static string? Canonical(NumberType type, string text)
    {
        return Normalize(type, null, null, text);
    }

    /// <summary>Whether <paramref name="low"/> is strictly below
    /// <paramref name="high"/>; false when either is not a number.</summary>
    internal static bool IsBelow(NumberType type, string low, string high)
    {
        return Compare(type, low, high) < 0;
    }

    /// <summary>Whether both bounds are given and the minimum is not below the
    /// maximum.</summary>
    internal static bool BoundsCross(NumberType type, string? min, string? max)
    {
        return min != null && max != null && !IsBelow(type, min, max);
    }

    /// <summary>First versus second; null when either is not a number. A
    /// floating type compares as doubles, any other type exactly as a
    /// decimal.</summary>
    internal static int? Compare(NumberType type, string a, string b)
    {
        if (type == NumberType.Single || type == NumberType.Double)
        {
            if (!double.TryParse(a, NumberStyles.Float, Invariant, out var left)
                || !double.TryParse(b, NumberStyles.Float, Invariant, out var right))
            {
                return null;
            }

            return left.CompareTo(right);
        }

        return !TryParseExact(type, a, out var low) || !TryParseExact(type, b, out var high)
            ? null
            : low.CompareTo(high);
    }

    /// <inheritdoc cref="Normalize(SettingRow,string)"/>
    internal static string? Normalize(NumberType type, string? min, string? max, string text)
    {
        if (text == null)
        {
            return null;
        }

        if (type == NumberType.Single)
        {
            return float.TryParse(text, NumberStyles.Float, Invariant, out var value)
                   && float.IsFinite(value)
                   && (min == null || value >= float.Parse(min, NumberStyles.Float, Invariant))
                   && (max == null || value <= float.Parse(max, NumberStyles.Float, Invariant))
                ? value.ToString(Invariant)
                : null;
        }

        if (type == NumberType.Double)
        {
            return double.TryParse(text, NumberStyles.Float, Invariant, out var value)
                   && double.IsFinite(value)
                   && (min == null || value >= ParseDouble(min))
                   && (max == null || value <= ParseDouble(max))
                ? value.ToString(Invariant)
                : null;
        }

        if (type == NumberType.Decimal)
        {
            return decimal.TryParse(text, NumberStyles.Float, Invariant, out var value)
                   && (min == null || value >= ParseEnd(type, min))
                   && (max == null || value <= ParseEnd(type, max))
                ? value.ToString(Invariant)
                : null;
        }

        var bounds = WholeBounds[type];

        // The type's own span first, then the declared range.
        return TryParseWhole(text, out var whole)
               && whole >= bounds.Min && whole <= bounds.Max
               && (min == null || whole >= ParseEnd(type, min))
               && (max == null || whole <= ParseEnd(type, max))
            ? whole.ToString(Invariant)
            : null;
    }

    /// <summary>The value one step from <paramref name="value"/> — forward or
    /// back — canonical and held to the declared range; <c>null</c> when the
    /// value cannot be stepped. A floating value whose decimal step changes
    /// nothing is stepped in its own precision instead.</summary>
    internal static string? Step(SettingRow row, string value, bool forward)
    {
        var whole = IsWhole(row.NumberType);

        if (!(whole
                ? TryParseWhole(value, out var current)
                : decimal.TryParse(value, NumberStyles.Float, Invariant, out current)))
        {
            return row.NumberType is NumberType.Single or NumberType.Double
                ? StepInFloatingPoint(row, value, forward)
                : null;
        }

        var step = row.Step
                   ?? (whole ? WholeStep : FractionStep);

        var result = forward
            ? (current > decimal.MaxValue - step ? decimal.MaxValue : current + step)
            : (current < decimal.MinValue + step ? decimal.MinValue : current - step);

        var (windowMin, windowMax) = DecimalBounds(row);

        if (windowMin is { } low && result < low)
        {
            result = low;
        }

        if (windowMax is { } high && result > high)
        {
            result = high;
        }

        var written = Normalize(row, result.ToString(Invariant));

        // A floating value the decimal step could not move is stepped in its
        // own precision.
        return row.NumberType is NumberType.Single or NumberType.Double
               && (written is null || written == Normalize(row, value))
            ? StepInFloatingPoint(row, value, forward)
            : written;
    }

    /// <summary>Steps a floating value as a double: the step is added
    /// directly, and when that does not change the value at the type's
    /// precision the value moves to its next representable neighbour; the
    /// result is held to the declared range.</summary>
    static string? StepInFloatingPoint(SettingRow row, string value, bool forward)
    {
        if (!double.TryParse(value, NumberStyles.Float, Invariant, out var current)
            || !double.IsFinite(current))
        {
            return null;
        }

        var step = (double?)row.Step ?? 0.1d;
        var result = forward ? current + step : current - step;

        if (row.NumberType == NumberType.Single)
        {
            var single = (float)current;
            var stepped = (float)result;
            result = stepped == single
                ? (forward ? MathF.BitIncrement(single) : MathF.BitDecrement(single))
                : stepped;
        }
        else if (result == current)
        {
            result = forward ? Math.BitIncrement(current) : Math.BitDecrement(current);
        }

        if (row.RangeMin != null
            && double.TryParse(row.RangeMin, NumberStyles.Float, Invariant, out var min)
            && result < min)
        {
            result = min;
        }

        if (row.RangeMax != null
            && double.TryParse(row.RangeMax, NumberStyles.Float, Invariant, out var max)
            && result > max)
        {
            result = max;
        }

        return Normalize(row, result.ToString("R", Invariant));
    }

    /// <summary>The slider's bounds as doubles, from the declared range.</summary>
    internal static (double Min, double Max) SliderRange(SettingRow row)
    {
        return (ParseEndAsDouble(row.NumberType, row.RangeMin), ParseEndAsDouble(row.NumberType, row.RangeMax));
    }

    /// <summary>Where the slider's handle sits for <paramref name="value"/>:
    /// the value held to the bounds, or the lower bound when it is not a
    /// number.</summary>
    internal static double SliderPosition(SettingRow row, string value)
    {
        var (min, max) = SliderRange(row);
        return Math.Clamp(TryParseNumber(row.NumberType, value, out var current)
                          && !double.IsNaN(current)
                          ? current
                          : min, min, max);
    }

    /// <summary>The value a slider position stands for, snapped to the step;
    /// a position at or past an end is that bound exactly. Null when the
    /// position is not a number.</summary>
    internal static string? FromSlider(SettingRow row, double position)
    {
        var (min, max) = SliderRange(row);

        if (double.IsNaN(position))
        {
            return null;
        }

        if (position <= min)
        {
            return Normalize(row, row.RangeMin!);
        }

        if (position >= max)
        {
            return Normalize(row, row.RangeMax!);
        }

        return Normalize(row, Snapped(row, position, min, max));
    }

    /// <summary>Snaps a position to the slider's step, exactly in decimal when
    /// the numbers fit, otherwise in doubles. A snap that lands outside the
    /// bounds, or further from the position than a bound, takes the nearer
    /// bound.</summary>
    static string Snapped(SettingRow row, double position, double min, double max)
    {
        var (computed, tick) = SliderStep(row, max - min);

        if (computed is { } step && max - min < DecimalLimit
            && (max - min) / tick < DecimalLimit && Math.Abs(position) < DecimalLimit
            && TryParseExact(row.NumberType, row.RangeMin, out var low)
            && TryParseExact(row.NumberType, row.RangeMax, out var high))
        {
            var p = (decimal)position;
            var origin = row.Step == null ? decimal.Zero : low;
            var snapped = origin + Math.Round((p - origin) / step) * step;

            if (snapped < low || snapped > high)
            {
                snapped = Math.Abs(p - low) < Math.Abs(p - high) ? low : high;
            }

            if (Math.Abs(p - low) < Math.Abs(p - snapped))
            {
                snapped = low;
            }

            if (Math.Abs(p - high) < Math.Abs(p - snapped))
            {
                snapped = high;
            }

            return snapped.ToString(Invariant);
        }

        var doubleOrigin = row.Step == null ? 0d : min;
        var doubleSnapped = doubleOrigin + Math.Round((position - doubleOrigin) / tick) * tick;

        if (doubleSnapped < min || doubleSnapped > max)
        {
            doubleSnapped = Math.Abs(position - min) < Math.Abs(position - max) ? min : max;
        }

        if (Math.Abs(position - min) < Math.Abs(position - doubleSnapped))
        {
            doubleSnapped = min;
        }

        if (Math.Abs(position - max) < Math.Abs(position - doubleSnapped))
        {
            doubleSnapped = max;
        }

        return doubleSnapped.ToString("R", Invariant);
    }

    /// <summary>The slider's step: the declared one, or else a nice value
    /// (1, 2 or 5 times a power of ten) near a twentieth of the span; a whole
    /// number never steps below 1. The decimal step is null when its power of
    /// ten lies outside the decimal digit window.</summary>
    static (decimal? Computed, double Tick) SliderStep(SettingRow row, double span)
    {
        if (row.Step is { } declared)
        {
            return (declared, (double)declared);
        }

        var whole = IsWhole(row.NumberType);
        var (nice, magnitude) = NiceStep(span);

        var tick = Math.Max(nice * Math.Pow(10d, magnitude), whole ? 1d : 0d);

        if (magnitude < -DecimalDigits || magnitude > DecimalDigits)
        {
            return (null, tick);
        }

        return (Math.Max((decimal)nice * Power10(magnitude), whole ? decimal.One : decimal.Zero), tick);
    }

    static (int Nice, int Magnitude) NiceStep(double span)
    {
        var ideal = span / MinSliderSteps;
        var magnitude = (int)Math.Floor(Math.Log10(ideal));

        // Within the decimal digit window the leading digit is found exactly,
        // correcting the decade when the logarithm was off by one.
        double fraction;
        if (ideal < DecimalLimit && magnitude >= -DecimalDigits && magnitude <= DecimalDigits)
        {
            var ticks = (decimal)ideal / Power10(magnitude);
            if (ticks >= 10m) { magnitude++; ticks /= 10m; }
            else if (ticks < 1m) { magnitude--; ticks *= 10m; }
            fraction = (double)ticks;
        }
        else
        {
            fraction = ideal / Math.Pow(10d, magnitude);
        }

        return (fraction >= 5d ? 5 : fraction >= 2d ? 2 : 1, magnitude);
    }

    static decimal Power10(int exponent)
    {
        var power = decimal.One;
        for (var i = 0; i < Math.Abs(exponent); i++)
        {
            power *= 10m;
        }

        return exponent < 0 ? decimal.One / power : power;
    }

    const decimal WholeStep = 1m;

    const decimal FractionStep = 0.1m;

    static (decimal? Min, decimal? Max) DecimalBounds(SettingRow row)
    {
        // The declared range as exact decimals; a whole type with an open end
        // uses its own span there.
        var whole = WholeBounds.TryGetValue(row.NumberType, out var bounds);

        var min = row.RangeMin == null
            ? whole ? (decimal?)bounds.Min : null
            : TryParseExact(row.NumberType, row.RangeMin, out var parsed) ? (decimal?)parsed : null;

        var max = row.RangeMax == null
            ? whole ? (decimal?)bounds.Max : null
            : TryParseExact(row.NumberType, row.RangeMax, out var parsedMax) ? (decimal?)parsedMax : null;

        return (min, max);
    }

    static decimal ParseWhole(string text)
    {
        return TryParseWhole(text, out var value)
            ? value
            : throw new FormatException($"'{text}' is not a whole number.");
    }

    static bool TryParseWhole(string text, out decimal value)
    {
        // Current culture first, with the invariant form as the fallback.
        return decimal.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value)
               || decimal.TryParse(text, NumberStyles.Integer, Invariant, out value);
    }

    internal static bool TryParseExact(NumberType type, string text, out decimal value)
    {
        return IsWhole(type)
            ? TryParseWhole(text, out value)
            : decimal.TryParse(text, NumberStyles.Float, Invariant, out value);
    }

    static double ParseEndAsDouble(NumberType type, string text)
    {
        return IsWhole(type)
            ? (double)ParseWhole(text)
            : double.Parse(text, NumberStyles.Float, Invariant);
    }

    static decimal ParseEnd(NumberType type, string text)
    {
        return IsWhole(type) ? ParseWhole(text) : decimal.Parse(text, NumberStyles.Float, Invariant);
    }

    internal static bool TryParseNumber(NumberType type, string text, out double value)
    {
        if (IsWhole(type))
        {
            var ok = TryParseWhole(text, out var whole);
            value = (double)whole;
            return ok;
        }

        return double.TryParse(text, NumberStyles.Float, Invariant, out value);
    }

    static double ParseDouble(string text)
    {
        return double.Parse(text, NumberStyles.Float, Invariant);
    }

}
