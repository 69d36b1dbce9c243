using System.Collections.Generic;
using UnityEngine;

namespace Dordator.Rings {
	// Flips a ring colour strip along its length so that it runs the other way
	// round, cached per source texture.
	internal static class RingStripTex {
		static readonly Dictionary<Texture, RenderTexture> flipped = new Dictionary<Texture, RenderTexture>();

		public static Texture InnerToOuter(Texture src) {
			if (src == null) {
				return null;
			}
			RenderTexture got;
			// A cached target whose contents were lost (IsCreated false) is rebuilt.
			if (flipped.TryGetValue(src, out got) && got != null && got.IsCreated()) {
				return got;
			}
			// The lost target is destroyed before it is replaced, so its memory is freed.
			if (got != null) {
				Object.Destroy(got);
			}
			try {
				// Width is kept in 64..8192 and height in 1..8, so a 32×1 strip becomes a 64×1
				// target.
				int w = Mathf.Clamp(src.width, 64, 8192);
				int h = Mathf.Clamp(src.height, 1, 8);
				got = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
				got.name = "DordatorRingStrip(" + src.name + ")";
				got.useMipMap = true;
				got.autoGenerateMips = true;
				got.wrapMode = TextureWrapMode.Clamp;
				got.filterMode = FilterMode.Trilinear;
				got.Create(); // Blit needs it

				// Flip along the strip only.
				Graphics.Blit(src, got, new Vector2(-1f, 1f), new Vector2(1f, 0f));
				flipped[src] = got;
				return got;
			} catch (System.Exception e) {
				RLog.Warn("could not flip " + src.name + " (" + e.Message + "), using it as is");
				// On failure the unflipped source is returned and nothing is cached, so the next
				// call tries again.
				return src;
			}
		}
	}
}
