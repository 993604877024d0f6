// Stand-in for the Unity engine's math types: plain math, with rotations kept as Euler angles.
using System;

namespace UnityEngine
{
    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Clamp(float value, float min, float max) { return Math.Clamp(value, min, max); }
        public static int Clamp(int value, int min, int max) { return Math.Clamp(value, min, max); }
        public static float Sin(float f) { return MathF.Sin(f); }
        public static float Exp(float f) { return MathF.Exp(f); }
        public static int FloorToInt(float f) { return (int)MathF.Floor(f); }
        public static int RoundToInt(float f) { return (int)MathF.Round(f); }
        /// <summary>
        /// Uses an absolute tolerance; Unity's scales with the larger magnitude, so large values
        /// compare differently.
        /// </summary>
        public static bool Approximately(float a, float b) { return Math.Abs(a - b) < 1e-6f; }

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }

        /// <summary>The shortest turn from current to target, in -180..180.</summary>
        public static float DeltaAngle(float current, float target)
        {
            // A difference of exactly 180 gives -180 here, while Unity gives 180: (180 % 360 +
            // 540) % 360 - 180 = -180.
            return ((target - current) % 360f + 540f) % 360f - 180f;
        }
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) { return rng.Next(minInclusive, maxExclusive); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return MathF.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { return magnitude > 1e-5f ? this * (1f / magnitude) : zero; } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        /// <summary>Closes in on target, about 86% of the way per smoothTime; velocity is what this step moved per second.</summary>
        public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            // maxSpeed and the incoming currentVelocity are ignored; Unity clamps the speed to
            // maxSpeed and uses the velocity as spring state.
            Vector3 next = current + (target - current) * (1f - MathF.Exp(-2f * deltaTime / Math.Max(1e-4f, smoothTime)));
            currentVelocity = (next - current) * (1f / deltaTime);
            return next;
        }
    }

    /// <summary>Keeps Euler angles in degrees, applied about z, then x, then y. Rotations compose by
    /// adding their angles, which is exact for the turns this host makes (a yaw and a pitch).</summary>
    public struct Quaternion
    {
        Vector3 euler;

        /// <summary>
        /// default is the identity here; in Unity a default Quaternion is all zeros, which is not a
        /// valid rotation.
        /// </summary>
        public static Quaternion identity { get { return default; } }
        public Vector3 eulerAngles { get { return euler; } }

        public static Quaternion Euler(float x, float y, float z)
        {
            return new Quaternion { euler = new Vector3(Wrap(x), Wrap(y), Wrap(z)) };
        }

        static float Wrap(float a) { return (a % 360f + 360f) % 360f; }

        public static Quaternion Inverse(Quaternion q) { return Euler(-q.euler.x, -q.euler.y, -q.euler.z); }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return Euler(a.euler.x + b.euler.x, a.euler.y + b.euler.y, a.euler.z + b.euler.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            v = Turn(v, q.euler.z, 0, 1);
            v = Turn(v, q.euler.x, 1, 2);
            return Turn(v, q.euler.y, 2, 0);
        }

        /// <summary>The exact inverse of q * v.</summary>
        internal Vector3 Unrotate(Vector3 v)
        {
            v = Turn(v, -euler.y, 2, 0);
            v = Turn(v, -euler.x, 1, 2);
            return Turn(v, -euler.z, 0, 1);
        }

        /// <summary>Turns v by deg degrees in the plane of axes a and b (0 = x, 1 = y, 2 = z), from a towards b.</summary>
        static Vector3 Turn(Vector3 v, float deg, int a, int b)
        {
            float r = deg * MathF.PI / 180f, c = MathF.Cos(r), s = MathF.Sin(r);
            float[] p = { v.x, v.y, v.z };
            float pa = p[a], pb = p[b];
            p[a] = pa * c - pb * s;
            p[b] = pa * s + pb * c;
            return new Vector3(p[0], p[1], p[2]);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            // t is not clamped; Unity's Slerp clamps t to 0..1.
            return Euler(a.euler.x + Mathf.DeltaAngle(a.euler.x, b.euler.x) * t,
                a.euler.y + Mathf.DeltaAngle(a.euler.y, b.euler.y) * t,
                a.euler.z + Mathf.DeltaAngle(a.euler.z, b.euler.z) * t);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color operator *(Color c, float d) { return new Color(c.r * d, c.g * d, c.b * d, c.a * d); }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }
}
