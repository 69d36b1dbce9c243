// Stand-in for the game's double-precision vector and quaternion (see README).
using System;
using System.Runtime.InteropServices;
using UnityEngine;

/// <summary>
/// Vector3d holds three doubles and converts implicitly to and from UnityEngine.Vector3, rounding
/// each part to float on the way out. QuaternionD builds and multiplies rotations in double and
/// converts to Quaternion only at the end.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Vector3d {
	public double x, y, z;

	public Vector3d(double x, double y, double z) {
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public static Vector3d zero { get { return new Vector3d(0, 0, 0); } }
	public static Vector3d up { get { return new Vector3d(0, 1, 0); } }
	public static Vector3d down { get { return new Vector3d(0, -1, 0); } }

	public double sqrMagnitude { get { return x * x + y * y + z * z; } }
	public double magnitude { get { return Math.Sqrt(sqrMagnitude); } }
	public Vector3d normalized { get { double m = magnitude; return m > 1e-300 ? this / m : zero; } }
	public Vector3d xzy { get { return new Vector3d(x, z, y); } }

	public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
	public static Vector3d Cross(Vector3d a, Vector3d b) { return new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x); }

	public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
	public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
	public static Vector3d operator -(Vector3d a) { return new Vector3d(-a.x, -a.y, -a.z); }
	public static Vector3d operator *(Vector3d a, double d) { return new Vector3d(a.x * d, a.y * d, a.z * d); }
	public static Vector3d operator *(double d, Vector3d a) { return a * d; }
	public static Vector3d operator /(Vector3d a, double d) { return new Vector3d(a.x / d, a.y / d, a.z / d); }

	public static implicit operator Vector3d(Vector3 v) { return new Vector3d(v.x, v.y, v.z); }
	public static implicit operator Vector3(Vector3d v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }

	public override string ToString() { return "(" + x.ToString("F1") + ", " + y.ToString("F1") + ", " + z.ToString("F1") + ")"; }
}

public struct QuaternionD {
	public double x, y, z, w;

	public QuaternionD(double x, double y, double z, double w) {
		this.x = x;
		this.y = y;
		this.z = z;
		this.w = w;
	}

	public static QuaternionD AngleAxis(double degrees, Vector3d axis) {
		double half = degrees * Math.PI / 360.0, s = Math.Sin(half);
		Vector3d a = axis.normalized;
		return new QuaternionD(a.x * s, a.y * s, a.z * s, Math.Cos(half));
	}

	public static QuaternionD operator *(QuaternionD a, QuaternionD b) {
		return new QuaternionD(a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
			a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
			a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
			a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
	}

	public static implicit operator Quaternion(QuaternionD q) { return new Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w); }
}
