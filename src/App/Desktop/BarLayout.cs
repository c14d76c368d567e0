/*
 * Holds one immutable snapshot of a horizontal bar's geometry: its vertical span, a zone's left
 * and right edges, an optional inner perfect range, a fractional marker position and a colour
 * flag. It has the shape of a positional record struct. The constructor and the init-only
 * properties write the same private fields, value equality and hashing cover the eight stored
 * fields, and deconstruction returns them in constructor order. The derived HasPerfect and
 * ZoneCenter are computed when read and shown by ToString, but equality ignores them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Resources;

namespace App.Desktop;

public readonly struct BarLayout : IEquatable<BarLayout>
{
    private readonly int top;
    private readonly int bottom;
    private readonly int zoneLeft;
    private readonly int zoneRight;
    private readonly int perfectLeft;
    private readonly int perfectRight;
    private readonly double marker;
    private readonly bool anyColor;

    public BarLayout(int top, int bottom, int zoneLeft, int zoneRight, int perfectLeft, int perfectRight, double marker, bool anyColor = false)
    {
        this.top = top;
        this.bottom = bottom;
        this.zoneLeft = zoneLeft;
        this.zoneRight = zoneRight;
        this.perfectLeft = perfectLeft;
        this.perfectRight = perfectRight;
        this.marker = marker;
        this.anyColor = anyColor;
    }

    public int Top
    {
        get => top;
        init => top = value;
    }

    public int Bottom
    {
        get => bottom;
        init => bottom = value;
    }

    public int ZoneLeft
    {
        get => zoneLeft;
        init => zoneLeft = value;
    }

    public int ZoneRight
    {
        get => zoneRight;
        init => zoneRight = value;
    }

    public int PerfectLeft
    {
        get => perfectLeft;
        init => perfectLeft = value;
    }

    public int PerfectRight
    {
        get => perfectRight;
        init => perfectRight = value;
    }

    public double Marker
    {
        get => marker;
        init => marker = value;
    }

    public bool AnyColor
    {
        get => anyColor;
        init => anyColor = value;
    }

    /// <summary>
    /// True only when the perfect range is non-empty and starts at zero or above. For example,
    /// PerfectLeft = -1 gives false whatever PerfectRight is, while a range of 30..30 counts as one
    /// position.
    /// </summary>
    public bool HasPerfect => PerfectRight >= PerfectLeft && PerfectLeft >= 0;

    /// <summary>
    /// Divides by 2.0 so an odd span keeps its half: a zone of 10..21 gives 15.5, where integer
    /// division would give 15.
    /// </summary>
    public double ZoneCenter => (ZoneLeft + ZoneRight) / 2.0;

    /// <summary>
    /// Builds record-like text: the type label and an opening brace from the string table, then the
    /// members, a space and the closing brace.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(StringTable.GetCachedString416());
        builder.Append(StringTable.GetCachedString67());
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>
    /// Appends each label from the string table followed by its value, including the two derived
    /// properties. It always returns true, so ToString always adds the separating space.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(StringTable.GetCachedString417());
        builder.Append(Top);
        builder.Append(StringTable.GetCachedString418());
        builder.Append(Bottom);
        builder.Append(StringTable.GetCachedString419());
        builder.Append(ZoneLeft);
        builder.Append(StringTable.GetCachedString420());
        builder.Append(ZoneRight);
        builder.Append(StringTable.GetCachedString421());
        builder.Append(PerfectLeft);
        builder.Append(StringTable.GetCachedString422());
        builder.Append(PerfectRight);
        builder.Append(StringTable.GetCachedString423());
        builder.Append(Marker);
        builder.Append(StringTable.GetCachedString424());
        builder.Append(AnyColor);
        builder.Append(StringTable.GetCachedString425());
        builder.Append(HasPerfect);
        builder.Append(StringTable.GetCachedString426());
        builder.Append(ZoneCenter);
        return true;
    }

    public static bool operator !=(BarLayout left, BarLayout right)
    {
        return !(left == right);
    }

    public static bool operator ==(BarLayout left, BarLayout right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Folds the eight stored fields in constructor order: it multiplies the running hash by
    /// -1521134295 and adds the next field's hash. Overflow wraps in the default unchecked context.
    /// Derived properties are left out because they follow from the fields.
    /// </summary>
    public override int GetHashCode()
    {
        return ((((((EqualityComparer<int>.Default.GetHashCode(top) * -1521134295 +
                     EqualityComparer<int>.Default.GetHashCode(bottom)) * -1521134295 +
                    EqualityComparer<int>.Default.GetHashCode(zoneLeft)) * -1521134295 +
                   EqualityComparer<int>.Default.GetHashCode(zoneRight)) * -1521134295 +
                  EqualityComparer<int>.Default.GetHashCode(perfectLeft)) * -1521134295 +
                 EqualityComparer<int>.Default.GetHashCode(perfectRight)) * -1521134295 +
                EqualityComparer<double>.Default.GetHashCode(marker)) * -1521134295 +
               EqualityComparer<bool>.Default.GetHashCode(anyColor);
    }

    public override bool Equals(object obj)
    {
        return obj is BarLayout other && Equals(other);
    }

    /// <summary>
    /// Compares through EqualityComparer, so Marker uses double.Equals and two NaN markers count as
    /// equal, unlike with the == operator on doubles. No tolerance is applied.
    /// </summary>
    public bool Equals(BarLayout other)
    {
        return EqualityComparer<int>.Default.Equals(top, other.top) &&
               EqualityComparer<int>.Default.Equals(bottom, other.bottom) &&
               EqualityComparer<int>.Default.Equals(zoneLeft, other.zoneLeft) &&
               EqualityComparer<int>.Default.Equals(zoneRight, other.zoneRight) &&
               EqualityComparer<int>.Default.Equals(perfectLeft, other.perfectLeft) &&
               EqualityComparer<int>.Default.Equals(perfectRight, other.perfectRight) &&
               EqualityComparer<double>.Default.Equals(marker, other.marker) &&
               EqualityComparer<bool>.Default.Equals(anyColor, other.anyColor);
    }

    /// <summary>
    /// Lets callers write var (top, bottom, zoneLeft, ...) = layout; the out parameters follow the
    /// constructor's order, so a value can be taken apart and rebuilt.
    /// </summary>
    public void Deconstruct(out int top, out int bottom, out int zoneLeft, out int zoneRight, out int perfectLeft, out int perfectRight, out double marker, out bool anyColor)
    {
        top = Top;
        bottom = Bottom;
        zoneLeft = ZoneLeft;
        zoneRight = ZoneRight;
        perfectLeft = PerfectLeft;
        perfectRight = PerfectRight;
        marker = Marker;
        anyColor = AnyColor;
    }
}
