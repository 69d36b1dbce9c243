using System.Reflection;
using UnityEngine;

namespace Dordator.Rings {
	// The ring shaders live in our own asset bundle, found among the loaded
	// bundles or loaded once from GameData/Dordator/Shaders. Other shaders are
	// looked up by name.
	internal static class RingShaders {
		static AssetBundle bundle;
		static bool tried;

		public static Shader Ring(string name) {
			// The bundle search runs once; if it finds nothing, every later call returns null
			// without searching again.
			if (!tried) {
				tried = true;
				try {
					foreach (var b in AssetBundle.GetAllLoadedAssetBundles()) {
						// The last loaded bundle whose name contains "dordator-rings" wins; files
						// are looked for only when none is loaded.
						if (b != null && b.name != null && b.name.IndexOf("dordator-rings", System.StringComparison.OrdinalIgnoreCase) >= 0) {
							bundle = b;
						}
					}
					// Any player other than macOS or Linux gets the windows bundle.
					string platform = Application.platform == RuntimePlatform.OSXPlayer ? "macosx"
						: Application.platform == RuntimePlatform.LinuxPlayer ? "linux" : "windows";
					string file = "dordator-rings-" + platform + ".unity3d";
					// If the assembly location cannot be read, "../Shaders" resolves against the
					// working directory.
					string here = "";
					try {
						here = System.IO.Path.GetDirectoryName(typeof(RingShaders).Assembly.Location);
					} catch (System.Exception) {
					}
					var dirs = new[] {
						System.IO.Path.Combine(here, "../Shaders"),
						System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/Dordator/Shaders"),
						System.IO.Path.Combine(KSPUtil.ApplicationRootPath, "GameData/DordatorRings/Shaders"),
					};
					// Directories are tried in order; a file Unity rejects does not stop the
					// search, the first accepted one does.
					for (int i = 0; i < dirs.Length && bundle == null; ++i) {
						string path = System.IO.Path.GetFullPath(System.IO.Path.Combine(dirs[i], file));
						if (System.IO.File.Exists(path)) {
							bundle = AssetBundle.LoadFromFile(path);
							RLog.Info("loaded " + path + (bundle != null ? "" : " - REJECTED by Unity"));
						}
					}
					if (bundle == null) {
						RLog.Warn("no dordator-rings shader bundle found");
					}
				} catch (System.Exception e) {
					RLog.Exception("ring shader bundle", e);
				}
			}
			if (bundle == null) {
				return null;
			}
			// Shader names must match exactly, and the bundle's shaders are loaded on every call.
			foreach (Shader s in bundle.LoadAllAssets<Shader>()) {
				if (s != null && s.name == name) {
					return s;
				}
			}
			return null;
		}

		// A compute shader out of the same bundle, matched case-insensitively.
		public static ComputeShader Compute(string name) {
			// Called only to trigger the one-time bundle search.
			Ring("");
			if (bundle == null) {
				return null;
			}
			try {
				foreach (ComputeShader c in bundle.LoadAllAssets<ComputeShader>()) {
					if (c != null && string.Equals(c.name, name, System.StringComparison.OrdinalIgnoreCase)) {
						return c;
					}
				}
			} catch (System.Exception e) {
				RLog.Exception("ring compute shader", e);
			}
			return null;
		}

		// Any asset out of the same bundle (preview textures ship there too).
		public static Texture2D Asset(string path) {
			// Returns null before the bundle has been found; this does not start the search
			// itself.
			try {
				return bundle != null ? bundle.LoadAsset<Texture2D>(path) : null;
			} catch (System.Exception) {
				return null;
			}
		}

		// Lumen's shader lookup, reached through reflection so Rings keeps
		// running when Lumen is absent.
		static MethodInfo lumenGet;
		static bool lumenSearched;

		// True when a loaded dordator-shaders bundle carries the rock material.
		public static bool MainKeepsInstancing() {
			try {
				foreach (var b in AssetBundle.GetAllLoadedAssetBundles()) {
					if (b == null || b.name == null) {
						continue;
					}
					if (b.name.IndexOf("dordator-shaders", System.StringComparison.OrdinalIgnoreCase) >= 0 &&
						b.Contains("assets/shaders/meisolringrock.mat")) {
						return true;
					}
				}
			} catch (System.Exception) {
			}
			return false;
		}

		public static Shader Main(string name) {
			try {
				// The Lumen search runs once; if Dordator.Lumen or its type is missing, lumenGet
				// stays null and Shader.Find serves every lookup.
				if (!lumenSearched) {
					lumenSearched = true;
					foreach (var asm in AssemblyLoader.loadedAssemblies) {
						if (asm.assembly == null || asm.assembly.GetName().Name != "Dordator.Lumen") {
							continue;
						}
						var t = asm.assembly.GetType("Dordator.Lumen.DordatorShaderBundle");
						if (t == null) {
							break;
						}
						lumenGet = t.GetMethod("Get", BindingFlags.Static | BindingFlags.Public,
							null, new[] { typeof(string) }, null);
						break;
					}
				}
				Shader s = lumenGet != null ? lumenGet.Invoke(null, new object[] { name }) as Shader : null;
				// A null result from Lumen also falls back to Shader.Find.
				return s != null ? s : Shader.Find(name);
			} catch (System.Exception e) {
				RLog.Exception("shader lookup " + name, e);
				return Shader.Find(name);
			}
		}
	}
}
