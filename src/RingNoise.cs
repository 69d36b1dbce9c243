/*
 * Start queues one pool work item, which runs three threads that fill a shared buffer. On success
 * the buffer is published, and the Tex getter on the main thread turns it into a Texture3D and
 * drops the bytes. Tex returns null until then, and permanently after a failure, because failed
 * stops Start from retrying.
 */
using System.Threading;
using UnityEngine;

namespace Dordator.Rings {
	// 64³ noise for the volumetric dust, built slice by slice by the native
	// plugin on worker threads and uploaded on first use.
	internal static class RingNoise {
		const int N = 64;
		const int Seed = 7;
		const int Workers = 3;

		static Texture3D tex;
		static byte[] bytes;
		static volatile bool building;
		static volatile bool failed;

		public static Texture3D Tex {
			get {
				if (tex != null) {
					return tex;
				}
				if (bytes == null) {
					return null; // building on the pool
				}
				tex = new Texture3D(N, N, N, TextureFormat.RGBA32, false);
				tex.name = "DordatorRingNoise";
				tex.wrapMode = TextureWrapMode.Repeat;
				tex.filterMode = FilterMode.Bilinear;
				tex.SetPixelData(bytes, 0);
				tex.Apply(false, true);
				Object.DontDestroyOnLoad(tex);
				bytes = null;
				return tex;
			}
		}

		public static void Start() {
			if (tex != null || building || failed) {
				return;
			}
			building = true;
			ThreadPool.QueueUserWorkItem(_ => {
				try {
					var o = new byte[N * N * N * 4];
					// next starts at -1, so the first Increment hands out slice 0. Each of the 64
					// slices goes to exactly one thread, and bad stops the others after their
					// current slice.
					int next = -1;
					bool bad = false;
					ThreadStart each = () => {
						int k;
						while (!bad && (k = Interlocked.Increment(ref next)) < N) {
							if (!Rn.NoiseSlice(o, N, k, Seed)) {
								bad = true;
							}
						}
					};
					var ts = new Thread[Workers];
					for (int i = 0; i < Workers; ++i) {
						ts[i] = new Thread(each) { IsBackground = true };
						ts[i].Start();
					}
					foreach (var t in ts) {
						t.Join();
					}
					if (bad) {
						failed = true;
						RLog.Error("dust noise slice failed, dust off");
					} else {
						bytes = o;
					}
				} catch (System.Exception e) {
					failed = true;
					RLog.Exception("dust noise", e);
				}
				building = false;
			});
		}
	}
}
