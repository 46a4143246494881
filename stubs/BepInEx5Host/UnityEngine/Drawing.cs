// Stand-in for the value types Unity's GUI draws with (UnityEngine.Color, Rect, Texture,
// Texture2D, Matrix4x4, Quaternion, Mathf): plain values with the members the plug-in calls.
// Not Unity.
namespace UnityEngine
{
    public struct Color(float r, float g, float b, float a)
    {
        public float r = r, g = g, b = b, a = a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new(1f, 1f, 1f);
    }

    public struct Rect(float x, float y, float width, float height)
    {
        public float x = x, y = y, width = width, height = height;
    }

    public class Texture { }

    public sealed class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new();
    }

    public struct Quaternion(float x, float y, float z, float w)
    {
        public float x = x, y = y, z = z, w = w;

        public static Quaternion identity => new(0f, 0f, 0f, 1f);
    }

    /// <summary>A translation, rotation and scale; GUI.matrix takes one.</summary>
    public struct Matrix4x4
    {
        public Vector3 translation;
        public Quaternion rotation;
        public Vector3 scale;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) =>
            new() { translation = pos, rotation = q, scale = s };
    }

    public static class Mathf
    {
        public static float Min(params float[] values) => values.Min();
    }
}
