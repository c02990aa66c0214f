// Stand-in for RAGE Plugin Hook's math types (Vector3, Rotator, MathHelper) and Model.
using System;

namespace Rage
{
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static readonly Vector3 Zero = new Vector3(0f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.X * s, a.Y * s, a.Z * s);
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object obj) => obj is Vector3 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2);

        public float Length() => (float)Math.Sqrt(X * X + Y * Y + Z * Z);

        public void Normalize()
        {
            float length = Length();
            if (length > 0f) { X /= length; Y /= length; Z /= length; }
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).Length();
        public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>Heading in degrees, 0 = north (+Y), counter-clockwise, as in the game.</summary>
        public float ToHeading()
        {
            float heading = (float)(Math.Atan2(-X, Y) * 180.0 / Math.PI);
            return heading < 0f ? heading + 360f : heading;
        }

        /// <summary>A random point on the ground plane within the given distance.</summary>
        public Vector3 Around(float distance) => Around2D(distance);

        public Vector3 Around2D(float distance)
        {
            double angle = Sim.Random.NextDouble() * Math.PI * 2;
            double radius = distance * Math.Sqrt(Sim.Random.NextDouble());
            return new Vector3(X + (float)(Math.Cos(angle) * radius), Y + (float)(Math.Sin(angle) * radius), Z);
        }

        public override string ToString() => $"X:{X:0.##} Y:{Y:0.##} Z:{Z:0.##}";

        internal static Vector3 FromHeading(float heading)
        {
            double rad = heading * Math.PI / 180.0;
            return new Vector3((float)-Math.Sin(rad), (float)Math.Cos(rad), 0f);
        }
    }

    public static class Vector3Extensions
    {
        public static float DistanceTo(this Vector3 a, Vector3 b) => Vector3.Distance(a, b);
        public static float DistanceTo2D(this Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.X, a.Y, 0f), new Vector3(b.X, b.Y, 0f));
    }

    public struct Rotator
    {
        public float Pitch, Roll, Yaw;

        public Rotator(float pitch, float roll, float yaw) { Pitch = pitch; Roll = roll; Yaw = yaw; }

        public override string ToString() => $"Pitch:{Pitch:0.##} Roll:{Roll:0.##} Yaw:{Yaw:0.##}";
    }

    public static class MathHelper
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    /// <summary>A model by its spawn name; every named model is valid and loaded at once.</summary>
    public struct Model
    {
        public Model(string name) { Name = name ?? ""; }

        public string Name { get; }

        /// <summary>
        /// Any non-empty name counts as valid, present and loaded here; in the game, a name that
        /// matches no model gives an invalid model that never loads.
        /// </summary>
        public bool IsValid => !string.IsNullOrEmpty(Name);
        public bool IsInCdImage => IsValid;
        public bool IsLoaded => IsValid;

        /// <summary>The game's joaat hash of the lower-case name, so each name has its own hash.</summary>
        public uint Hash
        {
            get
            {
                uint hash = 0;
                foreach (char c in (Name ?? "").ToLowerInvariant())
                {
                    hash += c; hash += hash << 10; hash ^= hash >> 6;
                }
                hash += hash << 3; hash ^= hash >> 11; hash += hash << 15;
                return hash;
            }
        }

        /// <summary>
        /// Both do nothing in this stub, so LoadAndWait returns at once, whereas RAGE requests the
        /// model from the game and waits until it is loaded.
        /// </summary>
        public void LoadAndWait() { }
        public void Dismiss() { }

        public static implicit operator Model(string name) => new Model(name);

        public override string ToString() => Name;
    }
}
