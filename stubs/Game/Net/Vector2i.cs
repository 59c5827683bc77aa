// Stand-in for the game's Vector2i (integer 2D point: zone coordinates).
using System;

public struct Vector2i : IEquatable<Vector2i>
{
    public static readonly Vector2i zero = new Vector2i(0, 0);

    public int x;
    public int y;

    public Vector2i(int _x, int _y)
    {
        x = _x;
        y = _y;
    }

    public int Magnitude() => Math.Abs(x) + Math.Abs(y);

    public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
    public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.x - b.x, a.y - b.y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);

    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object other) => other is Vector2i v && this == v;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397);
    public override string ToString() => "(" + x + ", " + y + ")";
}
