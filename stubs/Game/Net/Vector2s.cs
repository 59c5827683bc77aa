// Stand-in for the game's Vector2s (short 2D point: compact zone coordinates).
using System;

public struct Vector2s : IEquatable<Vector2s>
{
    public static readonly Vector2s zero = new Vector2s(0, 0);

    public short x;
    public short y;

    public Vector2s(short _x, short _y)
    {
        x = _x;
        y = _y;
    }

    public Vector2s(int _x, int _y)
    {
        x = (short)_x;
        y = (short)_y;
    }

    public Vector2s(Vector2i v) : this(v.x, v.y) { }

    public Vector2i ToV2I() => new Vector2i(x, y);

    public static implicit operator Vector2i(Vector2s v) => new Vector2i(v.x, v.y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);

    public bool Equals(Vector2s other) => this == other;
    public override bool Equals(object other) => other is Vector2s v && this == v;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() * 397);
    public override string ToString() => "(" + x + ", " + y + ")";
}
