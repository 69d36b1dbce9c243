// Stand-in for the Kopernicus mod's ring (see README): the fields the add-on reads, a flat ring mesh
// under the body's scaled-space object, and the rotation model applied each frame.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Kopernicus.Components {
	public class Ring : MonoBehaviour {
		// Radii in thousandths of the body radius.
		public float innerRadius, outerRadius;
		public CelestialBody referenceBody;
		public Texture2D texture;
		public Color color = Color.white;
		public MeshRenderer ringMr;
		// The rotation model: the tilt, the ring's own spin and the node.
		public Quaternion rotation = Quaternion.identity;
		public bool lockRotation;
		public float rotationPeriod, longitudeOfAscendingNode;
		public bool unlit;

		static Shader rings;

		// The mod's ring shader comes out of its own bundle.
		static Shader RingShader() {
			if (rings == null) {
				rings = AssetBundle.LoadFromMemory(Encoding.UTF8.GetBytes("# placeholder asset bundle of the Kopernicus stand-in\nshader Kopernicus/Rings\n"))
					.LoadAllAssets<Shader>()[0];
			}
			return rings;
		}

		void Start() {
			const int steps = 128;
			var verts = new List<Vector3>();
			var tris = new List<int>();
			for (int i = 0; i <= steps; ++i) {
				float a = i * 2f * Mathf.PI / steps;
				foreach (float r in new[] { innerRadius, outerRadius }) {
					// In scaled-space units, the normal along local Y.
					float s = (float)(r / 1000.0 * referenceBody.Radius / ScaledSpace.ScaleFactor);
					verts.Add(new Vector3(Mathf.Cos(a) * s, 0f, Mathf.Sin(a) * s));
				}
				if (i < steps) {
					tris.AddRange(new[] { 2 * i, 2 * i + 2, 2 * i + 1, 2 * i + 1, 2 * i + 2, 2 * i + 3 });
				}
			}
			var mesh = new Mesh { name = name + " ring" };
			mesh.SetVertices(verts);
			mesh.SetTriangles(tris, 0);
			mesh.RecalculateBounds();
			gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
			ringMr = gameObject.AddComponent<MeshRenderer>();
			var mat = new Material(unlit ? Shader.Find("Unlit/Transparent") : RingShader());
			mat.SetTexture("_MainTex", texture);
			if (!unlit) {
				mat.SetFloat("fadeoutStartDistance", 25f);
				mat.SetFloat("fadeoutStopDistance", 10f);
				mat.SetFloat("fadeoutMinAlpha", 0.25f);
			}
			ringMr.sharedMaterial = mat;
		}

		// The body's rotation, turned back by its spin less the node, then the tilt, then the
		// ring's own spin unless locked.
		void Update() {
			double ut = Planetarium.GetUniversalTime();
			double spin = referenceBody.initialRotation + 360.0 * ut / referenceBody.rotationPeriod;
			Quaternion q = (Quaternion)(referenceBody.rotation * QuaternionD.AngleAxis(spin - longitudeOfAscendingNode, Vector3d.up)) * rotation;
			if (!lockRotation && rotationPeriod != 0f) {
				q = q * Quaternion.AngleAxis((float)(ut * -360.0 / rotationPeriod % 360.0), Vector3.up);
			}
			transform.rotation = q;
		}
	}
}
