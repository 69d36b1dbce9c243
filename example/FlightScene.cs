// The example host: does the game's part of a flight scene on the engine and game stand-ins and no
// more (see README). Usage: mono example/bin/FlightScene.exe SCENE.cfg
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Kopernicus.Components;
using UnityEngine;

/// <summary>
/// Builds one flight scene from a config file and runs it frame by frame. Main reads the SCENE node
/// through Str, Num, Bool and Vec, loads the GameData plugin assemblies, and creates the star, the
/// ringed body with its rings, the vessel and two cameras. It sets the FlightGlobals, Planetarium
/// and FlightCamera globals before it creates the Flight add-ons, so these find that state when
/// they start. Each frame advances time, moves the bodies so the vessel stays at the origin,
/// presses the scheduled keys and runs PlayerLoop.Frame. Drawn reports the recorded draws once per
/// simulated second, and once more after the add-ons are destroyed.
/// </summary>
public static class FlightScene {
	static string Str(ConfigNode n, string key, string def) { return n?.GetValue(key) ?? def; }
	/// <summary>
	/// The default is written with "R" and parsed back unchanged, while a value that is not a
	/// number throws FormatException.
	/// </summary>
	static double Num(ConfigNode n, string key, double def) { return double.Parse(Str(n, key, def.ToString("R", CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture); }
	static bool Bool(ConfigNode n, string key, bool def) { return bool.Parse(Str(n, key, def.ToString())); }

	static Vector3 Vec(ConfigNode n, string key, Vector3 def) {
		// Blank pieces are dropped, so an absent key yields no numbers. Any count but three, such
		// as "1,2", falls back to the default, while a piece that is not a number throws.
		float[] v = Str(n, key, "").Split(',').Where(s => s.Trim().Length > 0).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
		return v.Length == 3 ? new Vector3(v[0], v[1], v[2]) : def;
	}

	static CelestialBody Body(ConfigNode n, CelestialBody parent) {
		var b = new GameObject(Str(n, "name", "Body")).AddComponent<CelestialBody>();
		b.bodyName = b.name;
		b.Radius = Num(n, "radius", 6e6);
		b.gravParameter = Num(n, "gm", 0);
		b.rotationPeriod = Num(n, "rotationPeriod", 36000);
		b.initialRotation = Num(n, "initialRotation", 0);
		b.referenceBody = parent;
		b.scaledBody = new GameObject(b.name + " scaled");
		FlightGlobals.Bodies.Add(b);
		return b;
	}

	public static int Main(string[] args) {
		if (args.Length != 1) {
			Console.Error.WriteLine("usage: FlightScene.exe SCENE.cfg");
			return 2;
		}
		string file = Path.GetFullPath(args[0]), here = Path.GetDirectoryName(file);
		ConfigNode scene = ConfigNode.Load(file).GetNode("SCENE");
		// The game root holds GameData/: the repository root unless the scene names another.
		string root = Path.GetFullPath(Path.Combine(here, Str(scene, "root", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../.."))));
		// A relative "root" is taken from the scene file's folder. Without one, the root is two
		// folders above the executable's folder, which is example/bin/../.. for the usage above.
		KSPUtil.ApplicationRootPath = root + Path.DirectorySeparatorChar;
		GameDatabase.Instance.Load(file);
		foreach (string dll in Directory.GetDirectories(Path.Combine(root, "GameData")).SelectMany(d => Directory.Exists(d + "/Plugins") ? Directory.GetFiles(d + "/Plugins", "*.dll") : new string[0])) {
			AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(Assembly.LoadFrom(dll)));
		}
		bool kopernicus = Bool(scene, "kopernicus", true);
		if (kopernicus) {
			// With kopernicus false, this assembly is never scanned for add-ons, and the ring loop
			// below drops every RING node.
			AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Ring).Assembly));
		}
		SystemInfo.supportsInstancing = Bool(scene, "instancing", true);
		SystemInfo.supportsComputeShaders = Bool(scene, "computeShaders", true);

		// The star, lighting the scene from a fixed direction.
		ConfigNode sn = scene.GetNode("STAR");
		CelestialBody star = Body(sn, null);
		star.isStar = true;
		Vector3d toStar = (Vector3d)Vec(sn, "direction", Vector3.right).normalized * Num(sn, "distance", 2e10);
		Sun sun = new GameObject("Sun").AddComponent<Sun>();
		sun.sun = star;
		sun.sunLight = sun.gameObject.AddComponent<Light>();
		Sun.Instance = sun;
		Planetarium.fetch = new Planetarium { Sun = star };

		// The ringed body and its rings.
		ConfigNode bn = scene.GetNode("BODY");
		CelestialBody body = Body(bn, star);
		Quaternion plane = Quaternion.identity;
		foreach (ConfigNode rn in bn.GetNodes("RING").Where(_ => kopernicus)) {
			var go = new GameObject(body.name + " ring");
			go.transform.parent = body.scaledBody.transform;
			Ring r = go.AddComponent<Ring>();
			r.referenceBody = body;
			r.innerRadius = (float)Num(rn, "innerRadius", 1200);
			r.outerRadius = (float)Num(rn, "outerRadius", 2200);
			r.texture = new Texture2D(2, 2);
			r.texture.name = Str(rn, "texture", "");
			r.texture.LoadImage(File.ReadAllBytes(Path.Combine(here, r.texture.name)));
			r.rotation = Quaternion.Euler(Vec(rn, "tilt", Vector3.zero));
			r.lockRotation = Bool(rn, "lockRotation", false);
			r.rotationPeriod = (float)Num(rn, "rotationPeriod", 0);
			r.longitudeOfAscendingNode = (float)Num(rn, "longitudeOfAscendingNode", 0);
			r.unlit = Bool(rn, "unlit", false);
			// Only the first ring whose orientation differs from the identity sets the vessel's
			// plane. That ring's tilt is applied first, then a turn of -longitudeOfAscendingNode
			// about up. With no rings, or only rings with no tilt at node 0, the plane stays XZ.
			if (plane == Quaternion.identity) {
				plane = Quaternion.AngleAxis(-r.longitudeOfAscendingNode, Vector3.up) * r.rotation;
			}
		}

		// The vessel on a circle about the body near the ring plane, going the way the ring
		// particles go.
		ConfigNode vn = scene.GetNode("VESSEL");
		Vector3d n = (Vector3d)(plane * Vector3.up), start = (Vector3d)(plane * Vector3.right);
		// sense is +1 when the normal has no upward part (n.y <= 0) and -1 otherwise. With no
		// rings, n is +y, so sense is -1.
		double radius = Num(vn, "radius", 1e7), sense = Vector3d.Dot(n, Vector3d.down) >= 0 ? 1 : -1;
		// This is the circular-orbit angular rate sqrt(gm / r^3) times speed. For example, gm 4e12
		// at radius 1e7 gives sqrt(4e-9), about 6.3e-5 per second, and the default gm of 0 gives
		// 0.
		double rate = sense * Num(vn, "speed", 1) * Math.Sqrt(body.gravParameter / (radius * radius * radius));
		Vessel ship = new Vessel { mainBody = body, orbit = new Orbit(body, n, start, radius, Num(vn, "height", 0), rate) };
		FlightGlobals.ActiveVessel = ship;
		FlightGlobals.currentMainBody = body;
		FlightGlobals.ready = true;

		// The flight cameras at the vessel, the world origin.
		ConfigNode cn = scene.GetNode("CAMERA");
		Quaternion look = Quaternion.LookRotation(Vec(cn, "look", plane * Vector3.forward), n);
		Camera[] cams = new[] { "Camera 00", "Camera 01" }.Select(s => new GameObject(s).AddComponent<Camera>()).ToArray();
		foreach (Camera c in cams) {
			c.transform.rotation = look;
		}
		FlightCamera.fetch = new FlightCamera { mainCamera = cams[0], cameras = cams };

		// The add-ons of the loaded assemblies, created as the flight scene starts.
		GameObject[] addons = AssemblyLoader.loadedAssemblies.SelectMany(a => a.assembly.GetTypes())
			.Where(t => t.GetCustomAttributes(typeof(KSPAddon), false).Cast<KSPAddon>().Any(k => k.startup == KSPAddon.Startup.Flight))
			.Select(t => new GameObject(t.Name).AddComponent(t).gameObject).ToArray();

		float step = (float)Num(scene, "step", 0.04), seconds = (float)Num(scene, "seconds", 30);
		// An absent list splits into one empty entry, which matches no second.
		string[] hitches = Str(scene, "hitches", "").Split(',');
		ConfigNode keys = scene.GetNode("KEYS") ?? new ConfigNode();
		double ut = 0;
		for (int second = 0; ut < seconds;) {
			// A hitch: the first frame of a listed second takes 0.3 s.
			int next = (int)(ut + step);
			// A frame that would cross into a listed whole second lasts 0.3 s instead. At ut 0.98
			// with step 0.04, next is 1, so with "1" listed ut jumps to 1.28.
			float dt = next > (int)ut && hitches.Contains(next.ToString()) ? 0.3f : step;
			double was = ut;
			ut += dt;
			Planetarium.fetch.time = ut;
			// Placing the body opposite the vessel's offset from it, with y and z swapped, keeps
			// the vessel at the origin.
			body.position = -ship.orbit.getRelativePositionAtUT(ut).xzy;
			star.position = body.position + toStar;
			foreach (ConfigNode.Value k in keys.values) {
				double at = double.Parse(k.value, CultureInfo.InvariantCulture);
				// A key fires in the one frame whose interval (was, ut] holds its time, so a key
				// at time 0 never fires. A name other than M must be a KeyCode name, or Enum.Parse
				// throws.
				if (at <= was || at > ut) {
					continue;
				}
				if (k.name == "M") {
					MapView.MapIsEnabled = !MapView.MapIsEnabled;
					Console.WriteLine("[host] map view " + (MapView.MapIsEnabled ? "on" : "off"));
				} else {
					Input.Press((KeyCode)Enum.Parse(typeof(KeyCode), k.name));
				}
			}
			PlayerLoop.Frame(dt);
			// The report comes after the frame runs, so Drawn sees that frame's draws. A frame
			// that crosses several seconds reports only the last one.
			if ((int)ut > second) {
				second = (int)ut;
				Console.WriteLine("[host] " + second + " s: " + Drawn(cams));
			}
		}
		// Leaving the flight scene.
		foreach (GameObject a in addons) {
			// Destroying the add-ons stands for leaving the scene. The report after it passes no
			// cameras, so it lists only the ring meshes.
			UnityEngine.Object.Destroy(a);
		}
		Console.WriteLine("[host] left the scene: " + Drawn(new Camera[0]));
		return 0;
	}

	// What was drawn this frame per camera, and how the ring meshes are set.
	static string Drawn(Camera[] cams) {
		// Per camera, this gives the draw count, the number of distinct materials and the summed
		// instances, as in "Camera 00 3 draws of 2 materials, 1500 instances".
		var parts = cams.Select(c => {
			DrawCall[] d = Graphics.drawn.Where(x => x.camera == c).ToArray();
			return c.name + " " + d.Length + " draws of " + d.Select(x => x.material).Distinct().Count() + " materials, " + d.Sum(x => x.instances) + " instances";
		}).ToList();
		foreach (Ring r in UnityEngine.Object.FindObjectsOfType<Ring>().Where(r => r.ringMr != null)) {
			Material m = r.ringMr.sharedMaterial;
			parts.Add(r.name + " mesh " + m.shader.name + (m.HasProperty("fadeoutStartDistance") ? " fadeout from " + m.GetFloat("fadeoutStartDistance").ToString("F2", CultureInfo.InvariantCulture) : ""));
		}
		return string.Join(", ", parts);
	}
}
