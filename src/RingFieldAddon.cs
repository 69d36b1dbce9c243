/*
 * Finds the Kopernicus ring components by reflection and draws a field of rock meshes around the
 * main flight camera whenever it is near one of those rings. Update rescans the rings from time to
 * time. LateUpdate reads the hotkeys, refreshes the list of other flight cameras and calls
 * PreCull, which times Frame. Frame orients every ring, picks the nearest ring and any coplanar
 * neighbour band, and fills the shared ctx struct. It then draws through the GPU path (RocksGpu,
 * which uses DrawList when compute culling was set up) or the CPU path (Rocks), and fades or
 * restores the Kopernicus ring meshes by the camera's height off the plane. The spike test, the
 * bench, the hitch log and the 15-second stats all run on figures that PreCull collects, and the
 * first two temporarily overwrite the cfg toggles and put them back when they finish.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dordator.Rings
{
    /* Client-side ring fields.
     *
     * Kopernicus draws a ring as a flat textured disk, which shows nothing
     * once the camera is inside the ring. This fills the ring around the
     * camera with rocks instead, built by the native core or on the GPU and
     * spaced by the ring texture's own opacity strip, so the dark divisions
     * stay where the texture puts them. They sit where the ring plane really
     * is, rebuilt in double from the Kopernicus rotation model and checked
     * each frame against the drawn ring. While the camera is near the plane
     * the Kopernicus mesh is faded out so it does not cover the rocks. */
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class RingFieldAddon : MonoBehaviour
    {
        /// <summary>
        /// Loaded in Start. Its rocks, rockShadows, rockCull and meshFade flags are flipped by the
        /// hotkeys and are temporarily overwritten by the bench and the spike test, which both put
        /// them back afterwards.
        /// </summary>
        private RingSettings cfg;
        /// <summary>
        /// Lets LateUpdate log the camera list exactly once, on the first frame that has a main
        /// camera.
        /// </summary>
        private bool firstRun = true;
        private Type ringType;
        /// <summary>
        /// Looked up once in Start on ringType. Scan reads each ring's radii, body, texture, tint
        /// and mesh renderer through them.
        /// </summary>
        private FieldInfo fInner, fOuter, fBody, fTex, fColor, fMr;
        // Kopernicus Ring keeps the real plane of its rotation model here.
        private FieldInfo fTilt, fLock, fPeriod, fLan;

        /// <summary>
        /// One entry per usable Kopernicus ring, built by Scan and thrown away on the next scan. It
        /// holds the ring's geometry, its opacity strip, the plane chosen this frame, the mesh-fade
        /// bookkeeping and the counters that decide whether the rotation model is trusted.
        /// </summary>
        private sealed class RingInfo
        {
            public Component comp;
            public CelestialBody body;
            public Transform tf;
            /// <summary>
            /// Mesh-local normal (the mesh's thinnest bounds axis) and one in-plane axis, chosen in
            /// Scan; Orient turns both into world directions every frame.
            /// </summary>
            public Vector3 nLocal, xLocal;
            /// <summary>
            /// Radii in metres from the body centre, taken from the mesh vertices or from the
            /// config values when the two disagree.
            /// </summary>
            public double inner, outer;
            public byte[] strip;
            public Texture tex;
            public string name;
            /// <summary>
            /// True when the renderer hangs under the body's scaled-space transform; Scan uses this
            /// to drop same-body rings that are not placed there.
            /// </summary>
            public bool under;
            /// <summary>
            /// Per-ring seed built from the body name and the inner radius; gpuId keeps its low 16
            /// bits as a float, which holds every value from 0 to 65535 exactly.
            /// </summary>
            public ulong seed;
            public float gpuId;
            public Color tint = Color.white;
            public float dustFraction;
            public float dustMax;
            public float maxOpacity;
            public float depth;
            public Renderer mesh;
            public Material mat;
            public Shader orig;
            /// <summary>
            /// skipped means FadeMeshes decided to leave this mesh alone; faded means the
            /// Kopernicus shader's fade floats were overwritten. A non-null orig means the shader
            /// was swapped. RestoreMeshes undoes the last two.
            /// </summary>
            public bool skipped, faded;
            /// <summary>
            /// The Kopernicus shader's own fade values, saved before they are overwritten so
            /// RestoreMeshes can write them back.
            /// </summary>
            public float fadeStart, fadeStop, fadeMinAlpha;
            /// <summary>
            /// analytic is true while all four rotation fields exist and reading them has not
            /// thrown. trusted is true once the model's normal has matched the drawn one for ten
            /// frames in a row.
            /// </summary>
            public bool lockRot, analytic = true, trusted;
            public float period, lan;
            /// <summary>
            /// tilt is the Kopernicus ring rotation. rel is the renderer's rotation relative to the
            /// component, left at identity when both are the same transform.
            /// </summary>
            public Quaternion tilt = Quaternion.identity, rel = Quaternion.identity;
            /// <summary>
            /// The plane axes Frame uses this frame: the transform's own axes, the model's, or the
            /// corrected model's, as Orient decides.
            /// </summary>
            public Vector3d nNow, xNow;
            /// <summary>
            /// good counts consecutive matching frames, capped at 30; bad counts consecutive
            /// mismatches and triggers a single log line at 300.
            /// </summary>
            public int good, bad;
            /// <summary>
            /// Angle in radians between the model normal and the drawn normal; set to 9 when the
            /// model produced NaN.
            /// </summary>
            public double err;
            /// <summary>
            /// Smoothed rotation that carries the model's orientation onto the drawn transform
            /// while the model is not trusted; hasCorr says whether it holds a value yet.
            /// </summary>
            public Qd corr;
            public bool hasCorr, toldCorr;
        }

        /// <summary>
        /// Double-precision quaternion with the same x, y, z, w layout as Unity's Quaternion, so
        /// FromUnity copies it field by field.
        /// </summary>
        internal struct Qd
        {
            public double x, y, z, w;
        }

        private readonly List<RingInfo> rings = new List<RingInfo>();
        /// <summary>
        /// One strip per ring texture, kept across rescans so each texture is read back from the
        /// GPU only once per scene.
        /// </summary>
        private readonly Dictionary<Texture, byte[]> strips = new Dictionary<Texture, byte[]>();
        /// <summary>
        /// Number of rock meshes on the CPU path; each RnRock's variant indexes the per-variant
        /// lists below.
        /// </summary>
        private const int Variants = 6;
        private const int OneByOneMax = 1500;     // per-draw cap when instancing is off
        /// <summary>
        /// Rows per layer per frame on the GPU path. Each row takes three Vector4s, so each row
        /// buffer has 3 × 256 = 768 float4 elements.
        /// </summary>
        private const int MaxRows = 256;
        private const int StripPx = 512;          // the ring texture's width and its opacity strip's
        private const int BufferSets = 4;         // round-robin ComputeBuffers, so the CPU writes one the GPU has finished
        private const float FieldReach = 270000f; // distances scale with the body, so the field is specified for Saturn
        private const double TwoPi = 2.0 * Math.PI;
        private float nextScan, nextWhere, lastShownTime;
        private int scans;
        private static readonly HashSet<string> told = new HashSet<string>();
        private int lastRocks;
        private bool gpuRocks;
        private Material gpuMat;
        private MaterialPropertyBlock mpb;
        private bool dropWarned;

        /// <summary>
        /// CPU-path instance lists, one per mesh variant, split into shadow-casting and non-casting
        /// so each group needs only one draw call setting.
        /// </summary>
        private readonly List<Matrix4x4>[] mats = new List<Matrix4x4>[Variants];
        private readonly List<Matrix4x4>[] matsNoShadow = new List<Matrix4x4>[Variants];
        private readonly List<Vector4>[] tints = new List<Vector4>[Variants];
        private readonly List<Vector4>[] tintsNoShadow = new List<Vector4>[Variants];
        /// <summary>
        /// 1023 is the most instances Graphics.DrawMeshInstanced accepts in one call, so Draw
        /// copies its lists into these arrays in chunks of that size.
        /// </summary>
        private readonly Matrix4x4[] batch = new Matrix4x4[1023];
        private readonly Vector4[] batchTint = new Vector4[1023];
        /// <summary>
        /// Output buffer for the CPU path's rock list; a frame with more rocks than this warns once
        /// through dropWarned.
        /// </summary>
        private readonly RnRock[] rockBuf = new RnRock[16384];

        // Rock classes, near to far, in the design's own units (metres at the
        // fitted reference's radius): name, size range, cell, slots per cell,
        // perpendicular sigma, seed, band in/out, band grow in/out, LOD,
        // shape count, cast shadow.
        private readonly RockLayer[] layers = {
            L("giants close",40,160,2000, 1,150, 5, 0,    3000,   0,     0, 3,3, true),
            L("giants far",  40,160,2000, 1,150, 5, 3000, 14000,  0,  2500, 2,3, false),
            L("boulders close",8,70,300,  3,200, 1, 0,     600,   0,     0, 3,3, true),
            L("boulders near", 8,70,300,  3,200, 1, 600,  1500,   0,     0, 2,3, false),
            L("boulders mid",  8,70,300,  3,200, 1, 1500, 4000,   0,     0, 1,3, false),
            L("boulders far",  8,70,300,  3,200, 1, 4000, 9000,   0,  1800, 0,3, false),
            L("rocks close",  1,8,50,     4,220, 2, 0,     250,   0,     0, 2,1, true),
            L("rocks mid",    1,8,50,     4,220, 2, 250,   800,   0,     0, 1,1, false),
            L("rocks far",    1,8,50,     4,220, 2, 800,  2000,   0,   400, 0,1, false),
            L("chunks",     0.2f,1.2f,15, 4,250, 3, 0,     250,   0,    60, 1,1, false),
            L("mid points",  20,90,350,   2,200, 6, 5000,  30000, 1500, 5000, 0,1, false),
            L("far points",  15,80,1200,  2,200, 4, 25000, 90000, 3000, 30000,0,1, false),
        };

        /// <summary>
        /// Builds one RockLayer from the positional table above. perCell is set to 85% of the
        /// slots, so 3 slots give 2.55 and 4 give 3.4. Only layers whose names end in " points"
        /// become point layers, which are the "mid points" and "far points" entries. ClearRadius
        /// reads the last entry's bandOut, 90000, as the field's outer reach.
        /// </summary>
        private static RockLayer L(string name, float sMin, float sMax, float cell, int slots, float sigma,
                                     float seed, float bandIn, float bandOut, float growIn, float growOut,
                                     int lod, int variants, bool shadows)
        {
            return new RockLayer {
                name = name, sMin = sMin, sMax = sMax, cell = cell, slots = slots,
                perCell = slots * 0.85f, sigma = sigma, seed = seed,
                bandIn = bandIn, bandOut = bandOut, growIn = growIn, growOut = growOut,
                lod = lod, variants = variants, shadows = shadows,
                points = name.EndsWith(" points"),
            };
        }

        /// <summary>
        /// Per-band settings plus the GPU resources of that band: the row buffers, the per-shape
        /// append lists, the indirect arguments and a material that sets the band's render queue.
        /// </summary>
        private sealed class RockLayer
        {
            public string name;
            /// <summary>
            /// All sizes and distances here are in design units; every use multiplies them by SizeK
            /// of the body.
            /// </summary>
            public float sMin, sMax, cell, sigma, seed, perCell;
            public int slots, lod, variants;
            public float bandIn, bandOut, growIn, growOut;
            public bool shadows;
            public MaterialPropertyBlock[] mpb;
            public bool points;
            // GPU path: rows written each frame into round-robin buffers,
            // instances generated (and, with lists, culled) on the GPU.
            public readonly Vector4[] rowData = new Vector4[3 * MaxRows];
            /// <summary>
            /// Round-robin row buffers, indexed by frame count modulo BufferSets; each one holds 3
            /// × MaxRows elements of 16 bytes.
            /// </summary>
            public readonly ComputeBuffer[] bufs = new ComputeBuffer[BufferSets];
            /// <summary>
            /// The set and native output last uploaded for this layer, which the Frozen probe
            /// reuses instead of building new rows. A lastSet of -1 means nothing has been uploaded
            /// yet.
            /// </summary>
            public int lastSet = -1;
            public RnLayerOut lastOut;
            /// <summary>
            /// Element capacity of each append list, always a multiple of 4096; it only grows.
            /// </summary>
            public int cap;
            /// <summary>
            /// Fifteen uints of indirect draw arguments: five per shape for up to three shapes.
            /// </summary>
            public ComputeBuffer args;
            public Material mat;
            /// <summary>
            /// One append buffer per shape. Slots at or beyond the layer's variant count stay null.
            /// </summary>
            public readonly ComputeBuffer[] lists = new ComputeBuffer[3];
            /// <summary>
            /// lod × 4 + shape count of the arguments currently in args; when the key differs,
            /// DrawList rewrites the index counts.
            /// </summary>
            public int argsKey = -1;
        }

        /// <summary>
        /// Also sets how often Update rescans while no ring has been found yet.
        /// </summary>
        private const float SpikePhaseSeconds = 10f; // seconds per variation
        /// <summary>
        /// Diagnostic switches read in Frame and RocksGpu. The spike test uses only None, Off and
        /// Procedural; the other values change which layers, shapes, LOD or path are used.
        /// </summary>
        private enum Probe { None, Off, Frozen, Lod0, OneShape, NoShadows, Tiny, NoPoints, PointsOnly, OneBand,
                             Cpu, Procedural }
        // Where the time goes: a fixed run of settings over the same spot,
        // SpikePhaseSeconds each, with frame rate, hitch counts and the
        // worst frame.
        private readonly Probe[] SpikeSteps = { Probe.None,      Probe.Off,      Probe.Procedural,
                                                Probe.None,      Probe.Off,      Probe.Procedural };
        /// <summary>
        /// Labels that run parallel to SpikeSteps. Their count, six, sets the number of phases.
        /// </summary>
        private readonly string[] SpikeNames = {
            "all on (rock lists)", "rocks OFF", "old procedural rocks",
            "all on (rock lists)", "rocks OFF", "old procedural rocks" };
        private Probe test;
        /// <summary>
        /// -1 when no spike test is running; otherwise the index of the current phase.
        /// </summary>
        private int spikePhase = -1;
        private int spFrames;
        private int spOver50, spOver200;
        private float spT0, spWorst;
        private float spGpuWorst;
        /// <summary>
        /// The user's rocks setting captured at the start of the spike test, restored when it ends
        /// or is aborted.
        /// </summary>
        private bool spRocks;
        private bool gpuTimed, gpuTimingOff;
        private float gpuRecent, cpuRecent;
        private readonly List<string> spikeRows = new List<string>();

        private readonly FrameTiming[] timings = new FrameTiming[4];

        /// <summary>
        /// Spike-test state machine, called once per main-camera frame from PreCull. The first call
        /// of a phase only applies that phase's setting and announces it; later calls count frames,
        /// the worst frame and hitches. After SpikePhaseSeconds it writes a result row and moves
        /// on, and after the sixth phase it logs all rows. For example, 600 frames over 10 s give
        /// "60 fps".
        /// </summary>
        private void SpikeTest(float dt)
        {
            if (spikePhase < 0) return;
            float now = Time.unscaledTime;
            // Leaving the field aborts the test and puts the rocks setting and probe back at once.
            if (shown == null) { cfg.rocks = spRocks; test = Probe.None; spikePhase = -1;
                Say("spike test stopped (left the ring field)"); return; }

            // spFrames and spT0 are both zeroed at the start and between phases, which marks that
            // the next call must set up a phase rather than count.
            if (spFrames == 0 && spT0 == 0f)
            {
                test = SpikeSteps[spikePhase];
                // The Off phase forces rocks off. The other phases use the user's own setting, so
                // with rocks turned off beforehand no phase draws any.
                cfg.rocks = test != Probe.Off && spRocks;
                spT0 = now; spWorst = 0f; spGpuWorst = 0f; spOver50 = spOver200 = 0;
                Say("spike test " + (spikePhase + 1) + "/" + SpikeNames.Length + ": " + SpikeNames[spikePhase]
                    + " for " + SpikePhaseSeconds.ToString("F0") + " s");
                return;
            }
            spFrames++;
            if (dt > spWorst) spWorst = dt;
            // gpuRecent was refreshed by GpuTiming just before this call in PreCull.
            if (gpuRecent > spGpuWorst) spGpuWorst = gpuRecent;
            if (dt > 0.05f) spOver50++;
            if (dt > 0.2f) spOver200++;
            if (now - spT0 < SpikePhaseSeconds) return;

            spikeRows.Add(SpikeNames[spikePhase].PadRight(26) + (spFrames / (now - spT0)).ToString("F0") + " fps, "
                + spOver50 + " frames over 50 ms, " + spOver200 + " over 200 ms, worst " + (spWorst * 1000f).ToString("F0")
                + " ms" + (gpuTimed ? ", worst GPU frame " + spGpuWorst.ToString("F0") + " ms" : ""));
            spikePhase++;
            spFrames = 0; spT0 = 0f;
            if (spikePhase >= SpikeNames.Length)
            {
                spikePhase = -1; cfg.rocks = spRocks; test = Probe.None;
                RLog.Info("spike test results (" + SpikePhaseSeconds.ToString("F0") + " s each):\n  "
                          + string.Join("\n  ", spikeRows.ToArray()));
                Say("spike test done, results in KSP.log");
            }
        }

        /// <summary>
        /// Bound to PageDown; ignored outside a ring field and while a test is already running.
        /// </summary>
        private void StartSpikeTest()
        {
            if (shown == null) { Say("spike test: fly into a ring field first"); return; }
            if (spikePhase >= 0) return;
            spRocks = cfg.rocks;
            spikePhase = 0; spFrames = 0; spT0 = 0f;
            spikeRows.Clear();
        }

        /// <summary>
        /// Captures up to four recent frame timings and keeps the worst GPU and CPU frame times in
        /// milliseconds. gpuTimed becomes true once any GPU time is non-zero. The first exception
        /// turns timing off for the rest of the scene.
        /// </summary>
        private void GpuTiming()
        {
            if (gpuTimingOff) return;
            try
            {
                FrameTimingManager.CaptureFrameTimings();
                uint n = FrameTimingManager.GetLatestTimings((uint)timings.Length, timings);
                float worstGpu = 0f, worstCpu = 0f;
                for (int i = 0; i < (int)n; i++)
                {
                    worstGpu = Mathf.Max(worstGpu, (float)timings[i].gpuFrameTime);
                    worstCpu = Mathf.Max(worstCpu, (float)timings[i].cpuFrameTime);
                }
                gpuRecent = worstGpu;
                cpuRecent = worstCpu;
                if (worstGpu > 0f) gpuTimed = true;
            }
            catch (Exception e) { gpuTimingOff = true;
                RLog.Info("no frame timing here (" + e.GetType().Name + ")"); }
        }

        // A fixed measurement: same spot, a few seconds per setting, averaged.
        // The cost column is the plugin's own measure, wrapped around its work
        // only, so frame time spent elsewhere cannot be blamed on it.
        private readonly List<string> benchRows = new List<string>();
        private int benchPhase = -1;
        private readonly string[] BenchNames = { "everything on", "rocks off", "rock shadows off", "rock cull off" };
        private float benchStart, benchT0;
        private int benchFrames;
        private double benchCpu;
        private bool oRocks, oShadows, oCull;

        /// <summary>
        /// Runs only when the bench setting is on and the camera is inside a field. It waits 3 s,
        /// then runs four phases of 4 s each: everything on, then rocks, rock shadows and culling
        /// off one at a time. At the start of each phase it restores the saved toggles, then
        /// switches off the one that phase tests. The toggles are put back after the last phase.
        /// </summary>
        private void Bench()
        {
            if (!cfg.bench || shown == null || benchPhase >= BenchNames.Length) return;
            float now = Time.unscaledTime;
            if (benchPhase < 0)
            {
                benchPhase = 0; benchStart = now + 3f;
                oRocks = cfg.rocks; oShadows = cfg.rockShadows; oCull = cfg.rockCull;
                RLog.Info("bench: hold still inside the ring, about 30 seconds");
            }
            if (now < benchStart) return;
            if (benchFrames == 0)
            {   // settings in effect from the first counted frame of the phase
                // Restoring before switching means that each phase changes exactly one setting
                // from the user's own configuration.
                cfg.rocks = oRocks; cfg.rockShadows = oShadows; cfg.rockCull = oCull;
                if (benchPhase == 1) cfg.rocks = false;
                if (benchPhase == 2) cfg.rockShadows = false;
                if (benchPhase == 3) cfg.rockCull = false;
                benchT0 = now; benchCpu = 0;
            }
            benchFrames++;
            long d = tFrame - benchLast;                 // the frame about to run earns this much
            if (d < 0) d = tFrame;                       // first frame of the phase
            // Stopwatch ticks to milliseconds; for example, 20000 ticks at a 10 MHz frequency add
            // 2 ms.
            benchCpu += d * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            benchLast = tFrame;
            if (now - benchT0 < 4f) return;
            // Average wall time per counted frame; for example, 4.1 s over 240 frames is about
            // 17.08 ms, reported as 59 fps.
            double ms = (now - benchT0) * 1000.0 / benchFrames;
            benchRows.Add(BenchNames[benchPhase].PadRight(18) + ms.ToString("F2") + " ms/frame ("
                + (1000.0 / ms).ToString("F0") + " fps), plugin cpu "
                + (benchCpu / benchFrames).ToString("F2") + " ms, " + lastRocks + " rock slots");
            benchPhase++;
            benchFrames = 0;
            // The next phase starts counting after one second. Its settings are applied only on
            // its first counted frame, so the gap still runs with the previous phase's settings.
            benchStart = now + 1f;
            // benchPhase now equals the phase count, so the guard at the top keeps the bench from
            // running again in this scene.
            if (benchPhase >= BenchNames.Length)
            {
                cfg.rocks = oRocks; cfg.rockShadows = oShadows; cfg.rockCull = oCull;
                RLog.Info("bench results (the same spot, 4 s each):\n  " + string.Join("\n  ", benchRows.ToArray()));
            }
        }

        // Stand-ins bound to the cull kernel's outputs a layer does not use.
        private readonly ComputeBuffer[] dummy = new ComputeBuffer[3];
        /// <summary>
        /// Frustum planes of the main camera, refreshed in ListFrame and passed to the cull kernel
        /// as normal plus distance.
        /// </summary>
        private readonly Plane[] planes = new Plane[6];
        private readonly Vector4[] planes4 = new Vector4[6];
        private static readonly string[] OutNames = { "_Out0", "_Out1", "_Out2" };
        private Material rockMat;
        /// <summary>
        /// instanced records whether the rock shader keeps GPU instancing. broken stops Update and
        /// LateUpdate after a setup or frame failure. logged lets Frame log its first draw only
        /// once.
        /// </summary>
        private bool instanced, broken, logged;
        private Shader meshShader;
        /// <summary>
        /// GPU meshes indexed by [subdivision level 0 to 3, shape 0 to 2]; a layer's lod picks the
        /// row.
        /// </summary>
        private Mesh[,] gpuMesh;
        private Mesh[] rockMesh;
        private Camera cam;
        /// <summary>
        /// The ring whose field was drawn on the last frame, or null outside every field. The spike
        /// test, bench, hitch log and stats only run while it is set.
        /// </summary>
        private RingInfo shown;

        /// <summary>
        /// Each early check that fails disables the component before anything is allocated:
        /// settings, native core, Kopernicus ring type, then the rock shader. The GPU meshes and
        /// row buffers are built before SetupLists, which adds the list buffers. The pre-cull hook
        /// is registered last, once every resource it relies on exists.
        /// </summary>
        private void Start()
        {
            try
            {
                cfg = RingSettings.Load();
                if (!cfg.enabled) { RLog.Info("ring fields off in the settings"); enabled = false; return; }
                if (!Rn.Available) { RLog.Error(Rn.Error + " - ring fields off"); enabled = false; return; }
                Shader rockShader, gpuShader;

                // If more than one loaded assembly is named Kopernicus, the type from the last one
                // is kept.
                foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
                    if (la.assembly != null && la.name == "Kopernicus")
                        ringType = la.assembly.GetType("Kopernicus.Components.Ring");
                if (ringType == null) { RLog.Warn("Kopernicus ring type not found - ring fields off"); enabled = false; return; }

                // The radii, body, texture, colour and renderer are read as public fields only;
                // the rotation fields below are also searched among non-public ones.
                BindingFlags bf = BindingFlags.Public | BindingFlags.Instance;
                fInner = ringType.GetField("innerRadius", bf);
                fOuter = ringType.GetField("outerRadius", bf);
                fBody = ringType.GetField("referenceBody", bf);
                fTex = ringType.GetField("texture", bf);
                fColor = ringType.GetField("color", bf);
                fMr = ringType.GetField("ringMr", bf);
                // Kopernicus's rotation model: rotationPeriod, lockRotation,
                // longitudeOfAscendingNode from the config, and rotation, the
                // ring's tilt, built at activation. The plane is applied in its
                // Update from the reference body, so the model below restates
                // it rather than reading it back, falling back to the transform
                // only if a field is missing.
                BindingFlags af = BindingFlags.NonPublic | BindingFlags.Instance
                                  | BindingFlags.Public;
                fTilt = ringType.GetField("rotation", af);
                fLock = ringType.GetField("lockRotation", af);
                fPeriod = ringType.GetField("rotationPeriod", af);
                fLan = ringType.GetField("longitudeOfAscendingNode", af);
                if (fTilt == null || fLock == null || fPeriod == null || fLan == null)
                    RLog.Warn("Kopernicus Ring has no rotation fields, the ring plane is read from its transform");

                rockShader = RingShaders.Ring("Dordator/RingRock");
                meshShader = RingShaders.Ring("Dordator/RingMeshFade");
                // Instancing follows whichever bundle supplied the shader: true for the ring
                // bundle, and for the main bundle only if it reports that it keeps instancing.
                instanced = rockShader != null;
                if (rockShader == null) { rockShader = RingShaders.Main("Dordator/RingRock"); instanced = RingShaders.MainKeepsInstancing(); }
                if (rockShader == null || !rockShader.isSupported)
                { RLog.Error("Dordator/RingRock shader missing, ring fields off (needs Shaders/dordator-rings-windows.unity3d)"); enabled = false; return; }

                gpuShader = RingShaders.Ring("Dordator/RingRockGPU");
                // If any of these fails, gpuRocks is false and Frame uses the CPU path through
                // Rocks.
                gpuRocks = gpuShader != null && gpuShader.isSupported && SystemInfo.supportsInstancing;
                if (gpuRocks)
                {
                    gpuMat = new Material(gpuShader) { name = "DordatorRingRockGPU" };
                    // gpuMesh[v, l] gets subdivision level v and shape seed 9173 + 31 × l, that is
                    // 9173, 9204 or 9235. The CPU meshes below use the same first three seeds at
                    // the default level 3, so they match gpuMesh[3, 0..2].
                    gpuMesh = new Mesh[4, 3];
                    for (int v = 0; v < 4; v++)
                        for (int l = 0; l < 3; l++)
                            gpuMesh[v, l] = RockMesh(9173 + l * 31, v);
                    foreach (RockLayer ly in layers)
                    {
                        ly.mpb = new MaterialPropertyBlock[ly.variants];
                        for (int v = 0; v < ly.variants; v++) ly.mpb[v] = new MaterialPropertyBlock();
                        // Row buffers: 3 × MaxRows elements with a 16-byte stride, one Vector4
                        // each.
                        for (int b = 0; b < BufferSets; b++) ly.bufs[b] = new ComputeBuffer(3 * MaxRows, 16);
                    }
                    // Sets listRocks, which the log line just below reports.
                    SetupLists();
                }
                RLog.Info("native core ok, rocks " + (gpuRocks ? "on the GPU (" + layers.Length
                    + " bands" + (listRocks ? ", culled into lists" : ", procedural") + ")"
                    : instanced ? "GPU-instanced" : "drawn one by one"));
                RingNoise.Start();
                rockMat = new Material(rockShader) { name = "DordatorRingRock", enableInstancing = instanced };
                rockMesh = new Mesh[Variants];
                for (int v = 0; v < Variants; v++)
                {
                    rockMesh[v] = RockMesh(9173 + v * 31);
                    mats[v] = new List<Matrix4x4>(512);
                    tints[v] = new List<Vector4>(512);
                    matsNoShadow[v] = new List<Matrix4x4>(512);
                    tintsNoShadow[v] = new List<Vector4>(512);
                }
                mpb = new MaterialPropertyBlock();
                // Seen records which cameras pre-culled in each frame; OnDestroy removes the hook.
                Camera.onPreCull += Seen;
            }
            catch (Exception e) { RLog.Exception("setup", e); broken = true; enabled = false; }
        }

        /// <summary>
        /// Restores the Kopernicus meshes first so their materials get back their shader and fade
        /// values. It then destroys the created materials and meshes and releases every
        /// ComputeBuffer, since Unity does not free GPU buffers on its own.
        /// </summary>
        private void OnDestroy()
        {
            RestoreMeshes();
            if (rockMat != null) Destroy(rockMat);
            if (gpuMat != null) Destroy(gpuMat);
            if (rockMesh != null) foreach (Mesh m in rockMesh) if (m != null) Destroy(m);
            if (gpuMesh != null) foreach (Mesh m in gpuMesh) if (m != null) Destroy(m);
            foreach (RockLayer ly in layers)
            {
                for (int b = 0; b < BufferSets; b++)
                    if (ly.bufs[b] != null) { ly.bufs[b].Release(); ly.bufs[b] = null; }
                for (int l = 0; l < 3; l++) if (ly.lists[l] != null) { ly.lists[l].Release(); ly.lists[l] = null; }
                if (ly.args != null) { ly.args.Release(); ly.args = null; }
                if (ly.mat != null) { Destroy(ly.mat); ly.mat = null; }
            }
            for (int v = 0; v < 3; v++) if (dummy[v] != null) { dummy[v].Release(); dummy[v] = null; }
            if (listMat != null) Destroy(listMat);
            Camera.onPreCull -= Seen;
        }

        /// <summary>
        /// -100 counts as not seen, so Renders stays false until the main camera's first pre-cull.
        /// </summary>
        private int camFrame = -100;
        private Camera[] others = new Camera[0];
        private int[] othersFrame = new int[0];
        /// <summary>
        /// The last logged description of the other cameras; Others logs again only when it
        /// changes.
        /// </summary>
        private string othersSeen = "";

        /// <summary>
        /// Called for every camera's pre-cull. It stamps the current frame number for the main
        /// camera and for any camera in others.
        /// </summary>
        private void Seen(Camera k)
        {
            if (k == null) return;
            if (k == cam) camFrame = Time.frameCount;
            for (int i = 0; i < others.Length; i++) if (others[i] == k) othersFrame[i] = Time.frameCount;
        }

        // Flight cameras stay enabled whether drawing or not, so a camera
        // counts as drawing only if its pre-cull ran in the last two frames.
        private bool Renders(int lastFrame) { return Time.frameCount - lastFrame <= 2; }

        // The test harness's switch, if the harness is loaded.
        private static FieldInfo knobField;
        private static bool knobSearched;

        /// <summary>
        /// Searches the loaded assemblies once for the harness type and its static string field
        /// "off". On each call it returns that field's value, or null when the field is missing or
        /// reading it throws. Frame suppresses rocks when the value is "rocks" or "rings".
        /// </summary>
        private static string Knob()
        {
            if (!knobSearched)
            {
                knobSearched = true;
                foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
                    if (la.assembly != null && la.assembly.GetName().Name == "Dordator.AutoTest")
                    {
                        Type t = la.assembly.GetType("Dordator.AutoTest.OceanKnobs", false);
                        if (t != null) knobField = t.GetField("off", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    }
            }
            try { return knobField != null ? knobField.GetValue(null) as string : null; }
            catch (Exception) { return null; }
        }

        // Hermite smoothstep.
        private static float Smooth(float e0, float e1, float x)
        {
            // t is clamped to 0-1 first. For example, Smooth(0, 10, 5) gives 0.5 and Smooth(0, 10,
            // 2.5) gives 0.15625.
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        // How much of the sun reaches p past body b: full on the sunward side,
        // behind the body a soft edge from 0.98 to 1.04 body radii off the
        // shadow axis.
        private static float SunVisible(CelestialBody b, Vector3d p)
        {
            CelestialBody sb = RingSun.Of(b);
            // A body with no star found, or a body that is its own star, is always treated as lit.
            if (sb == null || sb == b) return 1f;
            Vector3d s = (sb.position - b.position).normalized;
            Vector3d w = p - b.position;
            // A positive projection on the sun direction means p lies on the sunward half, which
            // is always fully lit.
            double along = Vector3d.Dot(w, s);
            if (along > 0) return 1f;
            // Distance from the shadow axis. For a radius of 60000 km the result is 0 below 58800
            // km and 1 beyond 62400 km.
            double d = (w - along * s).magnitude;
            return Smooth((float)(b.Radius * 0.98), (float)(b.Radius * 1.04), (float)d);
        }

        // Size multiplier: (r/sizeRef)^scaleExp, the ratio clamped to 1-30.
        // Applied to everything a body's rock field scales, including the
        // field distances themselves: a bigger planet's ring really is bigger.
        private float SizeK(CelestialBody b)
        {
            // Bodies smaller than sizeRef clamp to a ratio of 1 and so keep factor 1; for example,
            // a body 100 times sizeRef clamps to 30 before the exponent.
            if (b == null || cfg.sizeRef <= 0) return 1f;
            return Mathf.Pow(Mathf.Clamp((float)(b.Radius / cfg.sizeRef), 1f, 30f), cfg.scaleExp);
        }

        // Reach of the outermost band, shrinking to nothing between 15 and
        // 25 km (scaled) off the plane.
        private float ClearRadius(float hz, float k)
        {
            // With k = 1 the last band reaches 90000 m. At hz = 20000 m the smoothstep is 0.5,
            // which leaves 45000 m, and from 25000 m up the reach is zero.
            float outer = layers[layers.Length - 1].bandOut * k;
            return outer * (1f - Smooth(15000f * k, 25000f * k, hz));
        }

        // Per-frame figures for the slow-frame and stats lines.
        private Vector3 lastFwd;
        private float prevTurn;
        private int prevDraws, prevSlots;
        private long tFrame, tRocks;
        private int nFrames;
        private long benchLast;
        private int slowFrames, hitchLogs;
        private int draws;
        private int lastGc = -1;
        private float nextStats, worstDt;
        private double worstPlugin;

        // How far the ship is ahead of the clock along its orbit, seconds,
        // smoothed; an estimate beyond two physics steps counts as zero.
        private double lead;

        /// <summary>
        /// Estimates how many seconds the vessel's rendered position is ahead of its orbit
        /// prediction at ut. It projects the offset onto the orbital velocity and divides by the
        /// speed squared, then smooths the result. For example, 3 m ahead at 2000 m/s is 0.0015 s.
        /// Estimates beyond two physics steps (0.04 s at 50 Hz) count as zero.
        /// </summary>
        private double ShipLead(CelestialBody b, double ut)
        {
            try
            {
                Vessel vs = FlightGlobals.ActiveVessel;
                // Zero lead when there is no active vessel, when it orbits another body, or when
                // it is packed or has no orbit.
                if (vs == null || vs.mainBody != b || vs.packed || vs.orbit == null)
                { lead = 0; return 0; }
                // KSP's orbit vectors keep y and z swapped relative to world space, so .xzy brings
                // the velocity into the same axes as GetWorldPos3D.
                Vector3d v = vs.orbit.getOrbitalVelocityAtUT(ut).xzy;
                double v2 = v.sqrMagnitude;
                // Below 1 m/s the division would blow up, so the lead is reset instead.
                if (v2 < 1.0) { lead = 0; return 0; }
                Vector3d pos = vs.GetWorldPos3D() - vs.orbit.getPositionAtUT(ut);
                double e = Vector3d.Dot(pos, v) / v2;
                double max = 2.0 * Time.fixedDeltaTime;
                if (double.IsNaN(e) || Math.Abs(e) > max) e = 0;
                // Exponential smoothing: the stored lead moves a quarter of the way toward each
                // new estimate.
                lead += 0.25 * (e - lead);
                return lead;
            }
            catch (Exception) { lead = 0; return 0; }
        }

        private RnComove co;
        private CelestialBody trackBody;
        /// <summary>
        /// Native context that Frame refills every frame; SetFrustum, CoMove and the two draw paths
        /// all read from it or write into it.
        /// </summary>
        private RnCtx ctx;

        private void Scan()
        {
            // The fade state lives in the ring entries, so the meshes are put back before the
            // entries are rebuilt.
            RestoreMeshes();
            rings.Clear();
            // FindObjectsOfTypeAll also returns prefabs and assets, so only components in a valid
            // scene are kept.
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(ringType))
            {
                try
                {
                    Component c = o as Component;
                    if (c == null || !c.gameObject.scene.IsValid()) continue;
                    CelestialBody b = fBody != null ? fBody.GetValue(c) as CelestialBody : null;
                    MeshRenderer mr = fMr != null ? fMr.GetValue(c) as MeshRenderer : null;
                    if (b == null || mr == null) continue;
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    // The referenced body is swapped for the flight scene's body of the same name,
                    // whose position and radius are what the frame uses.
                    CelestialBody real = FlightGlobals.GetBodyByName(b.bodyName);
                    if (real != null) b = real;
                    bool under = b.scaledBody != null && mr.transform.IsChildOf(b.scaledBody.transform);
                    RingInfo ri = new RingInfo { comp = c, body = b, tf = mr.transform, name = b.bodyName, under = under };
                    Mesh m = mf.sharedMesh;
                    Vector3 ext = m.bounds.extents;
                    // Index of the smallest bounds extent, which is the flat ring's normal axis.
                    // For example, extents (1, 0.01, 1) give 1, so the normal is up and the
                    // in-plane axis is right.
                    int fi = ext.x < ext.y ? (ext.x < ext.z ? 0 : 2) : (ext.y < ext.z ? 1 : 2);
                    ri.nLocal = fi == 1 ? Vector3.up : fi == 0 ? Vector3.right : Vector3.forward;
                    ri.xLocal = fi == 0 ? Vector3.up : Vector3.right;
                    double meshInner = double.MaxValue, meshOuter = 0;
                    // Radii come from the vertices only when the mesh is readable; if that fails,
                    // the sentinels are put back so the config check below replaces them.
                    if (m.isReadable && !Rn.Radii(m.vertices, ri.nLocal, out meshInner, out meshOuter)) { meshInner = double.MaxValue; meshOuter = 0; }
                    // Mesh units to world metres: the renderer's lossy x scale times the
                    // scaled-space factor.
                    double lossy = mr.transform.lossyScale.x * ScaledSpace.ScaleFactor;
                    ri.inner = meshInner * lossy; ri.outer = meshOuter * lossy;
                    double configInner = Convert.ToSingle(fInner.GetValue(c)) / 1000.0 * b.Radius;
                    double configOuter = Convert.ToSingle(fOuter.GetValue(c)) / 1000.0 * b.Radius;
                    // Config radii are read as thousandths of the body radius, so 1500 means 1.5
                    // radii. They replace the mesh values when the mesh's outer radius is off by
                    // more than 25% or its inner radius is inside half a body radius. An
                    // unreadable mesh keeps outer 0, which always fails the first test.
                    if (Math.Abs(ri.outer - configOuter) > 0.25 * configOuter || ri.inner <= b.Radius * 0.5) { ri.inner = configInner; ri.outer = configOuter; }
                    ri.analytic = fTilt != null && fLock != null && fPeriod != null && fLan != null;
                    if (ri.analytic)
                    {
                        // A field of an unexpected type throws here, and the catch around this
                        // ring skips it.
                        ri.tilt = (Quaternion)fTilt.GetValue(c);
                        ri.lockRot = (bool)fLock.GetValue(c);
                        ri.period = Convert.ToSingle(fPeriod.GetValue(c));
                        ri.lan = Convert.ToSingle(fLan.GetValue(c));
                        // The drawn renderer's node transform relative to the
                        // component's own; usually the same object.
                        if (mr.transform != c.transform)
                            ri.rel = Quaternion.Inverse(c.transform.rotation) * mr.transform.rotation;
                    }
                    Texture2D tex = fTex != null ? fTex.GetValue(c) as Texture2D : null;
                    ri.tex = tex;
                    byte[] strip = null;
                    // Read back once per distinct texture and shared by every ring that uses it.
                    if (tex != null && !strips.TryGetValue(tex, out strip)) { strip = StripCopy(tex); strips[tex] = strip; }
                    ri.strip = strip;
                    ri.tint = fColor != null ? (Color)fColor.GetValue(c) : Color.white;
                    ri.mesh = mr;
                    ri.mat = mr.sharedMaterial;
                    // Mixing the body-name hash with the inner radius in km gives two rings of the
                    // same body different seeds.
                    ri.seed = Mix(((ulong)b.bodyName.GetHashCode()) * 2654435761UL + (ulong)(ri.inner / 1000.0));
                    ri.gpuId = (float)(ri.seed & 0xffffUL);
                    // Runs before the ring is added, so the entry carries its opacity settings
                    // from the start.
                    Tune(ri);
                    // Rings whose outer radius does not exceed the inner one are dropped here but
                    // still logged below.
                    if (ri.outer > ri.inner) rings.Add(ri);
                    // told is static, so each body and inner radius pair is logged once per game
                    // session, not once per scan.
                    if (told.Add(b.bodyName + "|" + ri.inner.ToString("F0")))
                        RLog.Info(b.bodyName + " ring " + (ri.inner / 1000.0).ToString("F0") + "-" + (ri.outer / 1000.0).ToString("F0")
                            + " km (" + (ri.inner / b.Radius).ToString("F2") + "-" + (ri.outer / b.Radius).ToString("F2")
                            + " radii), strip " + (ri.strip != null ? StripPx : 0) + " px");
                }
                catch (Exception e) { RLog.Exception("ring read", e); }
            }
            // Where a body has a ring under its scaled transform, drop its rings that are not.
            HashSet<CelestialBody> live = new HashSet<CelestialBody>();
            foreach (RingInfo ri in rings) if (ri.under) live.Add(ri.body);
            // A body keeps its scaled-space rings; its other entries are removed only when at
            // least one scaled-space ring exists for it.
            rings.RemoveAll(r => !r.under && live.Contains(r.body));
        }

        /// <summary>
        /// Deterministic bit mixer made of additions, xor-shifts and multiplications, so the same
        /// input gives the same seed every session.
        /// </summary>
        private static ulong Mix(ulong z)
        {
            z += 0x9e3779b97f4a7c15UL; z = (z ^ (z >> 30)) * 0xbf58476d1ce4e5b9UL;
            z = (z ^ (z >> 27)) * 0x94d049bb133111ebUL; return z ^ (z >> 31);
        }

        /// <summary>
        /// Starts from the global settings; each tune entry whose body name matches
        /// case-insensitively then overrides the fields it sets to non-negative values, and later
        /// entries win. innerKm selects the ring with a tolerance of 5% or 5 km, whichever is
        /// larger. For example, innerKm 100 allows 95 to 105 km.
        /// </summary>
        private void Tune(RingInfo ri)
        {
            ri.dustFraction = cfg.dustFraction; ri.dustMax = cfg.dustMaxOpacity;
            ri.maxOpacity = cfg.maxOpacity; ri.depth = cfg.dustOpacity;
            foreach (RingTune t in cfg.tunes)
            {
                if (!string.Equals(t.body, ri.body.bodyName, StringComparison.OrdinalIgnoreCase)) continue;
                if (t.innerKm >= 0 && Math.Abs(ri.inner / 1000.0 - t.innerKm) > Math.Max(0.05 * t.innerKm, 5)) continue;
                if (t.dustFraction >= 0) ri.dustFraction = Mathf.Clamp01(t.dustFraction);
                if (t.dustMaxOpacity >= 0) ri.dustMax = Mathf.Clamp(t.dustMaxOpacity, 0f, 0.99f);
                if (t.maxOpacity >= 0) ri.maxOpacity = Mathf.Clamp01(t.maxOpacity);
                if (t.opticalDepth >= 0) ri.depth = Mathf.Clamp(t.opticalDepth, 0f, 5f);
            }
        }

        // One row of the rendered strip, width by one.

        private static byte[] StripCopy(Texture2D tex)
        {
            // Blits the whole texture into a 512 × 1 sRGB target and reads that row back as
            // RGBA32. The result has 4 bytes per pixel, 2048 in all. The previously active render
            // target is restored and the temporary released even if the readback throws.
            RenderTexture rt = RenderTexture.GetTemporary(StripPx, 1, 0, RenderTextureFormat.ARGB32,
                                                          RenderTextureReadWrite.sRGB);
            RenderTexture was = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                Texture2D row = new Texture2D(StripPx, 1, TextureFormat.RGBA32, false, false);
                row.ReadPixels(new Rect(0, 0, StripPx, 1), 0, 0);
                row.Apply(false);
                byte[] data = row.GetRawTextureData();
                // The temporary CPU-side texture is only needed for its raw bytes.
                UnityEngine.Object.Destroy(row);
                return data;
            }
            finally { RenderTexture.active = was; RenderTexture.ReleaseTemporary(rt); }
        }

        private void Update()
        {
            if (broken || Time.unscaledTime < nextScan) return;
            // While nothing has been found, the first few scans repeat every
            // SpikePhaseSeconds; after that every ten minutes.
            nextScan = Time.unscaledTime + ((rings.Count == 0 && scans < 6) ? SpikePhaseSeconds : 600);
            scans++;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            try { Scan(); } catch (Exception e) { RLog.Exception("scan", e); }
            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Only scans longer than 5 ms are logged.
            if (ms > 5) RLog.Info("ring scan took " + ms.ToString("F0") + " ms (" + rings.Count + " rings)");
        }

        private void LateUpdate()
        {
            // Nothing runs after a failure or before the flight camera exists.
            if (broken || FlightCamera.fetch == null) return;
            Camera main = FlightCamera.fetch.mainCamera;
            if (firstRun && main != null)
            {
                firstRun = false;
                RLog.Info("ring fields running on " + main.name);
                try
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (Camera k in Camera.allCameras)
                        if (k != null)
                            sb.Append("\n  ").Append(k.name).Append(": ").Append(k.nearClipPlane.ToString("F2"))
                              .Append(" - ").Append(k.farClipPlane.ToString("F0")).Append(" m, depth ").Append(k.depth)
                              .Append(k.enabled ? "" : ", off");
                    RLog.Info("cameras (clip range each draws):" + sb);
                }
                catch (Exception) { }
            }
            Keys();
            // The other cameras are re-read every 120 frames, or every 30 while none are known.
            if (Time.frameCount % 120 == 0 || (others.Length == 0 && Time.frameCount % 30 == 0))
                SetOthers(Others(main));
            // Runs here, in LateUpdate, so the draws it queues through Graphics.Draw* are rendered
            // in this same frame.
            PreCull(main);
        }

        /// <summary>
        /// Home, Insert, PageUp and End toggle settings; PageDown starts the spike test. Input
        /// errors are swallowed.
        /// </summary>
        private void Keys()
        {
            try
            {
                if (Input.GetKeyDown(KeyCode.Home)) Flip("rocks", ref cfg.rocks);
                if (Input.GetKeyDown(KeyCode.Insert)) Flip("rock shadows", ref cfg.rockShadows);
                if (Input.GetKeyDown(KeyCode.PageUp)) Flip("rock culling", ref cfg.rockCull);
                if (Input.GetKeyDown(KeyCode.End))
                {
                    Flip("ring mesh fade", ref cfg.meshFade);
                    // Turning the fade off restores the meshes now, whatever the camera's height.
                    if (!cfg.meshFade) RestoreMeshes();
                }
                if (Input.GetKeyDown(KeyCode.PageDown)) StartSpikeTest();
            }
            catch (Exception) { }
        }

        private void Flip(string what, ref bool v)
        {
            v = !v;
            Say(what + (v ? " on" : " OFF"));
        }

        private void Say(string s)
        {
            RLog.Info("key: " + s);
            ScreenMessages.PostScreenMessage("Rings: " + s, 2f, ScreenMessageStyle.UPPER_CENTER);
        }

        /// <summary>
        /// Collects the flight cameras other than the main one that are active and enabled. It logs
        /// their names and states only when that description changes, and returns an empty array if
        /// reading them throws.
        /// </summary>
        private Camera[] Others(Camera main)
        {
            List<Camera> found = new List<Camera>();
            try
            {
                Camera[] all = FlightCamera.fetch.cameras;
                StringBuilder sb = new StringBuilder();
                if (all != null)
                    foreach (Camera k in all)
                    {
                        if (k == null || k == main) continue;
                        sb.Append(k.name).Append(k.enabled ? "" : " (off)")
                          .Append(k.gameObject.activeInHierarchy ? "" : " (inactive)").Append("; ");
                        if (k.isActiveAndEnabled) found.Add(k);
                    }
                string seen = sb.ToString();
                if (seen != othersSeen)
                {
                    othersSeen = seen;
                    RLog.Info("flight cameras besides the main one: " + (seen.Length > 0 ? seen : "none"));
                }
            }
            catch (Exception) { }
            return found.ToArray();
        }

        /// <summary>
        /// Keeps the current arrays when the same cameras come back in the same order. Otherwise it
        /// rebuilds them, carrying over the last-seen frame of cameras that stay and giving new
        /// ones -100, which counts as not drawing.
        /// </summary>
        private void SetOthers(Camera[] now)
        {
            if (now.Length == others.Length)
            {
                bool same = true;
                for (int i = 0; i < now.Length; i++) if (now[i] != others[i]) same = false;
                if (same) return;
            }
            int[] frames = new int[now.Length];
            for (int i = 0; i < now.Length; i++)
            {
                frames[i] = -100;
                for (int j = 0; j < others.Length; j++) if (others[j] == now[i]) frames[i] = othersFrame[j];
            }
            othersFrame = frames;
            others = now;
        }

        /// <summary>
        /// Only the main flight camera outside map view draws the field; in map view the Kopernicus
        /// meshes are restored. An exception in Frame sets broken, which stops the field for the
        /// rest of the scene. The timers and diagnostics run after Frame so they see this frame's
        /// draw and slot counts.
        /// </summary>
        private void PreCull(Camera c)
        {
            if (c == null || c != FlightCamera.fetch.mainCamera || MapView.MapIsEnabled)
            {
                if (MapView.MapIsEnabled) RestoreMeshes();
                return;
            }
            cam = c;
            draws = 0;
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            try { Frame(); }
            catch (Exception e) { RLog.Exception("frame (ring fields off for this scene)", e); broken = true; }
            long spent = System.Diagnostics.Stopwatch.GetTimestamp() - t0;
            // tFrame adds up plugin ticks across frames; the stats block resets it every 15 s.
            tFrame += spent;
            double ms = spent * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (ms > worstPlugin) worstPlugin = ms;
            float dt = Time.unscaledDeltaTime;
            if (dt > worstDt) worstDt = dt;
            if (dt > 0.05f) slowFrames++;
            nFrames++;
            GpuTiming();
            Hitch(c, dt, ms);
            SpikeTest(dt);
            Bench();
            // Every 15 s it logs averages while a field is shown, then resets every counter,
            // including benchLast, so the next window starts clean.
            if (Time.unscaledTime >= nextStats && nFrames > 0)
            {
                nextStats = Time.unscaledTime + 15f;
                if (shown != null)
                    RLog.Info("plugin cpu per frame "
                        + (tFrame * 1000.0 / System.Diagnostics.Stopwatch.Frequency / nFrames).ToString("F3") + " ms (rocks "
                        + (tRocks * 1000.0 / System.Diagnostics.Stopwatch.Frequency / nFrames).ToString("F3") + ") over "
                        + nFrames + " frames; slowest frame " + (worstDt * 1000f).ToString("F0") + " ms (the plugin at most "
                        + worstPlugin.ToString("F1") + " ms), " + slowFrames + " frames over 50 ms");
                tFrame = tRocks = 0;
                nFrames = 0;
                benchLast = 0;
                worstDt = 0f;
                worstPlugin = 0;
                slowFrames = 0;
                hitchLogs = 0;
            }
        }

        /// <summary>
        /// Logs at most eight frames over 100 ms per stats window. It reports the previous frame's
        /// draws, slots and turn rate, since that frame's work is what this slow frame shows up
        /// after. It then stores this frame's figures for the next call.
        /// </summary>
        private void Hitch(Camera c, float dt, double pluginMs)
        {
            Vector3 fwd = c.transform.forward;
            // Degrees the camera's forward vector turned since the last call; zero on the first
            // call.
            float turn = lastFwd == Vector3.zero ? 0f : Vector3.Angle(lastFwd, fwd);
            lastFwd = fwd;
            int gc = GC.CollectionCount(0);
            // Generation-0 collections since the previous call, zero on the first.
            int gcRuns = lastGc < 0 ? 0 : gc - lastGc;
            lastGc = gc;
            if (dt > 0.1f && hitchLogs < 8 && shown != null)
            {
                hitchLogs++;
                RLog.Info("slow frame " + (dt * 1000f).ToString("F0") + " ms: the frame before had " + prevDraws
                    + " rock draws, " + prevSlots + " slots, camera turning " + prevTurn.ToString("F1") + " then "
                    + turn.ToString("F1") + " deg/frame, fov " + c.fieldOfView.ToString("F0") + ", managed GC runs "
                    + gcRuns + ", plugin " + pluginMs.ToString("F2") + " ms, other cameras drawn " + LiveOthers()
                    + (gpuTimed ? ", recent worst GPU frame " + gpuRecent.ToString("F1") + " ms, CPU frame "
                                  + cpuRecent.ToString("F1") + " ms" : ", no GPU timing")
                    + (cfg.rocks ? "" : " (rocks off)"));
            }
            prevDraws = draws;
            prevSlots = lastRocks;
            prevTurn = turn;
        }

        /// <summary>
        /// Counts the tracked cameras that pre-culled within the last two frames.
        /// </summary>
        private int LiveOthers()
        {
            int n = 0;
            for (int i = 0; i < others.Length; i++)
                if (others[i] != null && Renders(othersFrame[i])) n++;
            return n;
        }

        // Quaternions in double, for the ring's rotation model.
        private static Qd Conj(Qd q)
        {
            // Negating the vector part gives the inverse of a unit quaternion.
            q.x = -q.x; q.y = -q.y; q.z = -q.z;
            return q;
        }

        private static Qd Norm(Qd q)
        {
            double len = Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            // A quaternion of near-zero length becomes the identity instead of being divided by
            // about zero.
            if (len < 1e-12) { q.x = q.y = q.z = 0; q.w = 1; return q; }
            q.x /= len; q.y /= len; q.z /= len; q.w /= len;
            return q;
        }

        private static Qd Mul(Qd a, Qd b)
        {
            Qd c;
            // Hamilton product a × b; applied to a vector, it rotates by b first and then by a.
            c.x = a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y;
            c.y = a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x;
            c.z = a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w;
            c.w = a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z;
            return c;
        }

        private static Qd AboutY(double deg)
        {
            // Half of the angle in radians. For example, 90 degrees gives sin and cos of π/4, the
            // quaternion (0, 0.7071, 0, 0.7071).
            double half = deg * Math.PI / 360.0;
            Qd q;
            q.x = 0; q.y = Math.Sin(half); q.z = 0; q.w = Math.Cos(half);
            return q;
        }

        private static Qd FromUnity(Quaternion q)
        {
            Qd d;
            d.x = q.x; d.y = q.y; d.z = q.z; d.w = q.w;
            return d;
        }

        private static Vector3d Rotate(Qd q, Vector3d v)
        {
            // t = 2(q × v) and the result is v + w t + q × t, the usual expansion of q v q⁻¹; it
            // assumes q has unit length.
            double tx = 2.0 * (q.y * v.z - q.z * v.y);
            double ty = 2.0 * (q.z * v.x - q.x * v.z);
            double tz = 2.0 * (q.x * v.y - q.y * v.x);
            return new Vector3d(v.x + q.w * tx + (q.y * tz - q.z * ty),
                                v.y + q.w * ty + (q.z * tx - q.x * tz),
                                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }

        // The Kopernicus ring's rotation restated in double: the body's
        // rotation, turned back by the ring's node, the tilt, the ring's own
        // spin unless locked, then the renderer's offset from the component.
        private bool Model(RingInfo r, double ut, out Qd q)
        {
            CelestialBody b = r.body;
            // Body spin in degrees at ut; a zero rotation period makes this infinite, and the NaN
            // check at the end then rejects the model.
            double spin = b.initialRotation + 360.0 * ut / b.rotationPeriod;
            QuaternionD br = b.rotation;
            q.x = br.x; q.y = br.y; q.z = br.z; q.w = br.w;
            // Body rotation, then a turn about the ring axis by spin minus the ascending node,
            // then the ring's tilt.
            q = Mul(Mul(q, AboutY(spin - r.lan)), FromUnity(r.tilt));
            // Locked rings, and rings with a period under 0.001 in magnitude, get no spin of their
            // own.
            if (!r.lockRot && Math.Abs(r.period) >= 0.001f)
                q = Mul(q, AboutY(ut * (-360f / r.period)));
            // Normalizing keeps the repeated products at unit length before Axes rotates the local
            // axes with the result.
            q = Norm(Mul(q, FromUnity(r.rel)));
            return !double.IsNaN(q.x + q.y + q.z + q.w);
        }

        private static void Axes(RingInfo r, Qd q, out Vector3d n, out Vector3d x)
        {
            // Only the normal is normalized; Frame normalizes the in-plane axis after projecting
            // it onto the plane.
            n = Rotate(q, new Vector3d(r.nLocal.x, r.nLocal.y, r.nLocal.z)).normalized;
            x = Rotate(q, new Vector3d(r.xLocal.x, r.xLocal.y, r.xLocal.z));
        }

        // The plane from the transform, replaced by the model once it has
        // matched the drawn ring for ten frames; while it does not, the
        // model is carried onto the drawn ring by a smoothed correction.
        private void Orient(RingInfo r, double ut)
        {
            // Starts from the transform's axes, so every early return leaves the drawn plane in
            // use.
            Vector3d drawn = (Vector3d)r.tf.TransformDirection(r.nLocal).normalized;
            r.nNow = drawn;
            r.xNow = (Vector3d)r.tf.TransformDirection(r.xLocal);
            if (!r.analytic) return;
            try
            {
                Qd q;
                // A NaN model resets the trust and marks the error as 9.
                if (!Model(r, ut, out q)) { r.good = 0; r.trusted = false; r.err = 9; return; }
                Vector3d n, x;
                Axes(r, q, out n, out x);
                r.err = Math.Acos(Math.Min(1.0, Math.Max(-1.0, Vector3d.Dot(n, drawn))));
                // 0.0002 rad is about 0.011 degrees. Ten matching frames make the model trusted,
                // and the count stops at 30.
                if (r.err < 0.0002)
                {
                    r.bad = 0;
                    if (r.good < 30) r.good++;
                    r.trusted = r.good >= 10;
                }
                else
                {
                    r.good = 0;
                    r.trusted = false;
                    if (++r.bad == 300 && !r.toldCorr)
                    {
                        r.toldCorr = true;
                        RLog.Info(r.name + " ring: drawn " + r.err.ToString("E1") + " rad off the rotation model (UT "
                            + ut.ToString("F0") + "), the rocks follow the drawn ring");
                    }
                }
                // While trusted, the double-precision model replaces the transform and any
                // correction is discarded.
                if (r.trusted) { r.nNow = n; r.xNow = x; r.hasCorr = false; return; }

                // The rotation that takes the model's orientation onto the drawn transform.
                Qd c = Norm(Mul(FromUnity(r.tf.rotation), Conj(q)));
                double dot = c.x * r.corr.x + c.y * r.corr.y + c.z * r.corr.z + c.w * r.corr.w;
                // q and -q are the same rotation; flipping into the stored one's hemisphere keeps
                // the blend below from going the long way round.
                if (dot < 0) { c.x = -c.x; c.y = -c.y; c.z = -c.z; c.w = -c.w; dot = -dot; }
                // A change of more than 0.001 rad snaps the correction; smaller ones blend 10% per
                // frame and are renormalized.
                if (!r.hasCorr || 2.0 * Math.Acos(Math.Min(1.0, dot)) > 0.001) r.corr = c;
                else
                {
                    r.corr.x += 0.1 * (c.x - r.corr.x);
                    r.corr.y += 0.1 * (c.y - r.corr.y);
                    r.corr.z += 0.1 * (c.z - r.corr.z);
                    r.corr.w += 0.1 * (c.w - r.corr.w);
                    r.corr = Norm(r.corr);
                }
                r.hasCorr = true;
                Axes(r, Norm(Mul(r.corr, q)), out n, out x);
                // The corrected axes are used only within about 0.001 rad of the drawn normal;
                // otherwise the transform's axes from the top stay in place.
                if (Vector3d.Dot(n, drawn) > 0.9999995) { r.nNow = n; r.xNow = x; }
            }
            catch (Exception e)
            {
                // After any exception this ring uses its transform for the rest of the scene.
                r.analytic = false;
                RLog.Exception(r.name + " ring orientation model (reading the transform instead)", e);
            }
        }

        private static void Set(ref double x, ref double y, ref double z, Vector3d v)
        {
            x = v.x; y = v.y; z = v.z;
        }

        private void Frame()
        {
            // Each frame starts by choosing the ring the camera is in. h is the camera's height
            // along a ring's normal and rad its distance from the axis within the plane. A ring
            // qualifies when h is within the active height and rad within the field reach of the
            // band. The score adds |h| to any radial distance outside the band. For example, 500 m
            // above the plane and 100 km past the outer edge scores 100500 m, which qualifies at k
            // = 1 with a reach of 270 km.
            Vector3d camPos = (Vector3d)cam.transform.position;
            double ut = Planetarium.GetUniversalTime();
            RingInfo best = null;
            double bestR = 0, bestD = 0;
            foreach (RingInfo ri in rings)
            {
                if (ri.tf == null || ri.body == null)
                {
                    // gone with its object: rescan soon
                    if (nextScan > Time.unscaledTime + 1f) nextScan = Time.unscaledTime + 1f;
                    continue;
                }
                Orient(ri, ut);
                Vector3d n = ri.nNow;
                Vector3d rel = camPos - ri.body.position;
                double h = Vector3d.Dot(rel, n);
                double rad = (rel - h * n).magnitude;
                float k = SizeK(ri.body);
                float reach = Mathf.Max(cfg.dustRange, FieldReach) * k;
                if (Math.Abs(h) > Mathf.Max(cfg.activeHeight, FieldReach) * k
                    || rad < ri.inner - reach || rad > ri.outer + reach) continue;
                double d = Math.Abs(h) + Math.Max(0, Math.Max(ri.inner - rad, rad - ri.outer));
                if (best == null || d < bestD) { best = ri; bestR = rad; bestD = d; }
            }

            // A coplanar neighbour band of the same body, if the camera is near it.
            RingInfo partner = null;
            Vector3d nW = Vector3d.up;
            if (best != null)
            {
                nW = best.nNow;
                double partnerD = 0;
                foreach (RingInfo ri in rings)
                {
                    // Each ring was oriented once this frame in the loop above.
                    if (ri == best || ri.body != best.body || ri.tf == null || ri.body == null) continue;
                    // Rings count as coplanar when their normals agree to within 0.00005 in
                    // cosine, about 0.57 degrees; either sign of the normal is accepted.
                    if (Math.Abs(Vector3d.Dot(ri.nNow, nW)) < 0.99995) continue;
                    // Distance from the best ring's camera radius to this band; zero when that
                    // radius lies inside it.
                    double d = Math.Max(0, Math.Max(ri.inner - bestR, bestR - ri.outer));
                    if (d > Mathf.Max(cfg.dustRange, FieldReach) * SizeK(ri.body)) continue;
                    if (partner == null || d < partnerD) { partner = ri; partnerD = d; }
                }
            }

            if (Time.unscaledTime >= nextWhere)
            {
                nextWhere = Time.unscaledTime + 15f;
                Report(best, partner, camPos);
            }
            if (best == null)
            {
                // Outside every field the shown ring and slot count are cleared and the Kopernicus
                // meshes are put back.
                shown = null;
                lastRocks = 0;
                RestoreMeshes();
                return;
            }
            if (best != shown)
            {
                shown = best;
                RLog.Info("inside " + best.name + "'s ring field (R " + (bestR / 1000.0).ToString("F0") + " km)");
            }

            Vector3d ax = best.xNow;
            // The in-plane axis is projected onto the plane of nW and normalized, so ax, ay and nW
            // are orthonormal.
            ax = (ax - Vector3d.Dot(ax, nW) * nW).normalized;
            Vector3d ay = Vector3d.Cross(nW, ax);
            Vector3d camRel = camPos - best.body.position;
            double zc = Vector3d.Dot(camRel, nW);
            Vector3d inPlane = camRel - zc * nW;
            // The camera's angle around the ring axis, from ax toward ay, in the range -π to π.
            double phi = Math.Atan2(Vector3d.Dot(inPlane, ay), Vector3d.Dot(inPlane, ax));

            // Reset each frame, so without a partner every second-band field stays zero, including
            // its strip length.
            ctx = default(RnCtx);
            ctx.inner0 = best.inner;
            ctx.outer0 = best.outer;
            ctx.seed0 = best.seed;
            ctx.gpuId0 = best.gpuId;
            ctx.stripLen0 = best.strip != null ? StripPx : 0;
            if (partner != null)
            {
                ctx.inner1 = partner.inner;
                ctx.outer1 = partner.outer;
                ctx.seed1 = partner.seed;
                ctx.gpuId1 = partner.gpuId;
                ctx.stripLen1 = partner.strip != null ? StripPx : 0;
            }
            Set(ref ctx.bodyX, ref ctx.bodyY, ref ctx.bodyZ, best.body.position);
            Set(ref ctx.axX, ref ctx.axY, ref ctx.axZ, ax);
            Set(ref ctx.ayX, ref ctx.ayY, ref ctx.ayZ, ay);
            Set(ref ctx.anX, ref ctx.anY, ref ctx.anZ, nW);
            Set(ref ctx.camX, ref ctx.camY, ref ctx.camZ, camPos);
            ctx.rc = bestR;
            ctx.phiC = phi;
            ctx.zc = zc;
            // Field time is advanced by the ship's lead so the rocks match where the ship is
            // actually drawn.
            ctx.ut = ut + ShipLead(best.body, ut);
            ctx.gm = best.body.gravParameter;
            ctx.sense = Vector3d.Dot(nW, Vector3d.down) >= 0 ? 1.0 : -1.0;
            // Inverse rotation angle in degrees converted to radians and wrapped; for example, 450
            // degrees gives 7.854, which wraps to 1.571.
            ctx.frameRot = Planetarium.InverseRotAngle * (Math.PI / 180.0) % TwoPi;
            ctx.density = cfg.rockDensity;
            ctx.thickness = cfg.rockThickness;
            ctx.sizeScale = cfg.sizeScale;
            ctx.instanced = instanced ? 1 : 0;
            ctx.shadows = cfg.rockShadows ? 1 : 0;
            // CoMove reads ctx.sense and ctx.frameRot, so it has to run after those are set.
            ctx.fieldOffset = CoMove(best, nW, ax, ay, ut);

            string knob = Knob();
            bool rocksOn = cfg.rocks && knob != "rocks" && knob != "rings";
            long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
            double lo = partner != null ? Math.Min(best.inner, partner.inner) : best.inner;
            double hi = partner != null ? Math.Max(best.outer, partner.outer) : best.outer;
            // The main camera counts as drawing only if it pre-culled within the last two frames.
            bool camDraws = Renders(camFrame);
            // The Cpu probe sends the frame down the CPU path even when the GPU path is available.
            if (gpuRocks && test != Probe.Cpu)
            {
                if (rocksOn && camDraws) RocksGpu(best, partner, nW, inPlane, camPos);
                else lastRocks = 0;
            }
            else
            {
                // The CPU path's height band is 9000 + 640 × thickness metres, so thickness 10
                // gives 15400 m. The camera radius must also lie within 9 km of the combined band.
                // These limits are not multiplied by SizeK.
                double band = 9000.0 + 640.0 * cfg.rockThickness;
                if (rocksOn && camDraws && Math.Abs(zc) < band && bestR > lo - 9000.0 && bestR < hi + 9000.0)
                    Rocks(best, partner);
                else lastRocks = 0;
            }
            tRocks += System.Diagnostics.Stopwatch.GetTimestamp() - t0;

            // A wider band to stop fading than to start, so the edge does not flicker.
            float size = SizeK(best.body);
            bool fading = false;
            foreach (RingInfo ri in rings)
                if (ri.orig != null || ri.faded) { fading = true; break; }
            // At k = 1 fading starts below 22 km from the plane and, once any mesh is faded, keeps
            // going until 26 km.
            if (Math.Abs(zc) < (fading ? 26000f : 22000f) * size) FadeMeshes(best);
            else RestoreMeshes();

            if (!logged)
            {
                logged = true;
                RLog.Info("ring field drawing (rocks " + cfg.rocks + ")");
            }
        }

        // Fades the Kopernicus ring meshes of the body near the plane: the
        // Kopernicus ring shader through its own fade settings, an unlit one
        // by swapping in the mesh fade shader; anything else is left alone.
        private void FadeMeshes(RingInfo best)
        {
            // Only rings of the shown body are touched, each once until restored. A skipped ring
            // stays skipped until a rescan builds a new entry.
            if (!cfg.meshFade || meshShader == null) { RestoreMeshes(); return; }
            float k = SizeK(best.body);
            foreach (RingInfo ri in rings)
            {
                if (ri.body != best.body || ri.mat == null || ri.mesh == null || ri.orig != null || ri.faded || ri.skipped)
                    continue;
                try
                {
                    Shader sh = ri.mat.shader;
                    if (sh == null || !ri.mat.HasProperty("_MainTex") || ri.mat.GetTexture("_MainTex") == null)
                    {
                        ri.skipped = true;
                        RLog.Info(ri.name + " ring mesh (shader " + (sh != null ? sh.name : "none")
                            + ") has no _MainTex texture to carry over, left as Kopernicus draws it");
                        continue;
                    }
                    if (sh.name == "Kopernicus/Rings")
                    {
                        // The Kopernicus shader's fade distances are in scaled space, so the metre
                        // values are divided by the scale factor. The mesh fades out between 20000
                        // × k and 2000 × k metres, down to zero alpha.
                        float scale = (float)ScaledSpace.ScaleFactor;
                        ri.fadeStart = ri.mat.GetFloat("fadeoutStartDistance");
                        ri.fadeStop = ri.mat.GetFloat("fadeoutStopDistance");
                        ri.fadeMinAlpha = ri.mat.GetFloat("fadeoutMinAlpha");
                        ri.mat.SetFloat("fadeoutStartDistance", 20000f * k / scale);
                        ri.mat.SetFloat("fadeoutStopDistance", 2000f * k / scale);
                        ri.mat.SetFloat("fadeoutMinAlpha", 0f);
                        ri.faded = true;
                        continue;
                    }
                    if (sh.name != "Unlit/Transparent")
                    {
                        ri.skipped = true;
                        RLog.Info(ri.name + " ring mesh uses " + sh.name + " (lit), left as Kopernicus draws it");
                        continue;
                    }
                    // orig marks the swap, so RestoreMeshes puts this shader back.
                    ri.orig = sh;
                    ri.mat.shader = meshShader;
                    ri.mat.SetFloat("_Fade", 1f);
                    // Passes the near and far fade distances in metres, the scale factor, and 1.
                    ri.mat.SetVector("_Far", new Vector4(2000f * k, 20000f * k, (float)ScaledSpace.ScaleFactor, 1f));
                }
                catch (Exception e)
                {
                    // Any failure turns the fade off in the settings and restores every mesh; End
                    // turns it back on.
                    RLog.Exception("ring mesh fade (turned off)", e);
                    cfg.meshFade = false;
                    RestoreMeshes();
                    return;
                }
            }
        }

        /// <summary>
        /// Undoes both kinds of fade on every known ring. The flags are cleared before the material
        /// is touched and errors are swallowed, so a destroyed material neither blocks the other
        /// rings nor gets retried.
        /// </summary>
        private void RestoreMeshes()
        {
            foreach (RingInfo ri in rings)
            {
                if (ri.faded)
                {
                    ri.faded = false;
                    try
                    {
                        if (ri.mat != null)
                        {
                            ri.mat.SetFloat("fadeoutStartDistance", ri.fadeStart);
                            ri.mat.SetFloat("fadeoutStopDistance", ri.fadeStop);
                            ri.mat.SetFloat("fadeoutMinAlpha", ri.fadeMinAlpha);
                        }
                    }
                    catch (Exception) { }
                }
                if (ri.orig == null) continue;
                try { if (ri.mat != null) ri.mat.shader = ri.orig; }
                catch (Exception) { }
                ri.orig = null;
            }
        }

        /// <summary>
        /// Called every 15 s from Frame. It logs the warp state, the reference frame and the ship's
        /// lead, then one summary line, then the camera's height and axis distance for each ring of
        /// the current main body.
        /// </summary>
        private void Report(RingInfo best, RingInfo partner, Vector3d camPos)
        {
            CelestialBody here = FlightGlobals.currentMainBody;
            int count = 0;
            foreach (RingInfo ri in rings) if (ri.body == here) count++;
            RLog.Info("warp x" + TimeWarp.CurrentRate.ToString("F0")
                + (TimeWarp.WarpMode == TimeWarp.Modes.LOW ? " physics" : " rails")
                + ", rotating frame " + FlightGlobals.RefFrameIsRotating + ", inverse rot angle "
                + Planetarium.InverseRotAngle.ToString("F3") + " deg, UT " + Planetarium.GetUniversalTime().ToString("F2")
                + ", ship ahead of the clock " + (lead * 1000.0).ToString("F1") + " ms (physics step "
                + (Time.fixedDeltaTime * 1000f).ToString("F0") + " ms)");
            RLog.Info("at " + (here != null ? here.bodyName : "?") + ": " + rings.Count + " rings known, " + count + " here; "
                + (best != null
                    ? "field ON (" + best.name + (partner != null ? " + neighbour band" : "") + ", " + lastRocks
                      + (gpuRocks ? " rock slots, GPU)" : " rocks, " + (instanced ? "instanced" : "one by one") + ")")
                    : "no field here")
                + (best != null && cfg.coMove
                    ? "; co-move: ship " + co.lastAv.ToString("F0") + " m/s about the ring axis, lane vs ship "
                      + co.lastRel.ToString("F1") + " m/s, bias " + co.coBias.ToString("E2") + " rad/s"
                    : ""));
            foreach (RingInfo ri in rings)
            {
                if (ri.tf == null || ri.body == null || ri.body != here) continue;
                Vector3d n = ri.nNow;
                Vector3d rel = camPos - ri.body.position;
                double h = Vector3d.Dot(rel, n);
                double rad = (rel - h * n).magnitude;
                RLog.Info("camera vs " + ri.name + " ring "
                    + (ri.analytic
                        ? ri.trusted
                            ? "plane rebuilt in double (matches the transform to " + ri.err.ToString("E1") + " rad), "
                            : "plane rebuilt in double, corrected this frame to the drawn ring (" + ri.err.ToString("E1") + " rad off the model), "
                        : "plane from the transform, ")
                    + (ri.inner / 1000.0).ToString("F0") + "-" + (ri.outer / 1000.0).ToString("F0") + " km: "
                    + (h / 1000.0).ToString("F1") + " km off the plane, " + (rad / 1000.0).ToString("F0") + " km from the axis");
            }
        }

        // The field's offset along the ring, kept by the native core so the
        // rocks move with the ship's lane; reset after a body change or a
        // gap of more than five seconds.
        private double CoMove(RingInfo r, Vector3d nW, Vector3d xW, Vector3d yW, double ut)
        {
            float now = Time.unscaledTime;
            // The tracking restarts when the body changes or when no field was shown for more than
            // five seconds.
            if (trackBody != r.body || now - lastShownTime > 5f)
            {
                trackBody = r.body;
                Rn.ComoveReset(ref co, xW, ut);
            }
            lastShownTime = now;
            Vessel vs = FlightGlobals.ActiveVessel;
            // A ship around another body is not used; its position is passed as zero with hasShip
            // 0.
            bool hasShip = vs != null && vs.mainBody == r.body;
            Vector3d ship = hasShip ? vs.GetWorldPos3D() - r.body.position : Vector3d.zero;
            RnComoveIn inp = new RnComoveIn
            {
                ut = ut,
                gm = r.body.gravParameter,
                sense = ctx.sense,
                frameRot = ctx.frameRot,
                seconds = cfg.coMoveSeconds,
                coMove = cfg.coMove ? 1 : 0,
                hasShip = hasShip ? 1 : 0,
            };
            Set(ref inp.nX, ref inp.nY, ref inp.nZ, nW);
            Set(ref inp.xX, ref inp.xY, ref inp.xZ, xW);
            Set(ref inp.yX, ref inp.yY, ref inp.yZ, yW);
            Set(ref inp.shipX, ref inp.shipY, ref inp.shipZ, ship);
            // The returned value becomes ctx.fieldOffset.
            return Rn.ComoveUpdate(ref co, ref inp);
        }

        // CPU path: the native core lists the rocks, drawn instanced or one by one.
        private void Rocks(RingInfo r, RingInfo r2)
        {
            // The per-variant lists are emptied every call because they are refilled from scratch
            // below.
            for (int v = 0; v < Variants; v++)
            {
                mats[v].Clear();
                tints[v].Clear();
                matsNoShadow[v].Clear();
                tintsNoShadow[v].Clear();
            }
            int dropped;
            // The loop below reads the first n entries of rockBuf; a non-zero dropped count is
            // warned about once per scene.
            int n = Rn.Rocks(ref ctx, r.strip, r2 != null ? r2.strip : null, rockBuf, out dropped);
            if (dropped > 0 && !dropWarned)
            {
                dropWarned = true;
                RLog.Warn(dropped + " rocks did not fit the " + rockBuf.Length + " slot buffer this frame");
            }
            for (int i = 0; i < n; i++)
            {
                RnRock rock = rockBuf[i];
                Matrix4x4 m = Matrix4x4.TRS(new Vector3(rock.px, rock.py, rock.pz),
                                            new Quaternion(rock.qx, rock.qy, rock.qz, rock.qw),
                                            new Vector3(rock.sx, rock.sy, rock.sz));
                Vector4 tint = new Vector4(rock.tr, rock.tg, rock.tb, rock.ta);
                // Each rock's shadow flag decides which list pair it joins, so shadow casting is
                // set per draw call.
                if (rock.shadow != 0) { mats[rock.variant].Add(m); tints[rock.variant].Add(tint); }
                else { matsNoShadow[rock.variant].Add(m); tintsNoShadow[rock.variant].Add(tint); }
            }
            rockMat.SetTexture("_Detail", RingNoise.Tex);
            lastRocks = 0;
            // On the one-by-one path all variants share the 1500-draw budget, so earlier variants
            // and shadow casters are drawn first.
            int budget = OneByOneMax;
            for (int v = 0; v < Variants; v++)
            {
                if (instanced)
                {
                    Draw(rockMesh[v], mats[v], tints[v], ShadowCastingMode.On);
                    Draw(rockMesh[v], matsNoShadow[v], tintsNoShadow[v], ShadowCastingMode.Off);
                }
                else
                {
                    DrawEach(rockMesh[v], mats[v], tints[v], ShadowCastingMode.On, ref budget);
                    DrawEach(rockMesh[v], matsNoShadow[v], tintsNoShadow[v], ShadowCastingMode.Off, ref budget);
                }
            }
        }

        /// <summary>
        /// Needs both the list material shader and the cull compute shader, plus compute support.
        /// Any missing piece or exception leaves listRocks false, and RocksGpu then draws
        /// procedurally.
        /// </summary>
        private void SetupLists()
        {
            try
            {
                Shader s = RingShaders.Ring("Dordator/RingRockList");
                cull = RingShaders.Compute("DordatorRingRockCull");
                if (s == null || cull == null)
                { RLog.Info("shader bundle has no rock lists (older bundle), rocks drawn procedurally"); return; }
                if (!SystemInfo.supportsComputeShaders || !s.isSupported)
                { RLog.Info("no compute shaders here, rocks drawn procedurally"); return; }
                kernel = cull.FindKernel("Cull");
                listMat = new Material(s) { name = "DordatorRingRockList" };
                // One material per layer, queued by band start, bigger rocks
                // first within the same start.
                int[] order = new int[layers.Length];
                for (int i = 0; i < order.Length; i++) order[i] = i;
                // Materials are ordered by band start, and by larger maximum size within one
                // start. With the table above this gives giants close, boulders close, rocks close
                // and chunks first, and far points last, at queues 2000 to 2011.
                Array.Sort(order, (a, b) => layers[a].bandIn != layers[b].bandIn
                    ? layers[a].bandIn.CompareTo(layers[b].bandIn) : layers[b].sMax.CompareTo(layers[a].sMax));
                for (int i = 0; i < order.Length; i++)
                {
                    RockLayer ly = layers[order[i]];
                    ly.mat = new Material(s) { name = "DordatorRingRockList " + ly.name, renderQueue = 2000 + i };
                }
                for (int i = 0; i < 3; i++)
                    dummy[i] = new ComputeBuffer(1, RockOutStride, ComputeBufferType.Append);
                foreach (RockLayer ly in layers)
                    ly.args = new ComputeBuffer(15, 4, ComputeBufferType.IndirectArguments);
                listRocks = true;
            }
            catch (Exception e) { RLog.Exception("rock lists (drawn procedurally instead)", e); listRocks = false; }
        }

        private bool listRocks;
        private ComputeShader cull;
        private int kernel;

        /// <summary>
        /// Byte size of one culled instance in the append lists; the list buffers and dummies are
        /// all created with this stride.
        /// </summary>
        private const int RockOutStride = 88;
        private Material listMat;
        /// <summary>
        /// Recomputed in RocksGpu each frame from the sun's HDR colour, then handed to the list
        /// draws.
        /// </summary>
        private float albCap = 0.45f;
        private Vector4 shAxN, shShine, shPoint, shFill, shSunDir;
        private readonly uint[] argsData = new uint[15];

        // Per-frame inputs of the cull kernel, taken from what the GPU
        // material was just given, plus the camera's frustum.
        private void ListFrame(Vector3d camPos)
        {
            // Reads back the vectors RocksGpu has just set on gpuMat, so it must run after those
            // SetVector calls and before DrawList.
            shAxN = gpuMat.GetVector("_AxN");
            shShine = gpuMat.GetVector("_Shine");
            shPoint = gpuMat.GetVector("_PointLight");
            shFill = gpuMat.GetVector("_SunFill");
            shSunDir = gpuMat.GetVector("_SunDirW");
            cull.SetVector("_AxR", gpuMat.GetVector("_AxR"));
            cull.SetVector("_AxA", gpuMat.GetVector("_AxA"));
            cull.SetVector("_AxN", shAxN);
            cull.SetVector("_Origin", gpuMat.GetVector("_Origin"));
            cull.SetVector("_PixelScale", gpuMat.GetVector("_PixelScale"));
            cull.SetVector("_CamPos", new Vector4((float)camPos.x, (float)camPos.y, (float)camPos.z, 0f));
            GeometryUtility.CalculateFrustumPlanes(cam, planes);
            for (int i = 0; i < 6; i++)
                planes4[i] = new Vector4(planes[i].normal.x, planes[i].normal.y, planes[i].normal.z, planes[i].distance);
            cull.SetVectorArray("_Planes", planes4);
        }

        // Culls one layer's instances into a list per shape and draws each
        // list indirectly, for the main camera and any other one drawing.
        private void DrawList(RockLayer ly, ComputeBuffer rows, RnLayerOut o, float k, float sz, int nv, int lod,
                              bool viewCull, Bounds bb, ShadowCastingMode sh)
        {
            // Expected instances per shape with 20% headroom, plus MaxRows. For example, 30000
            // instances over 3 shapes give 12000 + 256 = 12256, rounded up to 16384.
            int need = (int)((float)o.count / nv * 1.2f) + MaxRows;
            if (ly.lists[0] == null || need > ly.cap)
            {
                int cap = (need + 4095) / 4096 * 4096;
                for (int i = 0; i < 3; i++)
                {
                    if (ly.lists[i] != null) ly.lists[i].Release();
                    ly.lists[i] = null;
                }
                for (int i = 0; i < ly.variants; i++)
                    ly.lists[i] = new ComputeBuffer(cap, RockOutStride, ComputeBufferType.Append);
                ly.cap = cap;
            }
            // The shape count is at most 3, so lod × 4 + nv is distinct for each LOD and
            // shape-count pair.
            int key = lod * 4 + nv;
            if (ly.argsKey != key)
            {
                for (int i = 0; i < 3; i++)
                {
                    Mesh m = gpuMesh[lod, Math.Min(i, 2)];
                    // Per shape, five uints: index count, instance count (written later by
                    // CopyCount), start index, base vertex and start instance.
                    argsData[i * 5] = m.GetIndexCount(0);
                    argsData[i * 5 + 1] = 0;
                    argsData[i * 5 + 2] = m.GetIndexStart(0);
                    argsData[i * 5 + 3] = m.GetBaseVertex(0);
                    argsData[i * 5 + 4] = 0;
                }
                ly.args.SetData(argsData);
                ly.argsKey = key;
            }
            cull.SetBuffer(kernel, "_Rows", rows);
            cull.SetVector("_Layout", new Vector4(o.cellsPerRow, ly.slots, o.rows, ly.cell * k));
            cull.SetVector("_Class", new Vector4(ly.sMin * k * sz, ly.sMax * k * sz, o.sigma, ly.seed));
            cull.SetVector("_Band", new Vector4(ly.bandIn * k, o.bandOut, ly.growIn * k, o.growOut));
            // The cull kernel gets shape index 0 and the shape count; the procedural path instead
            // passes each shape's own index.
            cull.SetVector("_Variant", new Vector4(0f, nv, 0f, 0f));
            cull.SetVector("_Cull", new Vector4(viewCull ? 1f : 0f, o.count, 0f, 0f));
            for (int i = 0; i < 3; i++)
            {
                // Shapes beyond nv are bound to dummies; the counters of the used lists are reset
                // before every dispatch.
                ComputeBuffer outBuf = i < nv ? ly.lists[i] : dummy[i];
                if (i < nv) outBuf.SetCounterValue(0);
                cull.SetBuffer(kernel, OutNames[i], outBuf);
            }
            // One thread per instance in groups of 64; for example, 1000 instances need 16 groups.
            cull.Dispatch(kernel, (o.count + 63) / 64, 1, 1);
            for (int v = 0; v < nv; v++)
            {
                // Copies each list's append count into the instance-count slot of that shape's
                // five-uint block: byte 4 of a 20-byte block.
                ComputeBuffer.CopyCount(ly.lists[v], ly.args, v * 20 + 4);
                MaterialPropertyBlock p = ly.mpb[v];
                p.SetBuffer("_Inst", ly.lists[v]);
                p.SetFloat("_Cap", ly.cap);
                p.SetFloat("_AlbCap", albCap);
                p.SetVector("_AxN", shAxN);
                p.SetVector("_Shine", shShine);
                p.SetVector("_PointLight", shPoint);
                p.SetVector("_SunFill", shFill);
                p.SetVector("_SunDirW", shSunDir);
                Material mat = ly.mat != null ? ly.mat : listMat;
                Texture3D noise = RingNoise.Tex;
                // The noise texture is set on the material only when it has changed.
                if (noise != null && mat.GetTexture("_Detail") != noise) mat.SetTexture("_Detail", noise);
                // The main camera draws with the band's shadow mode and receives shadows; other
                // cameras draw the same lists without casting or receiving.
                Graphics.DrawMeshInstancedIndirect(gpuMesh[lod, v], 0, mat, bb, ly.args, v * 20, p, sh, true, 0, cam,
                                                   LightProbeUsage.Off, null);
                draws++;
                for (int i = 0; i < others.Length; i++)
                {
                    if (others[i] == null || !Renders(othersFrame[i])) continue;
                    Graphics.DrawMeshInstancedIndirect(gpuMesh[lod, v], 0, mat, bb, ly.args, v * 20, p, ShadowCastingMode.Off,
                                                       false, 0, others[i], LightProbeUsage.Off, null);
                    draws++;
                }
            }
        }

        // GPU path: the native core writes each layer's rows, the GPU builds
        // the instances from them, culled into lists where available.
        private void RocksGpu(RingInfo r, RingInfo r2, Vector3d nW, Vector3d pl, Vector3d camPos)
        {
            lastRocks = 0;
            // axR points from the ring axis toward the camera within the plane, axA runs along the
            // ring, and origin is the camera's foot on the plane.
            Vector3d axR = pl.normalized;
            Vector3d axA = Vector3d.Cross(nW, axR);
            Vector3d origin = camPos - ctx.zc * nW;
            gpuMat.SetVector("_AxR", new Vector4((float)axR.x, (float)axR.y, (float)axR.z, 0f));
            gpuMat.SetVector("_AxA", new Vector4((float)axA.x, (float)axA.y, (float)axA.z, 0f));
            gpuMat.SetVector("_AxN", new Vector4((float)nW.x, (float)nW.y, (float)nW.z, 0f));
            // w carries ut modulo 3600 so it stays small enough for float; for example, ut
            // 10000000.5 becomes 2800.5.
            gpuMat.SetVector("_Origin", new Vector4((float)origin.x, (float)origin.y, (float)origin.z, (float)(ctx.ut % 3600.0)));
            gpuMat.SetTexture("_Detail", RingNoise.Tex);
            // Screen pixels per radian at the centre; for example, 1080 px at a 60-degree field of
            // view gives about 935.
            float pxPerRad = cam.pixelHeight / (2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
            SetFrustum(axR, axA, nW, pxPerRad);
            gpuMat.SetVector("_PixelScale", new Vector4(pxPerRad, 1.6f, 0.15f, 0f));

            Light sun = RingSun.Light;
            Color col = sun != null ? sun.color : Color.white;
            float inten = sun != null ? Mathf.Min(sun.intensity, 2f) : 1f;
            Color hdr = sun != null ? sun.color * sun.intensity : Color.white;
            // 0.5 over the brightest HDR channel, clamped to 0.1-0.45: a peak of 2 gives 0.25, and
            // any peak of 1 or less gives the 0.45 cap.
            albCap = Mathf.Clamp(0.5f / Mathf.Max(1f, Mathf.Max(hdr.r, Mathf.Max(hdr.g, hdr.b))), 0.1f, 0.45f);
            float vis = SunVisible(r.body, camPos);
            // At intensity 1 these are 0.08, 0.22 and 0 fill; at 0.3 they floor at 0.07 and 0.2
            // with a fill of 0.35. All of them are then scaled by how much of the sun reaches the
            // camera.
            float shine = Mathf.Max(0.08f * inten, 0.07f) * vis;
            float point = Mathf.Max(0.22f * inten, 0.2f) * vis;
            float fill = Mathf.Max(0f, 0.65f - inten) * vis;
            gpuMat.SetVector("_Shine", new Vector4(col.r * shine, col.g * shine, col.b * shine, 0f));
            gpuMat.SetVector("_PointLight", new Vector4(col.r * point, col.g * point, col.b * point, 0f));
            gpuMat.SetVector("_SunFill", new Vector4(col.r * fill, col.g * fill, col.b * fill, 0f));
            CelestialBody star = RingSun.Of(r.body);
            Vector3d sunDir = star != null ? (star.position - camPos).normalized : Vector3d.up;
            gpuMat.SetVector("_SunDirW", new Vector4((float)sunDir.x, (float)sunDir.y, (float)sunDir.z, 0f));

            // Lists are used only when SetupLists succeeded and the Procedural probe is not
            // forcing the older path.
            bool lists = listRocks && test != Probe.Procedural;
            if (lists) ListFrame(camPos);
            float sz = cfg.sizeScale;
            float k = SizeK(r.body);
            float hz = (float)Math.Abs(ctx.zc);
            float clear = ClearRadius(hz, k);
            byte[] strip = r.strip;
            byte[] strip2 = r2 != null ? r2.strip : null;
            // Round-robin set for this frame, 0 to 3, so the row buffer written now is not one
            // written on the previous three frames.
            int set = Time.frameCount % BufferSets;
            if (test == Probe.Tiny) sz *= 0.05f;

            foreach (RockLayer ly in layers)
            {
                bool pts = ly.points;
                if (test == Probe.NoPoints && pts) continue;
                if (test == Probe.PointsOnly && !pts) continue;
                if (test == Probe.OneBand && ly != layers[0]) continue;

                // The layer's design values scaled by k. Culling is asked for only on layers that
                // do not cast shadows while rock shadows are on, and point layers get one cell of
                // padding instead of two.
                RnLayer lay = new RnLayer
                {
                    slots = ly.slots,
                    lod = ly.lod,
                    sMin = ly.sMin * k,
                    sMax = ly.sMax * k,
                    cell = ly.cell * k,
                    sigma = ly.sigma,
                    seed = ly.seed,
                    perCell = ly.perCell,
                    bandIn = ly.bandIn * k,
                    bandOut = ly.bandOut * k,
                    growIn = ly.growIn * k,
                    growOut = ly.growOut * k,
                    cull = cfg.rockCull && !(ly.shadows && cfg.rockShadows) ? 1 : 0,
                    padCells = pts ? 1 : 2,
                };

                RnLayerOut o;
                ComputeBuffer rows;
                // The Frozen probe reuses the last uploaded rows and buffer, and skips layers that
                // had none.
                if (test == Probe.Frozen && ly.lastSet >= 0)
                {
                    o = ly.lastOut;
                    rows = ly.bufs[ly.lastSet];
                    if (o.rows == 0) continue;
                }
                else
                {
                    // A failed or empty build zeroes the saved row count, so a later Frozen frame
                    // skips this layer.
                    bool got = Rn.GpuRows(ref ctx, strip, strip2, ref lay, clear, ly.rowData, MaxRows, out o) && o.rows > 0;
                    ly.lastOut = o;
                    ly.lastOut.rows = got ? o.rows : 0;
                    ly.lastSet = set;
                    if (!got) continue;
                    rows = ly.bufs[set];
                    rows.SetData(ly.rowData, 0, 0, 3 * o.rows);
                }

                // Cube centred on the camera, 2 × range + 8 × sigma + 1000 metres across, used as
                // the draw bounds.
                Bounds bb = new Bounds((Vector3)camPos, Vector3.one * (float)(2.0 * o.range + 8.0 * o.sigma + 1000.0));
                ShadowCastingMode sh = ly.shadows && cfg.rockShadows && test != Probe.NoShadows
                    ? ShadowCastingMode.On : ShadowCastingMode.Off;
                int nv = test == Probe.OneShape ? 1 : ly.variants;
                int lod = test == Probe.Lod0 ? 0 : ly.lod;
                if (lists)
                {
                    // View culling is used only when the band casts no shadows and no other camera
                    // is drawing, since those would otherwise miss rocks culled against the main
                    // frustum.
                    bool viewCull = cfg.rockCull && sh == ShadowCastingMode.Off && LiveOthers() == 0;
                    DrawList(ly, rows, o, k, sz, nv, lod, viewCull, bb, sh);
                    // Counts instance slots handed to the GPU, not rocks that survive culling.
                    lastRocks += o.count;
                    continue;
                }
                for (int v = 0; v < nv; v++)
                {
                    MaterialPropertyBlock p = ly.mpb[v];
                    p.SetBuffer("_Rows", rows);
                    p.SetVector("_Layout", new Vector4(o.cellsPerRow, ly.slots, o.rows, ly.cell * k));
                    p.SetVector("_Class", new Vector4(ly.sMin * k * sz, ly.sMax * k * sz, o.sigma, ly.seed));
                    p.SetVector("_Band", new Vector4(ly.bandIn * k, o.bandOut, ly.growIn * k, o.growOut));
                    p.SetVector("_Variant", new Vector4(v, nv, 0f, 0f));
                    Graphics.DrawMeshInstancedProcedural(gpuMesh[lod, v], 0, gpuMat, bb, o.count, p, sh, true, 0, cam,
                                                         LightProbeUsage.Off, null);
                    draws++;
                    for (int i = 0; i < others.Length; i++)
                    {
                        if (others[i] == null || !Renders(othersFrame[i])) continue;
                        Graphics.DrawMeshInstancedProcedural(gpuMesh[lod, v], 0, gpuMat, bb, o.count, p, ShadowCastingMode.Off,
                                                             false, 0, others[i], LightProbeUsage.Off, null);
                        draws++;
                    }
                }
                lastRocks += o.count;
            }
        }

        // The camera's axes in the ring frame, and its view cone slightly widened.
        private void SetFrustum(Vector3d axR, Vector3d axA, Vector3d nW, float pxPerRad)
        {
            // Writes the camera's forward, right and up vectors as components along axR, axA and
            // nW into ctx. The half-angle tangent is widened by 3%, and the horizontal tangent is
            // that times the aspect ratio.
            Transform t = cam.transform;
            Vector3d f = (Vector3d)t.forward;
            Vector3d rt = (Vector3d)t.right;
            Vector3d up = (Vector3d)t.up;
            ctx.fx = Vector3d.Dot(f, axR);
            ctx.fy = Vector3d.Dot(f, axA);
            ctx.fz = Vector3d.Dot(f, nW);
            ctx.rx = Vector3d.Dot(rt, axR);
            ctx.ry = Vector3d.Dot(rt, axA);
            ctx.rz = Vector3d.Dot(rt, nW);
            ctx.ux = Vector3d.Dot(up, axR);
            ctx.uy = Vector3d.Dot(up, axA);
            ctx.uz = Vector3d.Dot(up, nW);
            double tanY = Math.Tan(cam.fieldOfView * 0.5 * Math.PI / 180.0) * 1.03;
            ctx.tanY = tanY;
            ctx.tanX = tanY * cam.aspect;
            ctx.pxPerRad = pxPerRad;
        }

        /// <summary>
        /// Draws in chunks of 1023, so 2500 instances take three calls of 1023, 1023 and 454, each
        /// adding to lastRocks and draws.
        /// </summary>
        private void Draw(Mesh mesh, List<Matrix4x4> ms, List<Vector4> ts, ShadowCastingMode shadows)
        {
            for (int start = 0; start < ms.Count; start += 1023)
            {
                int n = Math.Min(1023, ms.Count - start);
                lastRocks += n;
                ms.CopyTo(start, batch, 0, n);
                ts.CopyTo(start, batchTint, 0, n);
                mpb.Clear();
                mpb.SetVectorArray("_Tint", batchTint);
                Graphics.DrawMeshInstanced(mesh, 0, rockMat, batch, n, mpb, shadows, true, 0, cam);
                draws++;
            }
        }

        /// <summary>
        /// Stops as soon as the shared budget reaches zero, possibly partway through a list.
        /// </summary>
        private void DrawEach(Mesh mesh, List<Matrix4x4> ms, List<Vector4> ts, ShadowCastingMode shadows, ref int budget)
        {
            for (int i = 0; i < ms.Count && budget > 0; i++)
            {
                mpb.Clear();
                mpb.SetVector("_Tint", ts[i]);
                Graphics.DrawMesh(mesh, ms[i], rockMat, 0, cam, 0, mpb, shadows, true);
                lastRocks++;
                budget--;
            }
        }

        // A rock: a subdivided icosphere with a few bumps raised on it, then
        // cut flat by 9 to 15 random planes, half a unit across.
        private static Mesh RockMesh(int seed, int subdiv = 3)
        {
            // Seeded System.Random, so a given seed always builds the same shape.
            System.Random rnd = new System.Random(seed);
            List<Vector3> verts = new List<Vector3>();
            List<int> tris = new List<int>();
            float phi = (1f + Mathf.Sqrt(5f)) / 2f;
            Vector3[] corners = {
                new Vector3(-1f, phi, 0f), new Vector3(1f, phi, 0f), new Vector3(-1f, -phi, 0f), new Vector3(1f, -phi, 0f),
                new Vector3(0f, -1f, phi), new Vector3(0f, 1f, phi), new Vector3(0f, -1f, -phi), new Vector3(0f, 1f, -phi),
                new Vector3(phi, 0f, -1f), new Vector3(phi, 0f, 1f), new Vector3(-phi, 0f, -1f), new Vector3(-phi, 0f, 1f),
            };
            // The 12 icosahedron corners pushed onto the unit sphere, with the 20 faces listed
            // below.
            foreach (Vector3 c in corners) verts.Add(c.normalized);
            tris.AddRange(new[] {
                0, 11, 5,  0, 5, 1,  0, 1, 7,  0, 7, 10,  0, 10, 11,
                1, 5, 9,  5, 11, 4,  11, 10, 2,  10, 7, 6,  7, 1, 8,
                3, 9, 4,  3, 4, 2,  3, 2, 6,  3, 6, 8,  3, 8, 9,
                4, 9, 5,  2, 4, 11,  6, 2, 10,  8, 6, 7,  9, 8, 1,
            });

            // Each pass splits every triangle into four, so subdivision 3 gives 1280 triangles on
            // 642 vertices, and subdivision 0 keeps the bare 20.
            for (int s = 0; s < subdiv; s++)
            {
                Dictionary<long, int> mid = new Dictionary<long, int>();
                List<int> next = new List<int>();
                Func<int, int, int> midpoint = (a, b) =>
                {
                    // Keyed on the ordered index pair, with the smaller index in the high 32 bits,
                    // so both triangles sharing an edge get the same midpoint vertex.
                    long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    int idx;
                    if (mid.TryGetValue(key, out idx)) return idx;
                    verts.Add(((verts[a] + verts[b]) * 0.5f).normalized);
                    mid[key] = verts.Count - 1;
                    return verts.Count - 1;
                };
                for (int t = 0; t < tris.Count; t += 3)
                {
                    int i0 = tris[t], i1 = tris[t + 1], i2 = tris[t + 2];
                    int m01 = midpoint(i0, i1);
                    int m12 = midpoint(i1, i2);
                    int m20 = midpoint(i2, i0);
                    next.AddRange(new[] { i0, m01, m20, i1, m12, m01, i2, m20, m12, m01, m12, m20 });
                }
                tris = next;
            }

            // Between 9 and 15 cuts, each a plane 0.55 to 0.85 from the centre.
            int cuts = 9 + rnd.Next(7);
            Vector3[] cutDir = new Vector3[cuts];
            float[] cutDist = new float[cuts];
            for (int i = 0; i < cuts; i++)
            {
                cutDir[i] = RandomDir(rnd);
                cutDist[i] = 0.55f + 0.3f * (float)rnd.NextDouble();
            }
            Vector3[] bumpDir = new Vector3[5];
            float[] bumpHeight = new float[5];
            for (int i = 0; i < 5; i++)
            {
                bumpDir[i] = RandomDir(rnd);
                bumpHeight[i] = 0.08f + 0.12f * (float)rnd.NextDouble();
            }

            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 dir = verts[i];
                float radius = 1f;
                for (int j = 0; j < 5; j++)
                    radius += bumpHeight[j] * Mathf.Max(0f, Vector3.Dot(dir, bumpDir[j]) - 0.4f) * 1.6f - bumpHeight[j] * 0.3f;
                for (int j = 0; j < cuts; j++)
                {
                    float along = Vector3.Dot(dir, cutDir[j]);
                    // Clamps the radius to the cut plane; for example, a plane at 0.7 with a dot
                    // of 0.9 caps the radius at 0.778.
                    if (along > 0f) radius = Mathf.Min(radius, cutDist[j] / along);
                }
                verts[i] = dir * radius * 0.5f;
            }

            Mesh mesh = new Mesh { name = "DordatorRingRock" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static Vector3 RandomDir(System.Random rnd)
        {
            // A point in the cube from -1 to 1 on each axis, normalized to unit length.
            float x = (float)rnd.NextDouble() * 2f - 1f;
            float y = (float)rnd.NextDouble() * 2f - 1f;
            float z = (float)rnd.NextDouble() * 2f - 1f;
            return new Vector3(x, y, z).normalized;
        }
    }
}
