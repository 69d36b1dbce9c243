using System;
using System.Collections.Generic;

namespace Dordator.Rings {

/// <summary>Optional per-body overrides of the main RINGS node parameters.
/// Any value left at its sentinel means "keep the global / default".</summary>
sealed class RingTune
{
    public string body = "";
    /// <summary>
    /// -1 means "not set". This value is in km, while the global distances are in metres.
    /// </summary>
    public double innerKm = -1;
    public float dustFraction = -1, dustMaxOpacity = -1;
    public float maxOpacity = -1, opticalDepth = -1;
}

sealed class RingSettings
{
    // ---- RINGS node ----
    public bool   enabled = true;
    public bool   rocks = true, rockShadows = true, rockCull = true, meshFade = true;
    /// <summary>
    /// Both default to false and stay false unless set in the RINGS node.
    /// </summary>
    public bool   coMove, bench;
    public float  rockDensity = 1f, rockThickness = 1f, sizeScale = 1f;
    public float  coMoveSeconds = 5f;
    public float  dustSigma = 1500;   // dust arc up/down thickness, not derived from the chunk layer
    public float  dustOpacity = 1f;
    public float  dustFraction = 0.05f; // dust limb thickness from actual local optical depth above the chunks
    public float  dustMaxOpacity = 0.12f; // maximum marked screen opacity of that dust limb layer
    public float  maxOpacity = 0.97f; // hard ceiling on the summed structural opacity through the sheet
    public float  sheetSigma = 100f;  // transverse clump width along the direct structure ray, not final chunk height
    public float  layerEdgeOpacity = 0.50f; // maximum screen opacity of one visible layer-crossing edge
    public float  layerFaceOpacity = 0.60f; // maximum screen opacity of a visible internal layer face near the limb
    public float  dustRange = 60000;  // m: render the arc only this close (sharp cutoff)
    public float  activeHeight = 60000; // m: ALL ring particles confined to ±this of sheet
    public float  wakeScale = 600;    // m: rocks flatter/embedded than this get a cloud wake
    public float  sizeRef = 6000000;  // m: outer ring extent taken as B/C size (0=off)
    /// <summary>
    /// Example: with sizeRef 6000000 and a = 4500000, (1 - 0.75)^1.5 = 0.125.
    /// </summary>
    public float  scaleExp = 1.5f;    // rock size ~ (1 - a/sizeRef)^exp
    public int    dustSteps = 48;     // along-ray samples for the dust integral
    public readonly List<RingTune> tunes = new List<RingTune>();

    /// <summary>Reads the RINGS section and its per-body RING nodes, clamping each value
    /// to its allowed range.</summary>
    public static RingSettings Load()
    {
        RingSettings s = new RingSettings();
        ConfigNode ring = RingConfig.Section("RINGS");
        // Each read passes the field's current value as its default, so a missing key keeps the
        // initializer value.
        s.enabled = RingConfig.Bool(ring, "enabled", s.enabled);
        s.rocks        = RingConfig.Bool(ring, "rocks", s.rocks);
        s.rockShadows  = RingConfig.Bool(ring, "rockShadows", s.rockShadows);
        s.rockCull     = RingConfig.Bool(ring, "rockCull", s.rockCull);
        s.meshFade     = RingConfig.Bool(ring, "meshFade", s.meshFade);
        s.bench = RingConfig.Bool(ring, "bench", s.bench);
        s.rockDensity   = UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "rockDensity", s.rockDensity), 0f, 5f);
        s.rockThickness = UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "rockThickness", s.rockThickness), .1f, 10f);
        s.dustSigma   = UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "dustSigma", s.dustSigma), 50f, 20000f);
        s.dustOpacity = UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "dustOpacity", s.dustOpacity), 0f, 5f);
        s.dustFraction = UnityEngine.Mathf.Clamp01(RingConfig.Float(ring, "dustFraction", s.dustFraction));
        // The cap is 0.99 rather than 1, so the dust limb never reaches full opacity.
        s.dustMaxOpacity = UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "dustMaxOpacity", s.dustMaxOpacity), 0, 0.99f);
        s.maxOpacity  = UnityEngine.Mathf.Clamp01(RingConfig.Float(ring, "maxOpacity", s.maxOpacity));
        s.sheetSigma  = UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "sheetSigma", s.sheetSigma), 10f, 5000f);
        s.layerEdgeOpacity = UnityEngine.Mathf.Clamp01(RingConfig.Float(ring, "layerEdgeOpacity", s.layerEdgeOpacity));
        s.layerFaceOpacity = UnityEngine.Mathf.Clamp01(RingConfig.Float(ring, "layerFaceOpacity", s.layerFaceOpacity));
        s.dustRange   = UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "dustRange", s.dustRange), 2000f, 300000f);
        s.activeHeight= UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "activeHeight", s.activeHeight), 1000f, 500000f);
        // Only floored at 0, with no upper bound; 0 turns the size scaling off.
        s.sizeRef     = UnityEngine.Mathf.Max(0f, RingConfig.Float(ring, "sizeRef", s.sizeRef));
        s.scaleExp    = UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "scaleExp", s.scaleExp), 0f, 3f);
        s.wakeScale   = UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "wakeScale", s.wakeScale), 20f, 20000f);
        // The sample count is held between 12 and 160 so the dust integral always has a bounded
        // number of steps.
        s.dustSteps   = UnityEngine.Mathf.Clamp(RingConfig.Int(ring, "dustSteps", s.dustSteps), 12, 160);
        s.sizeScale   = UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "sizeScale", s.sizeScale), .1f, 10f);
        s.coMove      = RingConfig.Bool(ring, "coMove", s.coMove);
        // coMoveSeconds is clamped even when coMove is off.
        s.coMoveSeconds = UnityEngine.Mathf.Clamp(RingConfig.Float(ring, "coMoveSeconds", s.coMoveSeconds), .2f, 120f);
        foreach (ConfigNode n in ring.GetNodes("RING"))
        {
            RingTune t = new RingTune();
            t.body = RingConfig.Str(n, "body", "");
            // An entry with no body name is dropped and never reaches tunes.
            if (t.body.Length == 0) continue;
            t.innerKm    = RingConfig.Double(n, "innerKm", -1);
            t.dustFraction = RingConfig.Float(n, "dustFraction", -1);
            t.dustMaxOpacity = RingConfig.Float(n, "dustMaxOpacity", -1);
            t.maxOpacity = RingConfig.Float(n, "maxOpacity", -1);
            // Per-body values are stored as read, without the clamping the global values get; an
            // absent key yields -1, the "keep global" sentinel.
            t.opticalDepth = RingConfig.Float(n, "opticalDepth", -1);
            s.tunes.Add(t);
        }
        return s;
    }
}
}
