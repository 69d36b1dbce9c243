// Stand-in for the Unity engine's graphics (see README): textures keep their pixels, materials and
// buffers keep what is set, draws are recorded for the host, and nothing is rendered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering {
	/// <summary>
	/// Textures, material values and buffers keep their data in managed arrays and a dictionary, so
	/// Blit, ReadPixels and CopyCount move real bytes. Every draw call only appends a DrawCall to
	/// Graphics.drawn. Shaders other than the built-in unlit one come only from bundles that
	/// AssetBundle has loaded.
	/// </summary>
	public enum ShadowCastingMode { Off, On }
	public enum LightProbeUsage { Off, BlendProbes }
}

namespace UnityEngine {
	public enum TextureFormat { RGBA32 = 4 }
	public enum TextureWrapMode { Repeat, Clamp }
	public enum FilterMode { Point, Bilinear, Trilinear }
	public enum RenderTextureFormat { ARGB32 }
	public enum RenderTextureReadWrite { Default, Linear, sRGB }
	public enum ComputeBufferType { Default, Append = 2, IndirectArguments = 256 }

	// Pixels are RGBA32 bytes, rows bottom to top.
	public class Texture : Object {
		internal byte[] pixels = new byte[0];
		public int width { get; protected set; }
		public int height { get; protected set; }
		public TextureWrapMode wrapMode;
		public FilterMode filterMode = FilterMode.Bilinear;

		internal void Size(int w, int h) {
			width = w;
			height = h;
			pixels = new byte[w * h * 4];
		}

		// Bilinear, clamped to the edge, in texture coordinates.
		internal float Sample(float u, float v, int c) {
			float x = Mathf.Clamp(u * width - 0.5f, 0, width - 1), y = Mathf.Clamp(v * height - 0.5f, 0, height - 1);
			int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, width - 1), y1 = Math.Min(y0 + 1, height - 1);
			float fx = x - x0, fy = y - y0;
			Func<int, int, float> p = (i, j) => pixels[(j * width + i) * 4 + c];
			return (p(x0, y0) * (1 - fx) + p(x1, y0) * fx) * (1 - fy) + (p(x0, y1) * (1 - fx) + p(x1, y1) * fx) * fy;
		}
	}

	public sealed class Texture2D : Texture {
		/// <summary>
		/// format, mipChain and linear are ignored, so pixels are always RGBA32, unlike Unity,
		/// which keeps the format asked for.
		/// </summary>
		public Texture2D(int w, int h, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true, bool linear = false) { Size(w, h); }

		// Copies from the active render texture into this one at (dx, dy).
		public void ReadPixels(Rect r, int dx, int dy) {
			RenderTexture src = RenderTexture.active;
			for (int y = 0; y < (int)r.height; ++y) {
				Array.Copy(src.pixels, (((int)r.y + y) * src.width + (int)r.x) * 4, pixels, ((dy + y) * width + dx) * 4, (int)r.width * 4);
			}
		}

		/// <summary>
		/// This does nothing, while Unity's Apply uploads the pixels to the GPU; here the stored
		/// pixels are already what sampling reads.
		/// </summary>
		public void Apply(bool updateMipmaps = true) {
		}

		public byte[] GetRawTextureData() { return (byte[])pixels.Clone(); }

		internal void Load(byte[] rgba, int w, int h) {
			Size(w, h);
			// Image files run top to bottom; the engine's textures bottom to top.
			for (int y = 0; y < h; ++y) {
				Array.Copy(rgba, y * w * 4, pixels, (h - 1 - y) * w * 4, w * 4);
			}
		}
	}

	public static class ImageConversion {
		// Decoding is handed to StbImageSharp.
		public static bool LoadImage(this Texture2D tex, byte[] data) {
			var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
			tex.Load(img.Data, img.Width, img.Height);
			// This always returns true, whereas Unity returns false for data it cannot decode.
			return true;
		}
	}

	public sealed class Texture3D : Texture {
		public Texture3D(int w, int h, int d, TextureFormat format, bool mipChain) { width = w; height = h; }

		public void SetPixelData(byte[] data, int mip) { pixels = (byte[])data.Clone(); }

		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) {
		}
	}

	public sealed class RenderTexture : Texture {
		static readonly List<RenderTexture> pool = new List<RenderTexture>();
		bool created;
		public static RenderTexture active;
		public bool useMipMap, autoGenerateMips;

		public RenderTexture(int w, int h, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) { Size(w, h); }

		public bool Create() { return created = true; }
		public bool IsCreated() { return created; }

		public static RenderTexture GetTemporary(int w, int h, int depth, RenderTextureFormat format, RenderTextureReadWrite rw) {
			// Reuse needs only a width and height match, while Unity's pool also matches depth and
			// format.
			RenderTexture rt = pool.FirstOrDefault(t => t.width == w && t.height == h);
			pool.Remove(rt);
			return rt ?? new RenderTexture(w, h, depth, format, rw);
		}

		public static void ReleaseTemporary(RenderTexture rt) { pool.Add(rt); }
	}

	public sealed class Mesh : Object {
		public Vector3[] vertices = new Vector3[0];
		public int[] triangles = new int[0];
		public Bounds bounds;
		public bool isReadable { get { return true; } }

		public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
		public void SetTriangles(List<int> t, int submesh) { triangles = t.ToArray(); }

		// Nothing here shades, so normals are not kept.
		public void RecalculateNormals() {
		}

		public void RecalculateBounds() {
			bounds = new Bounds(vertices.Length > 0 ? vertices[0] : Vector3.zero, Vector3.zero);
			foreach (Vector3 v in vertices) {
				bounds.Encapsulate(v);
			}
		}

		public uint GetIndexCount(int submesh) { return (uint)triangles.Length; }
		public uint GetIndexStart(int submesh) { return 0; }
		public uint GetBaseVertex(int submesh) { return 0; }
	}

	public sealed class Shader : Object {
		internal Shader(string name) { this.name = name; }

		/// <summary>
		/// This is always true, unlike Unity, where it depends on the graphics hardware.
		/// </summary>
		public bool isSupported { get { return true; } }

		static readonly Shader unlit = new Shader("Unlit/Transparent");

		// The engine's built-in shader, or one of a loaded bundle.
		public static Shader Find(string name) {
			return name == unlit.name ? unlit : AssetBundle.loaded.SelectMany(b => b.LoadAllAssets<Shader>()).FirstOrDefault(s => s.name == name);
		}
	}

	public sealed class Material : Object {
		readonly Dictionary<string, object> props = new Dictionary<string, object>();
		public Shader shader;
		public bool enableInstancing;
		public int renderQueue;

		public Material(Shader s) { shader = s; }

		/// <summary>
		/// This is true only after a value has been set on this material, while Unity asks the
		/// shader. As a result, Drawn reports a fadeout only for a value the material was given.
		/// </summary>
		public bool HasProperty(string p) { return props.ContainsKey(p); }
		public Texture GetTexture(string p) { return Get(p) as Texture; }
		public void SetTexture(string p, Texture t) { props[p] = t; }
		public float GetFloat(string p) { return Get(p) as float? ?? 0f; }
		public void SetFloat(string p, float f) { props[p] = f; }
		public Vector4 GetVector(string p) { return Get(p) as Vector4? ?? Vector4.zero; }
		public void SetVector(string p, Vector4 v) { props[p] = v; }

		object Get(string p) { object o; return props.TryGetValue(p, out o) ? o : null; }
	}

	// Nothing reads a draw's own properties back, so none are kept.
	public sealed class MaterialPropertyBlock {
		public void Clear() { }
		public void SetFloat(string p, float f) { }
		public void SetVector(string p, Vector4 v) { }
		public void SetVectorArray(string p, Vector4[] v) { }
		public void SetBuffer(string p, ComputeBuffer b) { }
	}

	public sealed class ComputeBuffer {
		internal readonly byte[] data;
		uint counter;

		public ComputeBuffer(int count, int stride, ComputeBufferType type = ComputeBufferType.Default) {
			data = new byte[count * stride];
		}

		public void SetData(Array a) { SetData(a, 0, 0, a.Length); }

		// Elements are copied as their bytes.
		public void SetData(Array a, int managedStart, int computeStart, int n) {
			int size = Marshal.SizeOf(a.GetType().GetElementType());
			GCHandle h = GCHandle.Alloc(a, GCHandleType.Pinned);
			try {
				Marshal.Copy(h.AddrOfPinnedObject() + managedStart * size, data, computeStart * size, n * size);
			} finally {
				h.Free();
			}
		}

		public void SetCounterValue(uint v) { counter = v; }

		public void Release() {
		}

		public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int dstOffsetBytes) {
			// The count is whatever SetCounterValue last set, because Dispatch appends nothing;
			// Unity copies the count that the GPU append reached.
			BitConverter.GetBytes(src.counter).CopyTo(dst.data, dstOffsetBytes);
		}
	}

	// Kernels are kept; no GPU work is done, so parameters are not.
	public sealed class ComputeShader : Object {
		internal readonly List<string> kernels = new List<string>();

		public int FindKernel(string k) {
			int i = kernels.IndexOf(k);
			if (i < 0) {
				throw new ArgumentException("kernel " + k + " not found in " + name);
			}
			return i;
		}

		public void SetVector(string p, Vector4 v) { }
		public void SetVectorArray(string p, Vector4[] v) { }
		public void SetBuffer(int kernel, string p, ComputeBuffer b) { }

		public void Dispatch(int kernel, int x, int y, int z) {
		}
	}

	// A placeholder bundle is a text file: its first line starts with "# placeholder asset bundle",
	// then one asset a line, "shader NAME" or "compute NAME KERNEL...". Any other file is rejected.
	public sealed class AssetBundle : Object {
		internal static readonly List<AssetBundle> loaded = new List<AssetBundle>();
		readonly List<Object> assets = new List<Object>();

		public static AssetBundle[] GetAllLoadedAssetBundles() { return loaded.ToArray(); }

		public static AssetBundle LoadFromFile(string path) {
			AssetBundle b = LoadFromMemory(File.ReadAllBytes(path));
			if (b != null) {
				b.name = Path.GetFileName(path);
			}
			return b;
		}

		public static AssetBundle LoadFromMemory(byte[] data) {
			string[] lines = System.Text.Encoding.UTF8.GetString(data).Split('\n');
			if (!lines[0].StartsWith("# placeholder asset bundle", StringComparison.OrdinalIgnoreCase)) {
				return null;
			}
			var b = new AssetBundle();
			foreach (string[] w in lines.Skip(1).Select(l => l.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))) {
				if (w.Length > 1 && w[0] == "shader") {
					b.assets.Add(new Shader(w[1]));
				} else if (w.Length > 1 && w[0] == "compute") {
					var c = new ComputeShader { name = w[1] };
					c.kernels.AddRange(w.Skip(2));
					b.assets.Add(c);
				}
			}
			loaded.Add(b);
			return b;
		}

		public T[] LoadAllAssets<T>() where T : Object { return assets.OfType<T>().ToArray(); }
		public T LoadAsset<T>(string n) where T : Object { return assets.OfType<T>().FirstOrDefault(a => a.name == n); }
		public bool Contains(string n) { return assets.Any(a => a.name == n); }
	}

	// One recorded draw: what the host reads back of a frame.
	public sealed class DrawCall {
		public Material material;
		public Camera camera;
		public int instances;
		public Matrix4x4[] matrices;
	}

	public static class Graphics {
		// This frame's draws; the frame loop clears them.
		public static readonly List<DrawCall> drawn = new List<DrawCall>();

		static void Record(Material mat, Camera c, int n, Matrix4x4[] ms) {
			drawn.Add(new DrawCall { material = mat, camera = c, instances = n, matrices = ms });
		}

		public static void DrawMesh(Mesh mesh, Matrix4x4 m, Material mat, int layer, Camera cam, int submesh, MaterialPropertyBlock props,
			ShadowCastingMode sh, bool receive) {
			Record(mat, cam, 1, new[] { m });
		}

		public static void DrawMeshInstanced(Mesh mesh, int submesh, Material mat, Matrix4x4[] ms, int n, MaterialPropertyBlock props,
			ShadowCastingMode sh, bool receive, int layer, Camera cam) {
			Record(mat, cam, n, ms.Take(n).ToArray());
		}

		public static void DrawMeshInstancedProcedural(Mesh mesh, int submesh, Material mat, Bounds b, int n, MaterialPropertyBlock props,
			ShadowCastingMode sh, bool receive, int layer, Camera cam, LightProbeUsage lp, LightProbeProxyVolume v) {
			Record(mat, cam, n, null);
		}

		// The instance count is read from the arguments buffer, 4 bytes into the draw's block.
		public static void DrawMeshInstancedIndirect(Mesh mesh, int submesh, Material mat, Bounds b, ComputeBuffer args, int offset,
			MaterialPropertyBlock props, ShadowCastingMode sh, bool receive, int layer, Camera cam, LightProbeUsage lp, LightProbeProxyVolume v) {
			Record(mat, cam, (int)BitConverter.ToUInt32(args.data, offset + 4), null);
		}

		public static void Blit(Texture src, RenderTexture dst) { Blit(src, dst, new Vector2(1, 1), new Vector2(0, 0)); }

		// Resamples the source into the target, reading it at uv * scale + offset.
		public static void Blit(Texture src, RenderTexture dst, Vector2 scale, Vector2 offset) {
			for (int y = 0; y < dst.height; ++y) {
				float v = (y + 0.5f) / dst.height * scale.y + offset.y;
				for (int x = 0; x < dst.width; ++x) {
					float u = (x + 0.5f) / dst.width * scale.x + offset.x;
					for (int c = 0; c < 4; ++c) {
						dst.pixels[(y * dst.width + x) * 4 + c] = (byte)Mathf.RoundToInt(src.Sample(u, v, c));
					}
				}
			}
		}
	}

	public static class GeometryUtility {
		// Left, right, bottom, top, near, far; normals point into the view.
		public static void CalculateFrustumPlanes(Camera cam, Plane[] planes) {
			Transform t = cam.transform;
			Vector3 p = t.position, f = t.forward, r = t.right, u = t.up;
			float ty = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad), tx = ty * cam.aspect;
			planes[0] = new Plane((r + f * tx).normalized, p);
			planes[1] = new Plane((f * tx - r).normalized, p);
			planes[2] = new Plane((u + f * ty).normalized, p);
			planes[3] = new Plane((f * ty - u).normalized, p);
			planes[4] = new Plane(f, p + f * cam.nearClipPlane);
			planes[5] = new Plane(-f, p + f * cam.farClipPlane);
		}
	}

	public struct FrameTiming {
		public double cpuFrameTime, gpuFrameTime;
	}

	// No timings are reported here.
	public static class FrameTimingManager {
		public static void CaptureFrameTimings() {
		}

		public static uint GetLatestTimings(uint n, FrameTiming[] timings) { return 0; }
	}
}
