/*
 * Writes each given text to its own GameData/M<i>/rings.cfg under a fresh temp root, points
 * KSPUtil.ApplicationRootPath there and reloads GameDatabase before RingSettings.Load reads the
 * merged result. One test checks merge order, clamping and defaults. The other reaches
 * RingFieldAddon's private cfg, RingInfo and Tune by reflection to apply per-body entries to one
 * ring.
 */
using System;
using System.IO;
using System.Reflection;
using Dordator.Rings;
using UnityEngine;
using Xunit;

// The add-on keeps static state for the life of the process, as in a game session.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dordator.Rings.Tests {
	public class SettingsTests {
		static RingSettings Load(params string[] files) {
			string root = Path.Combine(Path.GetTempPath(), "rings-settings-" + Guid.NewGuid().ToString("N"));
			for (int i = 0; i < files.Length; ++i) {
				Directory.CreateDirectory(Path.Combine(root, "GameData", "M" + i));
				File.WriteAllText(Path.Combine(root, "GameData", "M" + i, "rings.cfg"), files[i]);
			}
			KSPUtil.ApplicationRootPath = root;
			GameDatabase.Instance.Load();
			return RingSettings.Load();
		}

		[Fact]
		public void RootsMergeInOrderAndValuesAreClamped() {
			RingSettings s = Load(
				"DORDATOR_VISUALS { RINGS { rockDensity = 2 // first\n coMove = true\n RING { body = Jool\n innerKm = 7200 } } }",
				"DORDATOR_VISUALS\n{\n RINGS\n {\n  rockDensity = 3.5\n  dustSteps = 500\n  sizeRef = -4\n  RING { maxOpacity = 0.5 }\n  RING\n  {\n   body = Eeloo\n  }\n }\n}");
			// 3.5 from the second file wins over 2 from the first, while coMove, set only in the
			// first, survives the merge.
			Assert.Equal(3.5f, s.rockDensity);
			Assert.True(s.coMove);
			// Values out of range are clamped: dustSteps 500 becomes 160 and sizeRef -4 becomes 0.
			Assert.Equal(160, s.dustSteps);
			Assert.Equal(0f, s.sizeRef);
			// The RING with no body is dropped, and a RING without innerKm reads -1.
			Assert.Equal(new[] { "Jool", "Eeloo" }, s.tunes.ConvertAll(t => t.body).ToArray());
			Assert.Equal(7200, s.tunes[0].innerKm);
			Assert.Equal(-1, s.tunes[1].innerKm);
			Assert.Equal(1500f, s.dustSigma);
			Assert.True(s.rocks);
		}

		// Tune applies the per-body entries to the matching ring only, the later ones last.
		[Fact]
		public void TunesApplyToTheMatchingRing() {
			RingSettings s = Load("DORDATOR_VISUALS { RINGS { RING { body = jool\n maxOpacity = 0.5\n opticalDepth = 9 }\n"
				+ "RING { body = Jool\n innerKm = 7300\n maxOpacity = 0.25 }\n RING { body = Jool\n innerKm = 9000\n maxOpacity = 0.1 }\n RING { body = Duna\n dustFraction = 0.3 } } }");
			var addon = new GameObject("addon").AddComponent<RingFieldAddon>();
			typeof(RingFieldAddon).GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(addon, s);
			Type infoType = typeof(RingFieldAddon).GetNestedType("RingInfo", BindingFlags.NonPublic);
			object ring = Activator.CreateInstance(infoType);
			var body = new GameObject("Jool").AddComponent<CelestialBody>();
			body.bodyName = "Jool";
			infoType.GetField("body").SetValue(ring, body);
			infoType.GetField("inner").SetValue(ring, 7.2e6);
			// Only the Jool entry at 7300 km is applied to this 7200 km ring: the lowercase jool
			// entry's depth 9 is not, leaving 5. Neither are the 9000 km entry's 0.1 and Duna's
			// dustFraction.
			typeof(RingFieldAddon).GetMethod("Tune", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(addon, new[] { ring });
			Assert.Equal(0.25f, infoType.GetField("maxOpacity").GetValue(ring));
			Assert.Equal(5f, infoType.GetField("depth").GetValue(ring));
			Assert.Equal(s.dustFraction, infoType.GetField("dustFraction").GetValue(ring));
			// Both objects are destroyed so they leave the stub's shared live list and stay out of
			// later tests' lookups.
			UnityEngine.Object.Destroy(addon.gameObject);
			UnityEngine.Object.Destroy(body.gameObject);
		}
	}
}
