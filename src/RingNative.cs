/*
 * Rn binds the native functions. The first read of Available runs Load, which finds the library
 * file and loads it by full path. It then requires rn_abi to match Abi and rn_selftest to return
 * zero before setting state to 1. Once state leaves 0 it never changes, so a failed load stays off
 * and Error keeps the reason. The public wrappers pass their arguments straight through, and the
 * ones that return codes send them through Check. The structs mirror the native layouts field for
 * field.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Dordator.Rings {
	// The orbit solver and per-frame layer math, in native code.
	//
	// The contract is ABI-versioned: a plugin of another version is not handed
	// the structs below. No fallback: unavailable == off.
	//
	// Workers may call these off the main thread: nothing here touches Unity.
	internal static class Rn {
		public const int Abi = 2;
		const string Lib = "dordator_rings.native";
		const CallingConvention CC = CallingConvention.Cdecl;

		/// <summary>
		/// Holds the reason after a failed Load: the missing file, the two ABI numbers, or the
		/// failing selftest check.
		/// </summary>
		public static string Error = "";

		static int state; // 0 unknown, 1 loaded, -1 unavailable
		static readonly object gate = new object();

		[DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern IntPtr LoadLibraryW(string path);
		[DllImport("libdl.so.2")]
		static extern IntPtr dlopen(string path, int flags);

		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		static extern int rn_abi();
		[DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
		static extern int rn_selftest();

		[DllImport(Lib, CallingConvention = CC)]
		static extern double rn_row_phase(ref RnCtx c, double omega);
		[DllImport(Lib, CallingConvention = CC)]
		static extern int rn_radii(Vector3[] verts, int n, float nx, float ny, float nz, out double rmin, out double rmax);
		[DllImport(Lib, CallingConvention = CC)]
		static extern int rn_rocks(ref RnCtx c, byte[] s0, byte[] s1, [Out] RnRock[] o, int cap, out int dropped);
		[DllImport(Lib, CallingConvention = CC)]
		static extern int rn_gpu_rows(ref RnCtx c, byte[] s0, byte[] s1, ref RnLayer l, float clearR, [Out] Vector4[] rows, int maxRows, out RnLayerOut o);
		[DllImport(Lib, CallingConvention = CC)]
		static extern void rn_comove_reset(ref RnComove s, double[] xW, double ut);
		[DllImport(Lib, CallingConvention = CC)]
		static extern double rn_comove_update(ref RnComove s, ref RnComoveIn i);
		[DllImport(Lib, CallingConvention = CC)]
		static extern int rn_noise_slice(byte[] o, int len, int n, int k, int seed);

		public static bool Available {
			get {
				// The unlocked read is a fast path; Load checks state again under gate, so
				// concurrent first callers load only once.
				if (state == 0) {
					Load();
				}
				return state == 1;
			}
		}

		static void Load() {
			lock (gate) {
				if (state != 0) {
					return;
				}
				try {
					bool win = Path.DirectorySeparatorChar == '\\';
					string asmDir = "";
					// If reading the assembly's location fails, asmDir stays empty and the first
					// candidate becomes the bare file name.
					try {
						asmDir = Path.GetDirectoryName(typeof(Rn).Assembly.Location);
					} catch (Exception) {
					}
					string root = AppDomain.CurrentDomain.BaseDirectory;
					var dirs = new[] {
						asmDir ?? "",
						Path.Combine(root, "GameData/Dordator/Plugins"),
						Path.Combine(root, "GameData/DordatorRings/Plugins"),
					};
					bool found = false;
					foreach (string d in dirs) {
						string p = Path.Combine(d, Lib);
						if (!File.Exists(p)) {
							continue;
						}
						// found only means a file existed. If loading fails in one folder, the
						// next is tried, and if none load, rn_abi below goes through normal
						// DllImport lookup, with any exception landing in the catch.
						found = true;
						// The handle is not kept; the load only has to bring the library into the
						// process before the first imported call.
						IntPtr h = win ? LoadLibraryW(p) : dlopen(p, 2/*RTLD_NOW*/);
						if (h != IntPtr.Zero) {
							break;
						}
					}
					if (!found) {
						Error = Lib + " not found next to Dordator.Rings.dll";
						state = -1;
						return;
					}
					int abi = rn_abi();
					if (abi != Abi) {
						Error = "native ABI " + abi + ", wrapper wants " + Abi;
						state = -1;
						return;
					}
					// Returns 0 on success, or the number of the first failing check, which goes
					// into Error.
					int fail = rn_selftest();
					if (fail != 0) {
						Error = "native selftest failed at check " + fail;
						state = -1;
						return;
					}
					state = 1;
				} catch (Exception e) {
					// Any exception, including a failed bind on rn_abi, leaves state at -1, so
					// later reads of Available return false without retrying.
					Error = e.GetType().Name + ": " + e.Message;
					state = -1;
				}
			}
		}

		// Native failures are logged, throttled, rather than hidden.
		static int failures;

		/// <summary>
		/// Non-negative codes pass through untouched; negative ones are counted, logged and still
		/// returned, so each caller decides what failure means.
		/// </summary>
		public static int Check(int rc, string fn) {
			if (rc >= 0) {
				return rc;
			}
			// Workers may fail at the same time, so the count is taken atomically.
			int n = System.Threading.Interlocked.Increment(ref failures);
			// Logs the first three failures, then only every 600th (failure 600, 1200, ...), so an
			// error repeated every frame does not flood the log.
			if (n <= 3 || n % 600 == 0) {
				RLog.Error("native " + fn + " returned " + rc + (rc == -1 ? " (bad argument)" : rc == -2 ? " (buffer too small)" : "") + ", " + n + " failure(s) so far");
			}
			return rc;
		}

		public static double RowPhase(ref RnCtx c, double omega) {
			return rn_row_phase(ref c, omega);
		}

		public static bool Radii(Vector3[] v, Vector3 n, out double rmin, out double rmax) {
			rmin = rmax = 0d;
			return Check(rn_radii(v, v.Length, n.x, n.y, n.z, out rmin, out rmax), "rn_radii") >= 0;
		}

		public static int Rocks(ref RnCtx c, byte[] s0, byte[] s1, RnRock[] o, out int dropped) {
			dropped = 0;
			// The array length is passed as the capacity, and a failed call reports 0 rocks rather
			// than the negative code.
			int count = Check(rn_rocks(ref c, s0, s1, o, o.Length, out dropped), "rn_rocks");
			return count >= 0 ? count : 0;
		}

		/// <summary>
		/// maxRows is passed as given, not checked against rows.Length, so callers have to size
		/// rows to hold it.
		/// </summary>
		public static bool GpuRows(ref RnCtx c, byte[] s0, byte[] s1, ref RnLayer l, float clearR, Vector4[] rows, int maxRows, out RnLayerOut o) {
			return Check(rn_gpu_rows(ref c, s0, s1, ref l, clearR, rows, maxRows, out o), "rn_gpu_rows") >= 0;
		}

		public static void ComoveReset(ref RnComove s, Vector3d x, double ut) {
			rn_comove_reset(ref s, new[] { x.x, x.y, x.z }, ut);
		}

		public static double ComoveUpdate(ref RnComove s, ref RnComoveIn i) {
			return rn_comove_update(ref s, ref i);
		}

		public static bool NoiseSlice(byte[] o, int n, int k, int seed) {
			// The full buffer length goes across with n and the slice index k; RingNoise has all
			// slices write into one shared buffer.
			return Check(rn_noise_slice(o, o.Length, n, k, seed), "rn_noise_slice") >= 0;
		}
	}

	// The per-frame state the native comove carries (do not reorder).
	[StructLayout(LayoutKind.Sequential)]
	internal struct RnComove {
		/// <summary>
		/// Eleven doubles followed by four ints make 104 bytes; pad keeps the int block a multiple
		/// of eight bytes.
		/// </summary>
		public double xAcc;
		public double drift;
		public double coBias;
		public double lastPsi;
		public double lastTrackUt;
		public double lastFrameRot;
		public double lastAv;
		public double lastRel;
		public double trackX, trackY, trackZ;
		public int init;
		public int psiValid;
		public int frameValid;
		public int pad;
	}

	// Per-frame input to the native comove.
	[StructLayout(LayoutKind.Sequential)]
	internal struct RnComoveIn {
		public double nX, nY, nZ;
		public double xX, xY, xZ;
		public double yX, yY, yZ;
		public double shipX, shipY, shipZ;
		public double ut;
		public double gm;
		public double sense;
		public double frameRot;
		public double seconds;
		public int coMove;
		public int hasShip;
	}

	// Laid out in the plugin's order.
	[StructLayout(LayoutKind.Sequential)]
	internal struct RnCtx {
		public double inner0, inner1, outer0, outer1;
		/// <summary>
		/// The ulong seeds keep all 64 bits across the call. Field types and order must match the
		/// native struct exactly, or every later field is read at the wrong offset.
		/// </summary>
		public ulong seed0, seed1;
		public float gpuId0, gpuId1;
		public int stripLen0, stripLen1;
		public double bodyX, bodyY, bodyZ;
		public double axX, axY, axZ;
		public double ayX, ayY, ayZ;
		public double anX, anY, anZ;
		public double camX, camY, camZ;
		public double rc, phiC, zc, ut, gm, sense, frameRot, fieldOffset;
		public double fx, fy, fz;
		public double rx, ry, rz;
		public double ux, uy, uz;
		public double tanX, tanY;
		public float density, thickness, sizeScale, pxPerRad;
		public int instanced;
		public int shadows;
	}

	/// <summary>
	/// slots and lod come first as ints; padCells, the cells a culled row keeps past each end of
	/// its visible run, ends it at 56 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct RnLayer {
		public int slots;
		public int lod;
		public float sMin, sMax, cell, sigma;
		public float seed, perCell;
		public float bandIn, bandOut, growIn, growOut;
		public int cull;
		public int padCells;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct RnLayerOut {
		/// <summary>
		/// Four ints and four floats fill 32 bytes, so pad and pad2 put range at an
		/// eight-byte-aligned offset in a 40-byte struct.
		/// </summary>
		public int rows, cellsPerRow, count, pad;
		public float bandOut, growOut, sigma, pad2;
		public double range;
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct RnRock {
		/// <summary>
		/// Fourteen floats and two ints give 64 bytes per rock, the element size of the array
		/// rn_rocks fills.
		/// </summary>
		public float px, py, pz;
		public float qx, qy, qz, qw;
		public float sx, sy, sz;
		public float tr, tg, tb, ta;
		public int variant;
		public int shadow;
	}
}
