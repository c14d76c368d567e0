/*
 * Carries an immutable rectangle tagged with an ArrowDirection, plus an area value that is stored
 * as given rather than computed from Width and Height. Like a positional record struct, it pairs a
 * constructor with init-only properties over private fields. It gives value equality and a hash
 * over all six fields, prints them through ToString and deconstructs them in constructor order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Resources;

namespace App.Desktop;

public readonly struct Bounds : IEquatable<Bounds>
{
    private readonly ArrowDirection direction;
    private readonly int x;
    private readonly int y;
    private readonly int width;
    private readonly int height;
    /// <summary>
    /// Kept apart from width and height, so a caller may set any value. Equality treats it as its
    /// own field, so two boxes with the same rectangle but a different Area are unequal.
    /// </summary>
    private readonly int area;

    public Bounds(ArrowDirection direction, int x, int y, int width, int height, int area)
    {
        this.direction = direction;
        this.x = x;
        this.y = y;
        this.width = width;
        this.height = height;
        this.area = area;
    }

    public ArrowDirection Direction
    {
        get => direction;
        init => direction = value;
    }

    public int X
    {
        get => x;
        init => x = value;
    }

    public int Y
    {
        get => y;
        init => y = value;
    }

    public int Width
    {
        get => width;
        init => width = value;
    }

    public int Height
    {
        get => height;
        init => height = value;
    }

    public int Area
    {
        get => area;
        init => area = value;
    }

    /// <summary>
    /// Produces the type label, an opening brace, the six labelled members, a space and a closing
    /// brace; the labels come from the string table.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(StringTable.GetCachedString431());
        builder.Append(StringTable.GetCachedString67());
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(StringTable.GetCachedString432());
        builder.Append(Direction);
        builder.Append(StringTable.GetCachedString326());
        builder.Append(X);
        builder.Append(StringTable.GetCachedString296());
        builder.Append(Y);
        builder.Append(StringTable.GetCachedString433());
        builder.Append(Width);
        builder.Append(StringTable.GetCachedString321());
        builder.Append(Height);
        builder.Append(StringTable.GetCachedString434());
        builder.Append(Area);
        return true;
    }

    public static bool operator !=(Bounds left, Bounds right)
    {
        return !(left == right);
    }

    public static bool operator ==(Bounds left, Bounds right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Starts from the direction's hash, then for each following field multiplies by -1521134295
    /// and adds that field's hash, wrapping on overflow. Equal values therefore always hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        return ((((EqualityComparer<ArrowDirection>.Default.GetHashCode(direction) * -1521134295 +
                   EqualityComparer<int>.Default.GetHashCode(x)) * -1521134295 +
                  EqualityComparer<int>.Default.GetHashCode(y)) * -1521134295 +
                 EqualityComparer<int>.Default.GetHashCode(width)) * -1521134295 +
                EqualityComparer<int>.Default.GetHashCode(height)) * -1521134295 +
               EqualityComparer<int>.Default.GetHashCode(area);
    }

    public override bool Equals(object obj)
    {
        return obj is Bounds other && Equals(other);
    }

    /// <summary>
    /// Compares all six fields in order and stops at the first difference; the direction goes
    /// through the enum's default comparer.
    /// </summary>
    public bool Equals(Bounds other)
    {
        return EqualityComparer<ArrowDirection>.Default.Equals(direction, other.direction) &&
               EqualityComparer<int>.Default.Equals(x, other.x) &&
               EqualityComparer<int>.Default.Equals(y, other.y) &&
               EqualityComparer<int>.Default.Equals(width, other.width) &&
               EqualityComparer<int>.Default.Equals(height, other.height) &&
               EqualityComparer<int>.Default.Equals(area, other.area);
    }

    /// <summary>
    /// Supports positional syntax such as var (dir, x, y, w, h, area) = bounds; in the
    /// constructor's parameter order.
    /// </summary>
    public void Deconstruct(out ArrowDirection direction, out int x, out int y, out int width, out int height, out int area)
    {
        direction = Direction;
        x = X;
        y = Y;
        width = Width;
        height = Height;
        area = Area;
    }
}
