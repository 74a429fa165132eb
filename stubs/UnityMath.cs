// Stand-in for the host game's engine (not the real one): vectors, rotations, colours, rays and Mathf.
using System;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float _x, float _y, float _z) { x = _x; y = _y; z = _z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float this[int _i] => _i == 0 ? x : _i == 1 ? y : _i == 2 ? z : throw new IndexOutOfRangeException("Invalid Vector3 index!");

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        public static float Dot(Vector3 _a, Vector3 _b) { return _a.x * _b.x + _a.y * _b.y + _a.z * _b.z; }
        public static Vector3 Cross(Vector3 _a, Vector3 _b)
        {
            return new Vector3(_a.y * _b.z - _a.z * _b.y, _a.z * _b.x - _a.x * _b.z, _a.x * _b.y - _a.y * _b.x);
        }
        public static Vector3 Scale(Vector3 _a, Vector3 _b) { return new Vector3(_a.x * _b.x, _a.y * _b.y, _a.z * _b.z); }

        public static Vector3 operator +(Vector3 _a, Vector3 _b) { return new Vector3(_a.x + _b.x, _a.y + _b.y, _a.z + _b.z); }
        public static Vector3 operator -(Vector3 _a, Vector3 _b) { return new Vector3(_a.x - _b.x, _a.y - _b.y, _a.z - _b.z); }
        public static Vector3 operator -(Vector3 _a) { return new Vector3(-_a.x, -_a.y, -_a.z); }
        public static Vector3 operator *(Vector3 _a, float _d) { return new Vector3(_a.x * _d, _a.y * _d, _a.z * _d); }
        public static Vector3 operator /(Vector3 _a, float _d) { return new Vector3(_a.x / _d, _a.y / _d, _a.z / _d); }
        /// <summary>
        /// Only exact equality of the components is given. Unity's Vector3 also has == and !=
        /// operators, which count two vectors closer than about 1e-5 as equal.
        /// </summary>
        public override bool Equals(object _o) { return _o is Vector3 v && x == v.x && y == v.y && z == v.z; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
        public override string ToString() { return "(" + x.ToString("F2") + ", " + y.ToString("F2") + ", " + z.ToString("F2") + ")"; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float _x, float _y) { x = _x; y = _y; }

        public float magnitude => MathF.Sqrt(x * x + y * y);
        public override string ToString() { return "(" + x.ToString("F2") + ", " + y.ToString("F2") + ")"; }
    }

    public struct Vector2Int
    {
        public int x, y;

        public Vector2Int(int _x, int _y) { x = _x; y = _y; }

        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float _x, float _y, float _z, float _w) { x = _x; y = _y; z = _z; w = _w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        static Quaternion Axis(Vector3 _axis, float _deg)
        {
            float h = _deg * Mathf.Deg2Rad * 0.5f, s = MathF.Sin(h);
            return new Quaternion(_axis.x * s, _axis.y * s, _axis.z * s, MathF.Cos(h));
        }

        // Unity's order: about z, then x, then y.
        public static Quaternion Euler(float _x, float _y, float _z)
        {
            return Axis(Vector3.up, _y) * Axis(Vector3.right, _x) * Axis(Vector3.forward, _z);
        }

        public static Quaternion Inverse(Quaternion _q)
        {
            float n = _q.x * _q.x + _q.y * _q.y + _q.z * _q.z + _q.w * _q.w;
            return n > 0f ? new Quaternion(-_q.x / n, -_q.y / n, -_q.z / n, _q.w / n) : identity;
        }

        public Vector3 eulerAngles
        {
            get
            {
                Vector3 r = this * Vector3.right, u = this * Vector3.up, f = this * Vector3.forward;
                // Matrix columns are r, u, f: m12 = f.y, m02 = f.x, m22 = f.z, m10 = r.y, m11 = u.y.
                float sx = Mathf.Clamp(-f.y, -1f, 1f);
                float ex = MathF.Asin(sx), ey, ez;
                if (MathF.Abs(sx) < 0.99999f)
                {
                    ey = MathF.Atan2(f.x, f.z);
                    ez = MathF.Atan2(r.y, u.y);
                }
                else
                {
                    ey = MathF.Atan2(-r.z, r.x);
                    ez = 0f;
                }
                return new Vector3(Deg(ex), Deg(ey), Deg(ez));
            }
        }

        static float Deg(float _rad)
        {
            float d = _rad * Mathf.Rad2Deg % 360f;
            return d < 0f ? d + 360f : d;
        }

        public static Quaternion operator *(Quaternion _a, Quaternion _b)
        {
            return new Quaternion(
                _a.w * _b.x + _a.x * _b.w + _a.y * _b.z - _a.z * _b.y,
                _a.w * _b.y - _a.x * _b.z + _a.y * _b.w + _a.z * _b.x,
                _a.w * _b.z + _a.x * _b.y - _a.y * _b.x + _a.z * _b.w,
                _a.w * _b.w - _a.x * _b.x - _a.y * _b.y - _a.z * _b.z);
        }

        public static Vector3 operator *(Quaternion _q, Vector3 _v)
        {
            Vector3 u = new Vector3(_q.x, _q.y, _q.z);
            Vector3 t = Vector3.Cross(u, _v) * 2f;
            return _v + t * _q.w + Vector3.Cross(u, t);
        }

        public override string ToString() { return "(" + x.ToString("F5") + ", " + y.ToString("F5") + ", " + z.ToString("F5") + ", " + w.ToString("F5") + ")"; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float _r, float _g, float _b, float _a) { r = _r; g = _g; b = _b; a = _a; }
        public Color(float _r, float _g, float _b) : this(_r, _g, _b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);

        public override string ToString() { return "RGBA(" + r.ToString("F3") + ", " + g.ToString("F3") + ", " + b.ToString("F3") + ", " + a.ToString("F3") + ")"; }
    }

    public struct Ray
    {
        Vector3 o, d;

        public Ray(Vector3 _origin, Vector3 _direction) { o = _origin; d = _direction.normalized; }

        public Vector3 origin => o;
        public Vector3 direction => d;
        public override string ToString() { return "Origin: " + o + ", Dir: " + d; }
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Abs(float _f) { return Math.Abs(_f); }
        public static float Min(float _a, float _b) { return _a < _b ? _a : _b; }
        public static int Min(int _a, int _b) { return _a < _b ? _a : _b; }
        public static float Max(float _a, float _b) { return _a > _b ? _a : _b; }
        public static int Max(int _a, int _b) { return _a > _b ? _a : _b; }
        public static float Clamp(float _v, float _min, float _max) { return _v < _min ? _min : _v > _max ? _max : _v; }
        public static int Clamp(int _v, int _min, int _max) { return _v < _min ? _min : _v > _max ? _max : _v; }
        public static float Clamp01(float _v) { return Clamp(_v, 0f, 1f); }
        public static float Lerp(float _a, float _b, float _t) { return _a + (_b - _a) * Clamp01(_t); }
        public static int FloorToInt(float _f) { return (int)Math.Floor(_f); }
        public static int CeilToInt(float _f) { return (int)Math.Ceiling(_f); }
        // Math.Round: halves go to the even neighbour, as the engine does.
        public static int RoundToInt(float _f) { return (int)Math.Round(_f); }

        public static float DeltaAngle(float _current, float _target)
        {
            float d = (_target - _current) % 360f;
            if (d < 0f) d += 360f;
            return d > 180f ? d - 360f : d;
        }
    }
}
