// Stand-in for Unity's UnityEngine.Vector2, Vector2Int and Vector3: plain value types with
// the members the plug-ins call. Compiled into both stand-in hosts. Not Unity.
namespace UnityEngine;

public struct Vector2Int
{
    public int x;
    public int y;

    public Vector2Int(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct Vector3
{
    public float x;
    public float y;
    public float z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => new(0, 0, 0);

    public readonly float sqrMagnitude => x * x + y * y + z * z;

    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

    public override readonly string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Vector2(float x, float y)
{
    public float x = x;
    public float y = y;

    public static Vector2 zero => new(0, 0);
}
