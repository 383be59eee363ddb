// Stand-in for the console SDK's maths (Sce.PlayStation.Core): vectors and 4x4 matrices, written from
// the game's calls. Matrices hold column vectors; Mcr is column c, row r, and A * B applies B first.
using System;

namespace Sce.PlayStation.Core
{
	/// <summary>
	/// Provides value-type vectors with component-wise arithmetic, and a Matrix4 whose four columns
	/// are the X, Y and Z axes plus a translation; Get maps a column and row to a field, and the
	/// product, equality and Inverse all read through it, while TransformPoint adds the translation
	/// column to the result and TransformVector leaves it out.
	/// </summary>
	public struct Vector2
	{
		public float X, Y;
		public Vector2(float x, float y) { X = x; Y = y; }
		public static readonly Vector2 Zero = new Vector2(0, 0);
		public static readonly Vector2 One = new Vector2(1, 1);
		public float LengthSquared() { return X * X + Y * Y; }
		public float Length() { return (float)Math.Sqrt(LengthSquared()); }
		public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
		public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
		public static Vector2 operator *(Vector2 a, float s) { return new Vector2(a.X * s, a.Y * s); }
		public static Vector2 operator *(float s, Vector2 a) { return a * s; }
		public override string ToString() { return string.Format("({0:0.###},{1:0.###})", X, Y); }
	}

	public struct Vector3 : IEquatable<Vector3>
	{
		public float X, Y, Z;
		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
		public static readonly Vector3 Zero = new Vector3(0, 0, 0);
		public static readonly Vector3 UnitX = new Vector3(1, 0, 0);
		public static readonly Vector3 UnitY = new Vector3(0, 1, 0);
		public static readonly Vector3 UnitZ = new Vector3(0, 0, 1);

		public Vector2 Xy { get { return new Vector2(X, Y); } set { X = value.X; Y = value.Y; } }
		public Vector2 Xz { get { return new Vector2(X, Z); } }

		public static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
		public float Dot(Vector3 b) { return Dot(this, b); }
		public Vector3 Cross(Vector3 b) { return new Vector3(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X); }
		public float LengthSquared() { return Dot(this, this); }
		public float Length() { return (float)Math.Sqrt(LengthSquared()); }
		public Vector3 Normalize()
		{
			float l = Length();
			return l > 0 ? this * (1.0f / l) : this;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
		public static Vector3 operator -(Vector3 a) { return new Vector3(-a.X, -a.Y, -a.Z); }
		public static Vector3 operator *(Vector3 a, float s) { return new Vector3(a.X * s, a.Y * s, a.Z * s); }
		public static Vector3 operator *(float s, Vector3 a) { return a * s; }
		public static bool operator ==(Vector3 a, Vector3 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
		public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
		public bool Equals(Vector3 o) { return this == o; }
		public override bool Equals(object o) { return o is Vector3 v && this == v; }
		public override int GetHashCode() { return HashCode.Combine(X, Y, Z); }
		public override string ToString() { return string.Format("({0:0.###},{1:0.###},{2:0.###})", X, Y, Z); }
	}

	public struct Vector4
	{
		public float X, Y, Z, W;
		public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
		public Vector4(Vector3 xyz, float w) { X = xyz.X; Y = xyz.Y; Z = xyz.Z; W = w; }
		public Vector3 Xyz { get { return new Vector3(X, Y, Z); } }
		public Vector2 Xy { get { return new Vector2(X, Y); } }
		public Vector2 Zy { get { return new Vector2(Z, Y); } }
		public Vector2 Xw { get { return new Vector2(X, W); } }
		public Vector2 Zw { get { return new Vector2(Z, W); } }
		public static Vector4 operator +(Vector4 a, Vector4 b) { return new Vector4(a.X + b.X, a.Y + b.Y, a.Z + b.Z, a.W + b.W); }
		public static Vector4 operator *(Vector4 a, float s) { return new Vector4(a.X * s, a.Y * s, a.Z * s, a.W * s); }
	}

	public struct Matrix4 : IEquatable<Matrix4>
	{
		// Mcr: column c (1 = X axis, 4 = translation), row r.
		public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

		public Matrix4(Vector4 x, Vector4 y, Vector4 z, Vector4 w)
		{
			M11 = x.X; M12 = x.Y; M13 = x.Z; M14 = x.W;
			M21 = y.X; M22 = y.Y; M23 = y.Z; M24 = y.W;
			M31 = z.X; M32 = z.Y; M33 = z.Z; M34 = z.W;
			M41 = w.X; M42 = w.Y; M43 = w.Z; M44 = w.W;
		}

		public static readonly Matrix4 Identity = new Matrix4(new Vector4(1, 0, 0, 0), new Vector4(0, 1, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));

		public Vector4 ColumnX { get { return new Vector4(M11, M12, M13, M14); } set { M11 = value.X; M12 = value.Y; M13 = value.Z; M14 = value.W; } }
		public Vector4 ColumnY { get { return new Vector4(M21, M22, M23, M24); } set { M21 = value.X; M22 = value.Y; M23 = value.Z; M24 = value.W; } }
		public Vector4 ColumnZ { get { return new Vector4(M31, M32, M33, M34); } set { M31 = value.X; M32 = value.Y; M33 = value.Z; M34 = value.W; } }
		public Vector4 ColumnW { get { return new Vector4(M41, M42, M43, M44); } set { M41 = value.X; M42 = value.Y; M43 = value.Z; M44 = value.W; } }

		public Vector3 AxisX { get { return ColumnX.Xyz; } set { M11 = value.X; M12 = value.Y; M13 = value.Z; } }
		public Vector3 AxisY { get { return ColumnY.Xyz; } set { M21 = value.X; M22 = value.Y; M23 = value.Z; } }
		public Vector3 AxisZ { get { return ColumnZ.Xyz; } set { M31 = value.X; M32 = value.Y; M33 = value.Z; } }
		public Vector3 AxisW { get { return ColumnW.Xyz; } set { M41 = value.X; M42 = value.Y; M43 = value.Z; } }

		public static Matrix4 Translation(float x, float y, float z)
		{
			Matrix4 m = Identity;
			m.M41 = x; m.M42 = y; m.M43 = z;
			return m;
		}
		public static Matrix4 Translation(Vector3 v) { return Translation(v.X, v.Y, v.Z); }
		public static Matrix4 Scale(float x, float y, float z)
		{
			Matrix4 m = Identity;
			m.M11 = x; m.M22 = y; m.M33 = z;
			return m;
		}
		public static Matrix4 RotationX(float a)
		{
			float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
			return new Matrix4(new Vector4(1, 0, 0, 0), new Vector4(0, c, s, 0), new Vector4(0, -s, c, 0), new Vector4(0, 0, 0, 1));
		}
		public static Matrix4 RotationY(float a)
		{
			float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
			return new Matrix4(new Vector4(c, 0, -s, 0), new Vector4(0, 1, 0, 0), new Vector4(s, 0, c, 0), new Vector4(0, 0, 0, 1));
		}
		public static Matrix4 RotationZ(float a)
		{
			float c = (float)Math.Cos(a), s = (float)Math.Sin(a);
			return new Matrix4(new Vector4(c, s, 0, 0), new Vector4(-s, c, 0, 0), new Vector4(0, 0, 1, 0), new Vector4(0, 0, 0, 1));
		}

		float Get(int c, int r)
		{
			switch (c * 4 + r)
			{
				case 0: return M11; case 1: return M12; case 2: return M13; case 3: return M14;
				case 4: return M21; case 5: return M22; case 6: return M23; case 7: return M24;
				case 8: return M31; case 9: return M32; case 10: return M33; case 11: return M34;
				case 12: return M41; case 13: return M42; case 14: return M43; default: return M44;
			}
		}

		static Matrix4 FromArray(float[] a)
		{
			return new Matrix4(new Vector4(a[0], a[1], a[2], a[3]), new Vector4(a[4], a[5], a[6], a[7]),
				new Vector4(a[8], a[9], a[10], a[11]), new Vector4(a[12], a[13], a[14], a[15]));
		}

		public static Matrix4 operator *(Matrix4 a, Matrix4 b)
		{
			var r = new float[16];
			for (int c = 0; c < 4; c++)
				for (int row = 0; row < 4; row++)
				{
					float sum = 0;
					for (int k = 0; k < 4; k++)
						sum += a.Get(k, row) * b.Get(c, k);
					r[c * 4 + row] = sum;
				}
			return FromArray(r);
		}

		public Vector3 TransformPoint(Vector3 p) { return AxisX * p.X + AxisY * p.Y + AxisZ * p.Z + AxisW; }
		public Vector3 TransformVector(Vector3 v) { return AxisX * v.X + AxisY * v.Y + AxisZ * v.Z; }

		/// <summary>The general inverse (Gauss-Jordan); the identity where the matrix is singular.</summary>
		public Matrix4 Inverse()
		{
			var m = new double[4, 8];
			for (int r = 0; r < 4; r++)
			{
				for (int c = 0; c < 4; c++) m[r, c] = Get(c, r);
				m[r, 4 + r] = 1;
			}
			for (int col = 0; col < 4; col++)
			{
				int pivot = col;
				for (int r = col + 1; r < 4; r++)
					if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col])) pivot = r;
				if (Math.Abs(m[pivot, col]) < 1e-12) return Identity;
				for (int c = 0; c < 8; c++) { double t = m[col, c]; m[col, c] = m[pivot, c]; m[pivot, c] = t; }
				double d = m[col, col];
				for (int c = 0; c < 8; c++) m[col, c] /= d;
				for (int r = 0; r < 4; r++)
				{
					if (r == col) continue;
					double f = m[r, col];
					if (f == 0) continue;
					for (int c = 0; c < 8; c++) m[r, c] -= f * m[col, c];
				}
			}
			var a = new float[16];
			for (int c = 0; c < 4; c++)
				for (int r = 0; r < 4; r++)
					a[c * 4 + r] = (float)m[r, 4 + c];
			return FromArray(a);
		}

		/// <summary>Makes the X, Y and Z axes unit length and at right angles, keeping X's direction.</summary>
		public void Orthonormalize()
		{
			Vector3 x = AxisX.Normalize();
			Vector3 z = x.Cross(AxisY).Normalize();
			Vector3 y = z.Cross(x);
			AxisX = x; AxisY = y; AxisZ = z;
		}

		public static bool operator ==(Matrix4 a, Matrix4 b)
		{
			for (int i = 0; i < 16; i++)
				if (a.Get(i / 4, i % 4) != b.Get(i / 4, i % 4)) return false;
			return true;
		}
		public static bool operator !=(Matrix4 a, Matrix4 b) { return !(a == b); }
		public bool Equals(Matrix4 o) { return this == o; }
		public override bool Equals(object o) { return o is Matrix4 m && this == m; }
		public override int GetHashCode() { return HashCode.Combine(M11, M22, M33, M41, M42, M43); }
	}
}
