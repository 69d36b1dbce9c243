using System.Globalization;

namespace Dordator.Rings {
	internal static class RingConfig {
		// A copy we may write the patch result into - never the database's own node.
		public static ConfigNode Section(string name) {
			var o = new ConfigNode(name);
			try {
				// Before the database is ready the section comes back empty, so every getter
				// returns its default.
				if (GameDatabase.Instance == null || !GameDatabase.Instance.IsReady()) {
					return o;
				}
				// Every DORDATOR_VISUALS root is merged in order: a later value with the same key
				// replaces an earlier one, while child nodes accumulate.
				foreach (var root in GameDatabase.Instance.GetConfigNodes("DORDATOR_VISUALS")) {
					var src = root != null ? root.GetNode(name) : null;
					if (src == null) {
						continue;
					}
					foreach (ConfigNode.Value v in src.values) {
						o.SetValue(v.name, v.value, true);
					}
					foreach (ConfigNode n in src.nodes) {
						o.AddNode(n.CreateCopy());
					}
				}
			} catch (System.Exception e) {
				RLog.Exception("reading " + name + " settings (defaults used)", e);
			}
			return o;
		}

		public static string Str(ConfigNode n, string key, string def) {
			string v = n.GetValue(key);
			return string.IsNullOrEmpty(v) ? def : v.Trim();
		}

		public static float Float(ConfigNode n, string key, float def) {
			float f;
			// Invariant culture makes "0.5" parse the same under any system locale; a missing or
			// malformed value yields def.
			return float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : def;
		}

		public static double Double(ConfigNode n, string key, double def) {
			double d;
			return double.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : def;
		}

		public static int Int(ConfigNode n, string key, int def) {
			int i;
			return int.TryParse(n.GetValue(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : def;
		}

		public static bool Bool(ConfigNode n, string key, bool def) {
			bool b;
			return bool.TryParse(n.GetValue(key), out b) ? b : def;
		}
	}
}
