// Stand-in for Unity's Matrix4x4, written from the project's callers.
using System;

namespace UnityEngine
{
	/// <summary>A 4x4 matrix; mRC is row R, column C. Points are columns: M * (x, y, z, 1).</summary>
	[Serializable]
	public struct Matrix4x4 : IEquatable<Matrix4x4>
	{
		public float m00, m10, m20, m30;
		public float m01, m11, m21, m31;
		public float m02, m12, m22, m32;
		public float m03, m13, m23, m33;

		public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
		{
			m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
			m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
			m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
			m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
		}

		public static Matrix4x4 zero => new Matrix4x4();

		public static Matrix4x4 identity
		{
			get
			{
				Matrix4x4 m = new Matrix4x4();
				m.m00 = 1f; m.m11 = 1f; m.m22 = 1f; m.m33 = 1f;
				return m;
			}
		}

		public float this[int row, int column]
		{
			get => this[row + column * 4];
			set => this[row + column * 4] = value;
		}

		/// <summary>Column-major: index = row + column * 4.</summary>
		public float this[int index]
		{
			get
			{
				switch (index)
				{
					case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
					case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
					case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
					case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
					default: throw new IndexOutOfRangeException("Invalid matrix index!");
				}
			}
			set
			{
				switch (index)
				{
					case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
					case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
					case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
					case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
					default: throw new IndexOutOfRangeException("Invalid matrix index!");
				}
			}
		}

		public Vector4 GetColumn(int index) =>
			new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

		public Vector4 GetRow(int index) =>
			new Vector4(this[index, 0], this[index, 1], this[index, 2], this[index, 3]);

		/// <summary>Translation * rotation * scale.</summary>
		public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
		{
			float x = q.x, y = q.y, z = q.z, w = q.w;
			Matrix4x4 m = new Matrix4x4();
			m.m00 = (1f - 2f * (y * y + z * z)) * s.x;
			m.m10 = 2f * (x * y + z * w) * s.x;
			m.m20 = 2f * (x * z - y * w) * s.x;
			m.m01 = 2f * (x * y - z * w) * s.y;
			m.m11 = (1f - 2f * (x * x + z * z)) * s.y;
			m.m21 = 2f * (y * z + x * w) * s.y;
			m.m02 = 2f * (x * z + y * w) * s.z;
			m.m12 = 2f * (y * z - x * w) * s.z;
			m.m22 = (1f - 2f * (x * x + y * y)) * s.z;
			m.m03 = pos.x;
			m.m13 = pos.y;
			m.m23 = pos.z;
			m.m33 = 1f;
			return m;
		}

		public static Matrix4x4 Translate(Vector3 v) => TRS(v, Quaternion.identity, Vector3.one);
		public static Matrix4x4 Rotate(Quaternion q) => TRS(Vector3.zero, q, Vector3.one);
		public static Matrix4x4 Scale(Vector3 v) => TRS(Vector3.zero, Quaternion.identity, v);

		public Matrix4x4 inverse => Inverse(this);

		/// <summary>The general inverse (by cofactors); a singular matrix gives zero.</summary>
		public static Matrix4x4 Inverse(Matrix4x4 m)
		{
			double[] a = new double[16];
			for (int i = 0; i < 16; i++) a[i] = m[i];
			// a[r + c*4]
			double A(int r, int c) => a[r + c * 4];
			double[] inv = new double[16];
			double det = 0;
			for (int r = 0; r < 4; r++)
			{
				for (int c = 0; c < 4; c++)
				{
					// Cofactor of (r, c); the inverse's (c, r) entry.
					double[] minor = new double[9];
					int k = 0;
					for (int rr = 0; rr < 4; rr++)
					{
						if (rr == r) continue;
						for (int cc = 0; cc < 4; cc++)
						{
							if (cc == c) continue;
							minor[k++] = A(rr, cc);
						}
					}
					double d3 = minor[0] * (minor[4] * minor[8] - minor[5] * minor[7])
						- minor[1] * (minor[3] * minor[8] - minor[5] * minor[6])
						+ minor[2] * (minor[3] * minor[7] - minor[4] * minor[6]);
					double cof = ((r + c) % 2 == 0 ? 1 : -1) * d3;
					inv[c + r * 4] = cof;
					if (r == 0) det += A(0, c) * cof;
				}
			}
			if (Math.Abs(det) < 1e-30) return zero;
			Matrix4x4 result = new Matrix4x4();
			for (int i = 0; i < 16; i++) result[i] = (float)(inv[i] / det);
			return result;
		}

		public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
		{
			Matrix4x4 m = new Matrix4x4();
			for (int r = 0; r < 4; r++)
				for (int c = 0; c < 4; c++)
					m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
			return m;
		}

		public static Vector4 operator *(Matrix4x4 m, Vector4 v) => new Vector4(
			m.m00 * v.x + m.m01 * v.y + m.m02 * v.z + m.m03 * v.w,
			m.m10 * v.x + m.m11 * v.y + m.m12 * v.z + m.m13 * v.w,
			m.m20 * v.x + m.m21 * v.y + m.m22 * v.z + m.m23 * v.w,
			m.m30 * v.x + m.m31 * v.y + m.m32 * v.z + m.m33 * v.w);

		/// <summary>A point through the full matrix, divided by w.</summary>
		public Vector3 MultiplyPoint(Vector3 p)
		{
			Vector3 r = MultiplyPoint3x4(p);
			float w = m30 * p.x + m31 * p.y + m32 * p.z + m33;
			// A point whose w is exactly 0 comes back undivided here, where Unity divides by w
			// every time and gives infinite or NaN components.
			if (w == 0f || w == 1f) return r;
			return r / w;
		}

		/// <summary>A point through the rotation, scale and translation only.</summary>
		public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
			m00 * p.x + m01 * p.y + m02 * p.z + m03,
			m10 * p.x + m11 * p.y + m12 * p.z + m13,
			m20 * p.x + m21 * p.y + m22 * p.z + m23);

		/// <summary>A direction: no translation.</summary>
		public Vector3 MultiplyVector(Vector3 v) => new Vector3(
			m00 * v.x + m01 * v.y + m02 * v.z,
			m10 * v.x + m11 * v.y + m12 * v.z,
			m20 * v.x + m21 * v.y + m22 * v.z);

		/// <summary>
		/// Equality here is exact, value by value, while Unity's == compares the four columns with
		/// the approximate Vector4 ==, so values that differ by rounding can match there and not
		/// here; Equals is exact in both.
		/// </summary>
		public static bool operator ==(Matrix4x4 a, Matrix4x4 b) => a.Equals(b);
		public static bool operator !=(Matrix4x4 a, Matrix4x4 b) => !a.Equals(b);

		public bool Equals(Matrix4x4 other)
		{
			for (int i = 0; i < 16; i++) if (!this[i].Equals(other[i])) return false;
			return true;
		}

		public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);

		public override int GetHashCode()
		{
			HashCode h = new HashCode();
			for (int i = 0; i < 16; i++) h.Add(this[i]);
			return h.ToHashCode();
		}
	}
}
