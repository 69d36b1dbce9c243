using System.Collections.Generic;
using UnityEngine;

namespace Dordator.Rings {
	// Finds the star that lights a body and that star's light.
	internal static class RingSun {
		// Bodies that some Sun object in the scene belongs to.
		static readonly HashSet<CelestialBody> stars = new HashSet<CelestialBody>();
		static float nextSearch = -1f;

		// Scan FindObjectsOfType<Sun> rather than trusting Sun.Instance,
		// which is only the scene sun.
		static readonly List<Sun> suns = new List<Sun>();

		static List<Sun> Suns() {
			// A rescan is due when the list is empty or any Sun in it has been destroyed.
			bool stale = suns.Count == 0;
			for (int i = 0; i < suns.Count && !stale; ++i) {
				if (suns[i] == null) {
					stale = true;
				}
			}
			// Rescans are throttled to one every two seconds of unscaled time, so they still run
			// while the game is paused.
			if (stale && Time.unscaledTime >= nextSearch) {
				nextSearch = Time.unscaledTime + 2f;
				suns.Clear();
				stars.Clear();
				try {
					var found = Object.FindObjectsOfType<Sun>();
					for (int i = 0; i < found.Length; ++i) {
						if (found[i] == null) {
							continue;
						}
						suns.Add(found[i]);
						if (found[i].sun != null) {
							stars.Add(found[i].sun);
						}
					}
				} catch (System.Exception) {
				}
			}
			return suns;
		}

		static bool IsStar(CelestialBody b) {
			if (b == null) {
				return false;
			}
			if (b.isStar) {
				return true;
			}
			// Refreshes the stars set before it is consulted.
			Suns();
			if (Planetarium.fetch != null && Planetarium.fetch.Sun == b) {
				return true;
			}
			return stars.Contains(b);
		}

		// Walk referenceBody up to the star that lights `b`.
		public static CelestialBody Of(CelestialBody b) {
			// At most 16 steps, stopping at a body that is its own parent, so a cyclic chain
			// cannot loop forever; with no star found it falls back to the Planetarium sun.
			for (int guard = 0; b != null && guard < 16; b = b.referenceBody, ++guard) {
				if (IsStar(b)) {
					return b;
				}
				if (b.referenceBody == null || b.referenceBody == b) {
					break;
				}
			}
			return Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
		}

		// The star lighting the body currently in view.
		static CelestialBody Current {
			get {
				var cur = FlightGlobals.ready ? FlightGlobals.currentMainBody : null;
				return cur != null ? Of(cur) : (Planetarium.fetch != null ? Planetarium.fetch.Sun : null);
			}
		}

		static UnityEngine.Light cachedLight;
		static CelestialBody cachedFor;
		static float nextLight = -1f;

		// The light of the current star, falling back to the scene sun's.
		public static UnityEngine.Light Light {
			get {
				var b = Current;
				if (cachedLight != null && cachedFor == b && Time.unscaledTime < nextLight) {
					return cachedLight;
				}
				// A miss is retried after 2 s; a found light is kept for 20 s unless the current
				// star changes or the light is destroyed.
				nextLight = Time.unscaledTime + 2f;
				cachedFor = b;
				cachedLight = null;
				var all = Suns();
				for (int i = 0; i < all.Count; ++i) {
					if (all[i] != null && all[i].sun == b && all[i].sunLight != null) {
						cachedLight = all[i].sunLight;
						break;
					}
				}
				if (cachedLight != null) {
					nextLight = Time.unscaledTime + 20f;
				} else if (Sun.Instance != null) {
					cachedLight = Sun.Instance.sunLight;
				}
				return cachedLight;
			}
		}
	}
}
