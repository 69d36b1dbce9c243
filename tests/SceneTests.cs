/*
 * Runs the example host, FlightScene.exe under mono, as a child process on a scene config and
 * asserts on what it writes to standard output. Example runs the unchanged scene once and most
 * tests share its output. The other tests start their own run on a copy from Scene, whose
 * replacements usually shorten the run and may add a root line pointing at a game root from Root
 * that lacks a file. At picks the host's status line for a given second, and one test runs
 * FlightScene.Main in this process to inspect Graphics.drawn.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Dordator.Rings.Tests {
	// The add-on as the example host starts it in a flight scene, one host process a run.
	public class SceneTests {
		/// <summary>
		/// Three levels up from the test assembly's base directory; every other path here hangs off
		/// this, so it depends on how deep the build output folder is.
		/// </summary>
		static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../.."));
		static readonly string Plugins = Path.Combine(Repo, "GameData/Dordator/Plugins");
		/// <summary>
		/// Lazy, so the unchanged example is hosted at most once per test process however many
		/// tests read Example.Value; the first reader waits for the whole run.
		/// </summary>
		static readonly Lazy<string> Example = new Lazy<string>(() => Host(Path.Combine(Repo, "example/scene.cfg")));

		static string Host(string scene) {
			var p = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Repo, "example/bin/FlightScene.exe") + "\" \"" + scene + "\"") {
				UseShellExecute = false, RedirectStandardOutput = true,
			});
			// Output is read to the end before WaitForExit, so a child that fills the pipe cannot
			// block both processes; only standard output is redirected, and a non-zero exit fails
			// whichever test asked for this run.
			string output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			Assert.Equal(0, p.ExitCode);
			return output;
		}

		static string Temp() {
			// A new GUID-named folder on every call, so runs never share files; nothing here
			// deletes it.
			string d = Path.Combine(Path.GetTempPath(), "rings-scene-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(d);
			return d;
		}

		// The example scene with some of its lines replaced, written beside a copy of its texture.
		static string Scene(params string[] replace) {
			string text = File.ReadAllText(Path.Combine(Repo, "example/scene.cfg")), dir = Temp();
			// Arguments come in pairs of regex pattern and replacement, and only the first match
			// is replaced: "seconds = 40", "seconds = 1" turns that line into seconds = 1, and an
			// odd count throws on replace[i + 1].
			for (int i = 0; i < replace.Length; i += 2) {
				text = new Regex(replace[i]).Replace(text, replace[i + 1], 1);
			}
			File.Copy(Path.Combine(Repo, "example/ring.png"), Path.Combine(dir, "ring.png"));
			File.WriteAllText(Path.Combine(dir, "scene.cfg"), text);
			return Path.Combine(dir, "scene.cfg");
		}

		// A game root holding the add-on's assembly and the named files of its GameData.
		static string Root(params string[] files) {
			string root = Temp();
			Directory.CreateDirectory(Path.Combine(root, "GameData/Dordator/Plugins"));
			// The add-on's assembly is always copied; each named file keeps its path under
			// GameData/Dordator, and its folder is created first because File.Copy does not create
			// one.
			foreach (string f in files.Concat(new[] { "Plugins/Dordator.Rings.dll" })) {
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, "GameData/Dordator", f)));
				File.Copy(Path.Combine(Repo, "GameData/Dordator", f), Path.Combine(root, "GameData/Dordator", f));
			}
			return root;
		}

		/// <summary>
		/// The prefix for second 5 matches "[host] 5 s:" but not "[host] 50 s:", since " s:"
		/// follows the number; First throws if the host never printed that second, which fails the
		/// test.
		/// </summary>
		static string At(string output, int second) { return output.Split('\n').First(l => l.StartsWith("[host] " + second + " s:")); }

		[Fact]
		public void StartsOnTheGpuPathAndStopsWhereSomethingIsMissing() {
			Assert.Contains("[Rings] native core ok, rocks on the GPU (12 bands, culled into lists)", Example.Value);
			Assert.Contains("[Rings] ring fields off in the settings", Host(Scene("coMove = true", "enabled = false", "seconds = 40", "seconds = 1")));
			Assert.Contains("[Rings] Kopernicus ring type not found - ring fields off", Host(Scene("kopernicus = true", "kopernicus = false", "seconds = 40", "seconds = 1")));
			// A root with only the native library has no shader bundle, and one with only the
			// Linux shader bundle has no native library; neither run may report the core as ok.
			string noShader = Host(Scene("\tseconds = 40", "\troot = " + Root("Plugins/dordator_rings.native") + "\n\tseconds = 1"));
			Assert.Contains("[Rings] no dordator-rings shader bundle found", noShader);
			Assert.Contains("[Rings] Dordator/RingRock shader missing, ring fields off", noShader);
			string noCore = Host(Scene("\tseconds = 40", "\troot = " + Root("Shaders/dordator-rings-linux.unity3d") + "\n\tseconds = 1"));
			Assert.Contains("[Rings] dordator_rings.native not found next to Dordator.Rings.dll - ring fields off", noCore);
			Assert.DoesNotContain("native core ok", noShader + noCore);
		}

		[Fact]
		public void FindsTheRingOnceWithItsStrip() {
			Assert.Single(Regex.Matches(Example.Value, @"\[Rings\] Jool ring 7200-13200 km \(1\.20-2\.20 radii\), strip 512 px"));
			Assert.Contains("[Rings] inside Jool's ring field (R 10198 km)", Example.Value);
		}

		[Fact]
		public void TrustsTheRebuiltPlaneOnceItMatches() {
			Assert.Matches(@"camera vs Jool ring plane rebuilt in double \(matches the transform to \d\.\dE[+-]\d+ rad\), 7200-13200 km: 0\.2 km off the plane, 10198 km from the axis", Example.Value);
		}

		[Fact]
		public void DrawsEachLayerForBothCamerasOrProcedurallyOrOnTheCpu() {
			Assert.Matches(@"Camera 00 \d\d+ draws of 12 materials, 0 instances, Camera 01 \d\d+ draws of 12 materials", At(Example.Value, 5));
			// Without compute shaders both cameras draw one material with instances; without
			// instancing only Camera 00 draws. Both are checked at second 2 of a 3 s run.
			string procedural = Host(Scene("computeShaders = true", "computeShaders = false", "seconds = 40", "seconds = 3"));
			Assert.Contains("[Rings] no compute shaders here, rocks drawn procedurally", procedural);
			Assert.Matches(@"Camera 00 \d+ draws of 1 materials, [1-9]\d* instances, Camera 01 \d+ draws of 1 materials, [1-9]\d* instances", At(procedural, 2));
			string cpu = Host(Scene("instancing = true", "instancing = false", "seconds = 40", "seconds = 3"));
			Assert.Contains("[Rings] native core ok, rocks GPU-instanced", cpu);
			Assert.Matches(@"Camera 00 \d+ draws of 1 materials, [1-9]\d* instances, Camera 01 0 draws", At(cpu, 2));
		}

		// With another add-on's bundle holding the rock shader and none of its own, the rocks are
		// drawn one by one: the nearest, in the band and none in the texture's gap.
		[Fact]
		public void DrawsTheNearestRocksOneByOneInTheBandOnly() {
			string bundle = Path.Combine(Temp(), "dordator-shaders.unity3d");
			File.WriteAllText(bundle, "# placeholder asset bundle\nshader Dordator/RingRock\n");
			// Loaded in this process, where FlightScene.Main then runs the host rather than in a
			// child, so Graphics.drawn can be read afterwards; PlayerLoop.Frame clears it at the
			// start of each frame, so it holds the last frame's draws.
			AssetBundle.LoadFromFile(bundle);
			Assert.Equal(0, FlightScene.Main(new[] { Scene("\tseconds = 40", "\troot = " + Root("Plugins/dordator_rings.native") + "\n\tseconds = 2") }));
			CelestialBody jool = FlightGlobals.GetBodyByName("Jool");
			// The ring axis the test expects: up tilted by Euler(15, 0, 5), then turned -40
			// degrees about up.
			Vector3d n = (Vector3d)(Quaternion.AngleAxis(-40, Vector3.up) * Quaternion.Euler(15, 0, 5) * Vector3.up);
			var rocks = Graphics.drawn.Select(d => (Vector3d)d.matrices[0].MultiplyPoint3x4(Vector3.zero) - jool.position).ToList();
			Assert.InRange(rocks.Count, 100, 1500);
			Assert.All(Graphics.drawn, d => Assert.Single(d.matrices));
			// Metres per strip pixel: the 6000 km band over 512 px gives 11718.75 m, and 256 px of
			// it is 3000 km, so every rock's distance from the axis must fall between 7200 and
			// 10200 km.
			double px = 6e6 / 512;
			foreach (Vector3d p in rocks) {
				// Subtracting the part along the axis leaves the rock's distance from the axis
				// within the ring plane.
				double r = (p - Vector3d.Dot(p, n) * n).magnitude;
				Assert.InRange(r, 7.2e6, 7.2e6 + 256 * px);
			}
		}

		[Fact]
		public void FadesTheRingMeshNearThePlaneAndRestoresIt() {
			// The fade start read at seconds 5, 25, 27 and 29 switches between 3.33 and 25.00, and
			// 25.00 must be back once the host leaves the scene.
			Assert.EndsWith("Jool ring mesh Kopernicus/Rings fadeout from 3.33", At(Example.Value, 5).TrimEnd());
			Assert.EndsWith("fadeout from 25.00", At(Example.Value, 25).TrimEnd());
			Assert.EndsWith("fadeout from 3.33", At(Example.Value, 27).TrimEnd());
			Assert.EndsWith("fadeout from 25.00", At(Example.Value, 29).TrimEnd());
			Assert.Contains("[host] left the scene: Jool ring mesh Kopernicus/Rings fadeout from 25.00", Example.Value);
			// With height 30000 instead of 200, 25.00 shows already at second 1; with unlit = true
			// the mesh shows Dordator/RingMeshFade and ends on Unlit/Transparent.
			Assert.EndsWith("fadeout from 25.00", At(Host(Scene("height = 200", "height = 30000", "seconds = 40", "seconds = 2")), 1).TrimEnd());
			string unlit = Host(Scene("unlit = false", "unlit = true", "seconds = 40", "seconds = 12"));
			Assert.EndsWith("Jool ring mesh Dordator/RingMeshFade", At(unlit, 1).TrimEnd());
			Assert.Contains("[host] left the scene: Jool ring mesh Unlit/Transparent", unlit);
		}

		[Fact]
		public void CoMoveKeepsTheLaneWithTheShip() {
			// Takes the co-move line that directly follows a line containing UT 15; the groups are
			// the ship's speed, the lane's speed against the ship and the bias.
			Match m = Regex.Match(Example.Value, @"UT 15.+\n.+co-move: ship (-?\d+) m/s about the ring axis, lane vs ship (-?[\d.]+) m/s, bias (\S+) rad/s");
			Assert.True(m.Success);
			// The ship runs 5 m/s ahead of its lane's Kepler speed; the lane keeps pace.
			Assert.InRange(Math.Abs(double.Parse(m.Groups[1].Value)), 5260, 5280);
			Assert.InRange(Math.Abs(double.Parse(m.Groups[2].Value)), 0, 1);
			Assert.InRange(double.Parse(m.Groups[3].Value), -6e-7, -4e-7);
		}

		[Fact]
		public void KeysPostTheirMessages() {
			foreach (string s in new[] { "rocks OFF", "rocks on", "rock shadows OFF", "rock culling OFF", "ring mesh fade OFF", "ring mesh fade on", "spike test 1/6: all on (rock lists) for 10 s" }) {
				Assert.Contains("[screen] Rings: " + s, Example.Value);
			}
			Assert.StartsWith("[host] 20 s: Camera 00 0 draws", At(Example.Value, 20));
		}

		[Fact]
		public void SpikeTestWritesSixPhasesToTheLog() {
			// The run grows to 64 s at 0.1 s steps and PageDown changes from 32 to 2, which leaves
			// room for six 10 s phases.
			string o = Host(Scene("seconds = 40", "seconds = 64", "step = 0.04", "step = 0.1", "PageDown = 32", "PageDown = 2"));
			// Carriage returns are dropped so each \n in the pattern also matches Windows line
			// ends.
			Assert.Matches(@"\[Rings\] spike test results \(10 s each\):(\n  [a-zA-Z ()]+ +\d+ fps, \d+ frames over 50 ms, \d+ over 200 ms, worst \d+ ms){6}", o.Replace("\r", ""));
			Assert.Contains("[screen] Rings: spike test done, results in KSP.log", o);
		}

		[Fact]
		public void BenchWritesFourPhasesToTheLog() {
			string o = Host(Scene("coMove = true", "bench = true", "seconds = 40", "seconds = 25", "step = 0.04", "step = 0.1"));
			Assert.Matches(@"\[Rings\] bench results \(the same spot, 4 s each\):(\n  [a-z ]+ +[\d.]+ ms/frame \(\d+ fps\), plugin cpu [\d.]+ ms, \d+ rock slots){4}", o.Replace("\r", ""));
		}

		[Fact]
		public void LogsCamerasReportsAndSlowFrames() {
			Assert.Contains("[Rings] cameras (clip range each draws):\n  Camera 00: 0.30 - 1000 m, depth 0\n  Camera 01", Example.Value);
			Assert.Contains("[Rings] flight cameras besides the main one: Camera 01; ", Example.Value);
			Assert.Matches(@"\[Rings\] plugin cpu per frame [\d.]+ ms \(rocks [\d.]+\) over \d+ frames; slowest frame 300 ms", Example.Value);
			Assert.Matches(@"\[Rings\] slow frame 300 ms: the frame before had \d+ rock draws", Example.Value);
			Assert.Matches(@"\[Rings\] at Jool: 1 rings known, 1 here; field ON \(Jool, \d+ rock slots, GPU\)", Example.Value);
		}
	}
}
