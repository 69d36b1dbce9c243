// Stand-in for the game's own assembly (see README): the members the add-on calls, keeping what the
// host sets; the game itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute {
	public enum Startup { Flight }
	public readonly Startup startup;
	public readonly bool once;

	public KSPAddon(Startup startup, bool once) {
		this.startup = startup;
		this.once = once;
	}
}

public static class KSPUtil {
	// The game's root folder, the one that holds GameData/.
	public static string ApplicationRootPath = AppDomain.CurrentDomain.BaseDirectory;
}

public static class AssemblyLoader {
	public sealed class LoadedAssembly {
		public readonly string name;
		public readonly Assembly assembly;

		public LoadedAssembly(Assembly a) {
			assembly = a;
			name = a.GetName().Name;
		}
	}

	public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public sealed class GameDatabase {
	public static readonly GameDatabase Instance = new GameDatabase();
	readonly List<ConfigNode> roots = new List<ConfigNode>();
	bool ready;

	public bool IsReady() { return ready; }

	// Every .cfg under GameData/ of the game root, in path order, then the extra files.
	public void Load(params string[] extra) {
		roots.Clear();
		string data = Path.Combine(KSPUtil.ApplicationRootPath, "GameData");
		IEnumerable<string> files = Directory.Exists(data) ? Directory.GetFiles(data, "*.cfg", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal) : Enumerable.Empty<string>();
		foreach (string f in files.Concat(extra)) {
			roots.AddRange(ConfigNode.Load(f).nodes);
		}
		ready = true;
	}

	public ConfigNode[] GetConfigNodes(string name) { return roots.Where(n => n.name == name).ToArray(); }
}

// The game's cfg text: NAME { key = value } with nested nodes and // comments.
public sealed class ConfigNode {
	public sealed class Value {
		public string name, value;

		public Value(string name, string value) {
			this.name = name;
			this.value = value;
		}
	}

	public string name;
	public readonly List<Value> values = new List<Value>();
	public readonly List<ConfigNode> nodes = new List<ConfigNode>();

	public ConfigNode(string name = "") { this.name = name; }

	// A node holding the file's top-level nodes and values.
	public static ConfigNode Load(string path) {
		var stack = new Stack<ConfigNode>();
		stack.Push(new ConfigNode("root"));
		string pending = null;
		foreach (string raw in File.ReadAllLines(path)) {
			string line = raw.Split(new[] { "//" }, StringSplitOptions.None)[0].Replace("{", "\n{\n").Replace("}", "\n}\n");
			foreach (string part in line.Split('\n').Select(p => p.Trim()).Where(p => p.Length > 0)) {
				if (part == "{") {
					var n = new ConfigNode(pending ?? "");
					stack.Peek().nodes.Add(n);
					stack.Push(n);
					pending = null;
				} else if (part == "}") {
					if (stack.Count > 1) {
						stack.Pop();
					}
				} else if (part.Contains("=")) {
					int eq = part.IndexOf('=');
					stack.Peek().values.Add(new Value(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
				} else {
					pending = part;
				}
			}
		}
		return stack.Last();
	}

	public string GetValue(string key) { return values.Where(v => v.name == key).Select(v => v.value).FirstOrDefault(); }
	public ConfigNode GetNode(string key) { return nodes.FirstOrDefault(n => n.name == key); }
	public ConfigNode[] GetNodes(string key) { return nodes.Where(n => n.name == key).ToArray(); }
	public void AddNode(ConfigNode n) { nodes.Add(n); }

	public bool SetValue(string key, string value, bool createIfNotFound) {
		Value v = values.FirstOrDefault(x => x.name == key);
		if (v != null) {
			v.value = value;
		} else if (createIfNotFound) {
			values.Add(new Value(key, value));
		}
		return v != null || createIfNotFound;
	}

	public ConfigNode CreateCopy() {
		var c = new ConfigNode(name);
		c.values.AddRange(values.Select(v => new Value(v.name, v.value)));
		c.nodes.AddRange(nodes.Select(n => n.CreateCopy()));
		return c;
	}
}

public class CelestialBody : MonoBehaviour {
	public string bodyName;
	public double Radius, gravParameter, rotationPeriod, initialRotation;
	public CelestialBody referenceBody;
	public bool isStar;
	public GameObject scaledBody;
	// World position; the host keeps the world origin near the camera.
	public Vector3d position;

	// Turns about the body's Y axis by -(initialRotation + 360 * UT / rotationPeriod) degrees.
	public QuaternionD rotation {
		get { return QuaternionD.AngleAxis(-(initialRotation + 360.0 * Planetarium.GetUniversalTime() / rotationPeriod), Vector3d.up); }
	}
}

public sealed class Planetarium {
	public static Planetarium fetch;
	public static double InverseRotAngle;
	public CelestialBody Sun;
	public double time;

	public static double GetUniversalTime() { return fetch != null ? fetch.time : 0; }
}

public static class FlightGlobals {
	public static bool ready, RefFrameIsRotating;
	public static CelestialBody currentMainBody;
	public static Vessel ActiveVessel;
	public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();

	public static CelestialBody GetBodyByName(string name) { return Bodies.FirstOrDefault(b => b.bodyName == name); }
}

public sealed class Sun : MonoBehaviour {
	public static Sun Instance;
	public CelestialBody sun;
	public Light sunLight;
}

public static class ScaledSpace {
	public static double ScaleFactor { get { return 6000; } }
}

public sealed class FlightCamera {
	public static FlightCamera fetch;
	public Camera mainCamera;
	public Camera[] cameras;
}

public static class MapView {
	public static bool MapIsEnabled;
}

public enum ScreenMessageStyle { UPPER_CENTER }

public static class ScreenMessages {
	/// <summary>
	/// In this stub, this only writes the text to the console with a prefix and ignores the
	/// duration and style, unlike the game, which shows the message on screen for the given number
	/// of seconds.
	/// </summary>
	public static void PostScreenMessage(string message, float seconds, ScreenMessageStyle style) { Console.WriteLine("[screen] " + message); }
}

public static class TimeWarp {
	public enum Modes { HIGH, LOW }
	public static float CurrentRate = 1f;
	public static Modes WarpMode = Modes.HIGH;
}

public sealed class Vessel {
	public CelestialBody mainBody;
	public bool packed;
	public Orbit orbit;

	public Vector3d GetWorldPos3D() { return orbit.getPositionAtUT(Planetarium.GetUniversalTime()); }
}

// A circular path about the body: radius, a height off its plane, and an angular rate (rad/s,
// signed about the normal). Relative positions and velocities come in the orbit's own axis order
// (y and z swapped), as the game gives them.
public sealed class Orbit {
	public CelestialBody referenceBody;
	readonly Vector3d normal, start;
	readonly double radius, height, rate;

	/// <summary>
	/// In this stub, an Orbit is built from a plane normal, a start direction and a fixed angular
	/// rate, so it cannot describe the game's eccentric or hyperbolic paths; the game's Orbit is
	/// built from Keplerian elements and handles those.
	/// </summary>
	public Orbit(CelestialBody body, Vector3d normal, Vector3d start, double radius, double height, double rate) {
		referenceBody = body;
		this.normal = normal.normalized;
		this.start = start.normalized;
		this.radius = radius;
		this.height = height;
		this.rate = rate;
	}

	public Vector3d getRelativePositionAtUT(double ut) {
		double a = rate * ut;
		return (normal * height + (start * Math.Cos(a) + Vector3d.Cross(normal, start) * Math.Sin(a)) * radius).xzy;
	}

	public Vector3d getPositionAtUT(double ut) { return referenceBody.position + getRelativePositionAtUT(ut).xzy; }

	public Vector3d getOrbitalVelocityAtUT(double ut) {
		double a = rate * ut;
		return ((Vector3d.Cross(normal, start) * Math.Cos(a) - start * Math.Sin(a)) * (radius * rate)).xzy;
	}
}
