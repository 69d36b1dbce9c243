// Stand-in for the Unity engine's objects, scene and frame loop (see README): plain objects that
// keep what the project sets and run its behaviours frame by frame; nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine.SceneManagement;

namespace UnityEngine {
	public class Object {
		internal static readonly List<Object> live = new List<Object>();
		bool destroyed;
		string objName = "";

		public Object() { live.Add(this); }

		public virtual string name { get { return objName; } set { objName = value ?? ""; } }

		static bool Gone(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
		public static implicit operator bool(Object o) { return !Gone(o); }
		// A destroyed object compares equal to null, as in the engine.
		public static bool operator ==(Object a, Object b) { return Gone(a) ? Gone(b) : !Gone(b) && ReferenceEquals(a, b); }
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public override bool Equals(object o) { return o is Object && this == (Object)o || o == null && Gone(this); }
		public override int GetHashCode() { return base.GetHashCode(); }

		/// <summary>
		/// Destruction is immediate in this stub: Destroyed runs, with OnDestroy for behaviours,
		/// inside this call, while Unity delays destroying the object until after the current
		/// Update loop.
		/// </summary>
		public static void Destroy(Object o) {
			if (!Gone(o)) {
				o.Destroyed();
			}
		}

		internal virtual void Destroyed() {
			destroyed = true;
			live.Remove(this);
		}

		/// <summary>
		/// Does nothing in this stub, whereas Unity marks the object to survive loading a new
		/// scene.
		/// </summary>
		public static void DontDestroyOnLoad(Object o) {
		}

		// Components only on active game objects, as in the engine.
		public static T[] FindObjectsOfType<T>() where T : Object {
			return live.OfType<T>().Where(o => !(o is Component) || ((Component)(Object)o).gameObject.activeInHierarchy).ToArray();
		}
	}

	public static class Resources {
		public static Object[] FindObjectsOfTypeAll(Type type) {
			return Object.live.Where(type.IsInstanceOfType).ToArray();
		}
	}

	public sealed class GameObject : Object {
		readonly List<Component> components = new List<Component>();
		public readonly Transform transform;
		public bool activeSelf = true;

		public GameObject(string name) {
			this.name = name;
			transform = AddComponent<Transform>();
		}

		public bool activeInHierarchy { get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
		public Scene scene { get { return new Scene(this); } }

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

		public Component AddComponent(Type t) {
			var c = (Component)Activator.CreateInstance(t, true);
			c.gameObject = this;
			components.Add(c);
			return c;
		}

		public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

		internal override void Destroyed() {
			foreach (Transform child in live.OfType<Transform>().Where(t => t.parent == transform).ToList()) {
				Destroy(child.gameObject);
			}
			foreach (Component c in components.ToList()) {
				Destroy(c);
			}
			base.Destroyed();
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
	}

	public sealed class Transform : Component {
		// Setting the parent keeps the local pose.
		public Transform parent;
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		public Quaternion rotation {
			get { return parent == null ? localRotation : parent.rotation * localRotation; }
			set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
		}
		public Vector3 position { get { return parent == null ? localPosition : parent.TransformPoint(localPosition); } }
		public Vector3 lossyScale { get { return parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale); } }
		public Vector3 forward { get { return rotation * Vector3.forward; } }
		public Vector3 right { get { return rotation * Vector3.right; } }
		public Vector3 up { get { return rotation * Vector3.up; } }

		public Vector3 TransformDirection(Vector3 v) { return rotation * v; }
		public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }

		public bool IsChildOf(Transform t) {
			for (Transform p = this; p != null; p = p.parent) {
				if (p == t) {
					return true;
				}
			}
			return false;
		}
	}

	public class Behaviour : Component {
		public bool enabled = true;
		public bool isActiveAndEnabled { get { return enabled && gameObject.activeInHierarchy; } }
	}

	public class MonoBehaviour : Behaviour {
		internal bool started;

		internal void Send(string message) {
			MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (m != null) {
				m.Invoke(this, null);
			}
		}

		internal override void Destroyed() {
			Send("OnDestroy");
			base.Destroyed();
		}
	}

	public sealed class Light : Behaviour {
		public Color color = Color.white;
		public float intensity = 1f;
	}

	public sealed class Camera : Behaviour {
		public delegate void CameraCallback(Camera cam);
		public static CameraCallback onPreCull;
		public float fieldOfView = 60f, aspect = 16f / 9f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
		/// <summary>
		/// Aspect and pixel height are fixed values here, while Unity derives them from the
		/// camera's target size.
		/// </summary>
		public int pixelHeight = 1080;

		public static Camera[] allCameras { get { return live.OfType<Camera>().Where(c => c.isActiveAndEnabled).ToArray(); } }
	}

	public class Renderer : Component {
		public Material sharedMaterial;
	}

	public sealed class MeshRenderer : Renderer {
	}

	public sealed class MeshFilter : Component {
		public Mesh sharedMesh;
	}

	public sealed class LightProbeProxyVolume : Object {
	}

	public static class Debug {
		public static void Log(object o) { Console.WriteLine(o); }
		/// <summary>
		/// Warnings and errors go to the console as plain lines, just like Log, whereas Unity
		/// records them with their own log types.
		/// </summary>
		public static void LogWarning(object o) { Console.WriteLine(o); }
		public static void LogError(object o) { Console.WriteLine(o); }
	}

	public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer }

	public static class Application {
		public static RuntimePlatform platform {
			get {
				return RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? RuntimePlatform.LinuxPlayer
					: RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.WindowsPlayer;
			}
		}
	}

	// The host may switch the machine's capabilities off.
	public static class SystemInfo {
		public static bool supportsInstancing = true;
		public static bool supportsComputeShaders = true;
	}

	public static class Time {
		public static int frameCount { get; internal set; }
		public static float unscaledTime { get; internal set; }
		public static float unscaledDeltaTime { get; internal set; }
		/// <summary>
		/// Fixed at 0.02 and read-only here; Unity's default is also 0.02, but it can be set.
		/// </summary>
		public static float fixedDeltaTime { get; } = 0.02f;
	}

	public enum KeyCode { None, Home, Insert, PageUp, End, PageDown, M }

	public static class Input {
		static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

		public static bool GetKeyDown(KeyCode k) { return down.Contains(k); }

		// The host's key press: down for the next frame only.
		public static void Press(KeyCode k) { down.Add(k); }

		internal static void EndFrame() { down.Clear(); }
	}

	// The engine's frame loop, driven by the host at a fixed step.
	public static class PlayerLoop {
		/// <summary>
		/// Only Start, Update and LateUpdate are sent each frame, plus OnDestroy on destroying;
		/// Awake, OnEnable and FixedUpdate, which Unity also calls, never are.
		/// </summary>
		public static void Frame(float step) {
			Time.frameCount++;
			Time.unscaledDeltaTime = step;
			Time.unscaledTime += step;
			Graphics.drawn.Clear();
			List<MonoBehaviour> all = Object.live.OfType<MonoBehaviour>().ToList();
			foreach (MonoBehaviour b in all.Where(b => b && b.isActiveAndEnabled && !b.started)) {
				b.started = true;
				b.Send("Start");
			}
			foreach (string message in new[] { "Update", "LateUpdate" }) {
				foreach (MonoBehaviour b in all.Where(b => b && b.started && b.isActiveAndEnabled)) {
					b.Send(message);
				}
			}
			foreach (Camera c in Camera.allCameras) {
				if (Camera.onPreCull != null) {
					Camera.onPreCull(c);
				}
			}
			Input.EndFrame();
		}
	}
}

namespace UnityEngine.SceneManagement {
	public struct Scene {
		readonly GameObject owner;

		internal Scene(GameObject g) { owner = g; }

		public bool IsValid() { return owner != null; }
	}
}
