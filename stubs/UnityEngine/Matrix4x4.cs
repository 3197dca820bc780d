// A stand-in for the game engine: Matrix4x4, the 4x4 transform matrix.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// A 4x4 matrix acting on column vectors; mRC is the entry at row R, column C.
    /// </summary>
    [Serializable]
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        /// <summary>
        /// Imitates the engine's 4x4 matrix acting on column vectors, with identity, TRS, point and
        /// direction transforms, product, inverse, equality and text form. The product, equality,
        /// hash and inverse all work on the row-major arrays that ToArray and FromArray convert to
        /// and from. Unlike the engine's Matrix4x4, this stub declares no == or != operator, no
        /// indexer and no GetColumn or SetColumn, so code that uses them will not compile against
        /// it.
        /// </summary>
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        /// <summary>The matrix that changes nothing.</summary>
        public static Matrix4x4 identity
        {
            get
            {
                Matrix4x4 m = new Matrix4x4();
                m.m00 = 1f;
                m.m11 = 1f;
                m.m22 = 1f;
                m.m33 = 1f;
                return m;
            }
        }

        /// <summary>Scales by s, then rotates by q, then moves by pos.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 c0 = q * new Vector3(s.x, 0f, 0f);
            Vector3 c1 = q * new Vector3(0f, s.y, 0f);
            Vector3 c2 = q * new Vector3(0f, 0f, s.z);
            Matrix4x4 m = new Matrix4x4();
            m.m00 = c0.x; m.m10 = c0.y; m.m20 = c0.z;
            m.m01 = c1.x; m.m11 = c1.y; m.m21 = c1.z;
            m.m02 = c2.x; m.m12 = c2.y; m.m22 = c2.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            m.m33 = 1f;
            return m;
        }

        /// <summary>The inverse matrix, or the zero matrix when it cannot be inverted.</summary>
        public Matrix4x4 inverse
        {
            get { return Invert(this); }
        }

        /// <summary>Transforms a point, dividing by the resulting w (for projections).</summary>
        public Vector3 MultiplyPoint(Vector3 point)
        {
            float x = m00 * point.x + m01 * point.y + m02 * point.z + m03;
            float y = m10 * point.x + m11 * point.y + m12 * point.z + m13;
            float z = m20 * point.x + m21 * point.y + m22 * point.z + m23;
            float w = m30 * point.x + m31 * point.y + m32 * point.z + m33;
            w = 1f / w;
            return new Vector3(x * w, y * w, z * w);
        }

        /// <summary>Transforms a point by the upper 3x4 part (no projection).</summary>
        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }

        /// <summary>Transforms a direction (no translation).</summary>
        public Vector3 MultiplyVector(Vector3 vector)
        {
            return new Vector3(
                m00 * vector.x + m01 * vector.y + m02 * vector.z,
                m10 * vector.x + m11 * vector.y + m12 * vector.z,
                m20 * vector.x + m21 * vector.y + m22 * vector.z);
        }

        /// <summary>The product: applies rhs first, then lhs.</summary>
        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            float[] a = lhs.ToArray();
            float[] b = rhs.ToArray();
            float[] r = new float[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a[row * 4 + k] * b[k * 4 + col];
                    }
                    r[row * 4 + col] = sum;
                }
            }
            return FromArray(r);
        }

        /// <summary>Exact equality of all entries.</summary>
        public bool Equals(Matrix4x4 other)
        {
            float[] a = ToArray();
            float[] b = other.ToArray();
            for (int i = 0; i < 16; i++)
            {
                if (!a[i].Equals(b[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object other)
        {
            return other is Matrix4x4 m && Equals(m);
        }

        public override int GetHashCode()
        {
            int h = 0;
            foreach (float f in ToArray())
            {
                h = h * 31 + f.GetHashCode();
            }
            return h;
        }

        /// <summary>Four lines, one per row, entries tab-separated with five decimals.</summary>
        public override string ToString()
        {
            float[] a = ToArray();
            CultureInfo c = CultureInfo.InvariantCulture;
            string s = "";
            for (int row = 0; row < 4; row++)
            {
                s += a[row * 4].ToString("F5", c) + "\t" + a[row * 4 + 1].ToString("F5", c) + "\t"
                    + a[row * 4 + 2].ToString("F5", c) + "\t" + a[row * 4 + 3].ToString("F5", c) + "\n";
            }
            return s;
        }

        // Row-major copy: index row * 4 + column.
        private float[] ToArray()
        {
            return new float[]
            {
                m00, m01, m02, m03,
                m10, m11, m12, m13,
                m20, m21, m22, m23,
                m30, m31, m32, m33,
            };
        }

        private static Matrix4x4 FromArray(float[] a)
        {
            Matrix4x4 m = new Matrix4x4();
            m.m00 = a[0]; m.m01 = a[1]; m.m02 = a[2]; m.m03 = a[3];
            m.m10 = a[4]; m.m11 = a[5]; m.m12 = a[6]; m.m13 = a[7];
            m.m20 = a[8]; m.m21 = a[9]; m.m22 = a[10]; m.m23 = a[11];
            m.m30 = a[12]; m.m31 = a[13]; m.m32 = a[14]; m.m33 = a[15];
            return m;
        }

        private static Matrix4x4 Invert(Matrix4x4 m)
        {
            // Gauss-Jordan elimination with partial pivoting, in double precision.
            float[] src = m.ToArray();
            double[,] a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    a[r, c] = src[r * 4 + c];
                }
                a[r, r + 4] = 1.0;
            }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                {
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                    {
                        pivot = r;
                    }
                }
                if (Math.Abs(a[pivot, col]) < 1e-12)
                {
                    return new Matrix4x4();
                }
                if (pivot != col)
                {
                    for (int c = 0; c < 8; c++)
                    {
                        double t = a[col, c];
                        a[col, c] = a[pivot, c];
                        a[pivot, c] = t;
                    }
                }
                double inv = 1.0 / a[col, col];
                for (int c = 0; c < 8; c++)
                {
                    a[col, c] *= inv;
                }
                for (int r = 0; r < 4; r++)
                {
                    if (r != col && a[r, col] != 0.0)
                    {
                        double f = a[r, col];
                        for (int c = 0; c < 8; c++)
                        {
                            a[r, c] -= f * a[col, c];
                        }
                    }
                }
            }
            float[] result = new float[16];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    result[r * 4 + c] = (float)a[r, c + 4];
                }
            }
            return FromArray(result);
        }
    }
}
