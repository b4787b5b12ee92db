// Stand-in for the game's RCS thruster modules (ModuleRCS, ModuleRCSFX), their effect groups
// (FXGroup) and the pooled audio of effects (AudioMultiPooledFX). The module's tick turns the
// vessel's translation and rotation commands into jet forces on its part, summed where they can
// be read; the FX calls hold their state, and a jet's running sound starts from the pooled audio
// when its FX comes on. The FX and tick methods are ones the project's
// Harmony patches target, so they are kept out of inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class FXGroup
{
    public string name = "";
    public bool Active;
    public float Power;
    public FXGroup(string name) { this.name = name; }
    public void setActive(bool on) { Active = on; }
}

public partial class ModuleRCS : PartModule
{
    [KSPField] public float thrusterPower = 1f;
    [KSPField] public string resourceName = "MonoPropellant";
    [KSPField] public bool useZaxis;
    [KSPField] public string thrusterTransformName = "RCSthruster";
    [KSPField] public int jets = 4;
    [KSPField(isPersistant = true)] public bool rcsEnabled = true;
    [KSPField(isPersistant = true)] public float thrustPercentage = 100f;
    public bool moduleIsEnabled = true, isJustForShow;
    public List<Transform> thrusterTransforms = new List<Transform>();
    public float[] thrustForces = new float[0];
    public List<FXGroup> thrusterFX = new List<FXGroup>();
    /// <summary>The running sound, one pooled source per jet.</summary>
    public readonly AudioMultiPooledFX runningSound = new AudioMultiPooledFX();

    /// <summary>The part's jets: one transform each, spread round the part's up axis, thrusting outward.</summary>
    public override void OnStart(StartState state)
    {
        if (thrusterTransforms.Count > 0 || part == null) return;
        for (int i = 0; i < jets; i++)
        {
            var go = new GameObject(thrusterTransformName);
            go.transform.name = thrusterTransformName;
            go.transform.parent = part.transform;
            float a = 360f * i / jets;
            go.transform.rotation = part.transform.rotation * Quaternion.AngleAxis(a, Vector3.up) * Quaternion.AngleAxis(-90f, Vector3.forward);
            go.transform.position = part.transform.position + go.transform.up * 0.5f;
            thrusterTransforms.Add(go.transform);
            thrusterFX.Add(new FXGroup("Running"));
        }
        thrustForces = new float[thrusterTransforms.Count];
    }

    /// <summary>Each jet fires by how much pushing the part along its thrust line serves the
    /// vessel's translation and rotation commands; the force goes on the part.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void FixedUpdate()
    {
        if (part == null || vessel == null) return;
        if (thrustForces.Length != thrusterTransforms.Count) thrustForces = new float[thrusterTransforms.Count];
        var st = vessel.ctrlState;
        Transform rt = vessel.ReferenceTransform;
        // the commands in world axes: translation X right, Y forward (the vessel's up), Z up; rotation pitch, roll, yaw
        Vector3 lin = rt.right * st.X + rt.up * st.Y + (-rt.forward) * st.Z;
        Vector3 rot = rt.right * -st.pitch + rt.up * -st.roll + rt.forward * -st.yaw;
        Vector3 com = vessel.CoM;
        bool any = false;
        for (int i = 0; i < thrusterTransforms.Count; i++)
        {
            Transform t = thrusterTransforms[i];
            float f = 0f;
            if (t != null && t.gameObject.activeInHierarchy && rcsEnabled && isEnabled && moduleIsEnabled && !isJustForShow)
            {
                Vector3 push = -(useZaxis ? t.forward : t.up);
                float want = Vector3.Dot(push, lin) + Vector3.Dot(Vector3.Cross(t.position - com, push).normalized, rot);
                f = Mathf.Clamp01(want) * thrusterPower * thrustPercentage / 100f;
                if (f > 0f) part.AddForceAtPosition((Vector3d)(push * f), (Vector3d)t.position);
            }
            thrustForces[i] = f;
            UpdatePowerFX(f > 0f, i, thrusterPower > 0f ? f / thrusterPower : 0f);
            any |= f > 0f;
        }
        if (!any) DeactivatePowerFX();
    }

    /// <summary>One jet's plume and sound: on at that power, or off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdatePowerFX(bool running, int nozzle, float power)
    {
        if (nozzle < 0 || nozzle >= thrusterFX.Count || thrusterFX[nozzle] == null) return;
        var src = runningSound.Source(nozzle);
        if (running && !thrusterFX[nozzle].Active) src.BorrowAndPlay(power);
        else if (!running) src.Playing = false;
        thrusterFX[nozzle].setActive(running);
        thrusterFX[nozzle].Power = running ? power : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DeactivateFX()
    {
        for (int i = 0; i < thrusterFX.Count; i++) UpdatePowerFX(false, i, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DeactivatePowerFX()
    {
        for (int i = 0; i < thrusterFX.Count; i++) UpdatePowerFX(false, i, 0f);
    }
}

public class ModuleRCSFX : ModuleRCS
{
    [KSPField] public string runningEffectName = "";
}

/// <summary>The game's pooled effect sounds: an effect borrows a source from the pool and plays it.</summary>
public class AudioMultiPooledFX
{
    public class PooledAudioSource
    {
        public bool Playing;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BorrowAndPlay(float volume) { Playing = volume > 0f; }
    }
    readonly List<PooledAudioSource> pool = new List<PooledAudioSource>();
    /// <summary>The effect's i-th source, borrowed from the pool on first use.</summary>
    public PooledAudioSource Source(int i)
    {
        while (pool.Count <= i) pool.Add(new PooledAudioSource());
        return pool[i];
    }
}
