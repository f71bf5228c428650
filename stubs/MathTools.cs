// Stand-in of the game's math types: only the members the mod calls; Vec3d travels as protobuf.
using System;
using ProtoBuf;

namespace Vintagestory.API.MathTools
{
    [ProtoContract]
    public class Vec3d
    {
        [ProtoMember(1)]
        public double X;
        [ProtoMember(2)]
        public double Y;
        [ProtoMember(3)]
        public double Z;

        public Vec3d() { }

        public Vec3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vec3d Mul(double factor)
        {
            X *= factor;
            Y *= factor;
            Z *= factor;
            return this;
        }

        public double DistanceTo(Vec3d other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));

        public static Vec3d operator +(Vec3d a, Vec3d b) => new Vec3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vec3d operator -(Vec3d a, Vec3d b) => new Vec3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public class Vec3f(float x, float y, float z)
    {
        public float X = x, Y = y, Z = z;

        public Vec3f Normalize()
        {
            var length = MathF.Sqrt(X * X + Y * Y + Z * Z);
            X /= length;
            Y /= length;
            Z /= length;
            return this;
        }
    }

    public class Vec4f(float x, float y, float z, float w)
    {
        public float X = x, Y = y, Z = z, W = w;
    }

    public class BlockPos(int x, int y, int z)
    {
        public int X = x, Y = y, Z = z;

        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
    }

    public class Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2)
    {
        public float X1 = x1, Y1 = y1, Z1 = z1, X2 = x2, Y2 = y2, Z2 = z2;

        public float YSize => Y2 - Y1;
    }

    public class Matrixf
    {
        public float[] Values = new float[16];

        public Matrixf Identity()
        {
            Array.Clear(Values);
            Values[0] = Values[5] = Values[10] = Values[15] = 1;
            return this;
        }

        public Matrixf Translate(double x, double y, double z)
        {
            for (var row = 0; row < 4; row++)
            {
                Values[12 + row] += (float)(Values[row] * x + Values[4 + row] * y + Values[8 + row] * z);
            }
            return this;
        }

        public Matrixf Scale(float x, float y, float z)
        {
            for (var row = 0; row < 4; row++)
            {
                Values[row] *= x;
                Values[4 + row] *= y;
                Values[8 + row] *= z;
            }
            return this;
        }
    }

    public static class ColorUtil
    {
        public const int WhiteArgb = -1;

        public static double[] ToRGBADoubles(int argb) => new double[] { (argb >> 16 & 255) / 255.0, (argb >> 8 & 255) / 255.0, (argb & 255) / 255.0, (argb >> 24 & 255) / 255.0 };
    }
}
