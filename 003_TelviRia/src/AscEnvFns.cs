using System;
using kOS.Safe.Encapsulation;
using UnityEngine;

namespace TelviRia
{
    /// <summary>
    /// The kOS conversions the ascent stick loop needs, given by the addon: vectors in and out,
    /// directions in and out, and the rotation helpers (AscLiveEnv hands them to AscCss as IAscEnv).
    /// </summary>
    public class AscEnvFns
    {
        public Func<Structure, Vector3d> Vin;
        public Func<Vector3d, Structure> Vout;
        public Func<Structure, Quaternion> Din;
        public Func<Quaternion, Structure> Dout;
        public Func<Quaternion, Quaternion> Inv;
        public Func<Vector3d, Vector3d, Quaternion> Look;
        public Func<Vector3d, Quaternion> Euler;
    }
}
