// Stand-in for Unity's math types (UnityEngine, which can't be had outside Unity): only the members the
// scripts, the example and the tests call. Matrices and rotations hand on to System.Numerics.
using System;
using System.Globalization;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 right => new Vector3(1, 0, 0);
        public static Vector3 left => new Vector3(-1, 0, 0);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        // As in Unity, vectors closer than 1e-5 are equal.
        public static bool operator ==(Vector3 a, Vector3 b) => Magnitude(a - b) < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();

        public static float Magnitude(Vector3 vector) => MathF.Sqrt(vector.x * vector.x + vector.y * vector.y + vector.z * vector.z);
        public static float Distance(Vector3 a, Vector3 b) => Magnitude(a - b);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);

        internal N.Vector3 numerics => new N.Vector3(x, y, z);
    }

    public struct Quaternion
    {
        internal N.Quaternion numerics;

        // Unity turns around z, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion { numerics = N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad) };
    }

    // Unity multiplies column vectors and System.Numerics row vectors, so products are taken the other way round.
    public struct Matrix4x4
    {
        N.Matrix4x4 numerics;

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { numerics = b.numerics * a.numerics };

        public Matrix4x4 inverse
        {
            get
            {
                N.Matrix4x4.Invert(numerics, out N.Matrix4x4 result);
                return new Matrix4x4 { numerics = result };
            }
        }

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) => new Matrix4x4
        {
            numerics = N.Matrix4x4.CreateScale(scale.numerics) * N.Matrix4x4.CreateFromQuaternion(rotation.numerics) * N.Matrix4x4.CreateTranslation(position.numerics)
        };

        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            N.Vector3 result = N.Vector3.Transform(point.numerics, numerics);
            return new Vector3(result.X, result.Y, result.Z);
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180;

        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0, 1);
        public static bool Approximately(float a, float b) => Abs(b - a) < Math.Max(1e-6f * Math.Max(Abs(a), Abs(b)), float.Epsilon * 8);
    }

    public class AnimationCurve
    {
        float timeStart, valueStart, timeEnd, valueEnd;

        /// <summary>
        /// Only a straight line between two keys, unlike Unity's curves, which take any keys and
        /// tangents.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve { timeStart = timeStart, valueStart = valueStart, timeEnd = timeEnd, valueEnd = valueEnd };

        // Clamped outside its keys, linear between them.
        public float Evaluate(float time) => valueStart + (valueEnd - valueStart) * Mathf.Clamp01((time - timeStart) / (timeEnd - timeStart));
    }
}
