/*
 * A grid cell held as two integers with value equality, so equal cells match as dictionary or set
 * keys.
 */
using System;

/// <summary>
/// A cell of a ship's grid. A value: copies are independent and equal cells are equal keys.
/// </summary>
[Serializable]
public struct IntVector2 : IEquatable<IntVector2>
{
    public static readonly IntVector2 twoes = new IntVector2(2, 2);
    public static readonly IntVector2 threes = new IntVector2(3, 3);

    public int x;
    public int y;

    public IntVector2(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(IntVector2 other)
    {
        return x == other.x && y == other.y;
    }

    public override bool Equals(object obj)
    {
        // False for null or any other type.
        return obj is IntVector2 other && Equals(other);
    }

    public override int GetHashCode()
    {
        // x is scaled before the xor so swapped cells differ: (1, 2) gives 397 ^ 2 = 399, while
        // (2, 1) gives 794 ^ 1 = 795.
        return x * 397 ^ y;
    }

    public static bool operator ==(IntVector2 a, IntVector2 b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(IntVector2 a, IntVector2 b)
    {
        return !a.Equals(b);
    }

    public override string ToString()
    {
        return "(" + x + ", " + y + ")";
    }
}
