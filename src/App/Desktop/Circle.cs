/*
 * Describes an immutable circle by a floating-point centre and radius, with record-style printing,
 * field-by-field value equality and hashing, and deconstruction in constructor order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Resources;

namespace App.Desktop;

public readonly struct Circle : IEquatable<Circle>
{
    private readonly double centerX;
    private readonly double centerY;
    private readonly double radius;

    public Circle(double centerX, double centerY, double radius)
    {
        this.centerX = centerX;
        this.centerY = centerY;
        this.radius = radius;
    }

    public double CenterX
    {
        get => centerX;
        init => centerX = value;
    }

    public double CenterY
    {
        get => centerY;
        init => centerY = value;
    }

    public double Radius
    {
        get => radius;
        init => radius = value;
    }

    /// <summary>
    /// Appends the type label and brace, then the three labelled values, a space and the closing
    /// brace; the labels come from the string table.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(StringTable.GetCachedString427());
        builder.Append(StringTable.GetCachedString67());
        if (PrintMembers(builder))
            builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append(StringTable.GetCachedString428());
        builder.Append(CenterX);
        builder.Append(StringTable.GetCachedString429());
        builder.Append(CenterY);
        builder.Append(StringTable.GetCachedString430());
        builder.Append(Radius);
        return true;
    }

    public static bool operator !=(Circle left, Circle right)
    {
        return !(left == right);
    }

    public static bool operator ==(Circle left, Circle right)
    {
        return left.Equals(right);
    }

    /// <summary>
    /// Combines the three hashes as (h(centerX) * -1521134295 + h(centerY)) * -1521134295 +
    /// h(radius), in wrapping int arithmetic.
    /// </summary>
    public override int GetHashCode()
    {
        return (EqualityComparer<double>.Default.GetHashCode(centerX) * -1521134295 +
                EqualityComparer<double>.Default.GetHashCode(centerY)) * -1521134295 +
               EqualityComparer<double>.Default.GetHashCode(radius);
    }

    public override bool Equals(object obj)
    {
        return obj is Circle other && Equals(other);
    }

    /// <summary>
    /// Uses double.Equals through the default comparer, so NaN in the same field compares equal.
    /// There is no tolerance, so radii of 1.0 and 1.0000001 make the circles differ.
    /// </summary>
    public bool Equals(Circle other)
    {
        return EqualityComparer<double>.Default.Equals(centerX, other.centerX) &&
               EqualityComparer<double>.Default.Equals(centerY, other.centerY) &&
               EqualityComparer<double>.Default.Equals(radius, other.radius);
    }

    /// <summary>
    /// Allows var (cx, cy, r) = circle; the values come out in the constructor's parameter order.
    /// </summary>
    public void Deconstruct(out double centerX, out double centerY, out double radius)
    {
        centerX = CenterX;
        centerY = CenterY;
        radius = Radius;
    }
}
