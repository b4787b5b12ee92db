using kOS.Safe.Encapsulation;
using kOS.Safe.Execution;
using UnityEngine;

namespace TelviRia
{
    /// <summary>The ascent stick loop's environment on a live CPU: the globals under a "$" prefix,
    /// the conversions through the addon's AscEnvFns.</summary>
    public class AscLiveEnv : IAscEnv
    {
        readonly ICpu cpu;
        readonly AscEnvFns f;

        public AscLiveEnv(ICpu c, AscEnvFns fns) { cpu = c; f = fns; }

        public Structure Get(string name) { return Structure.FromPrimitiveWithAssert(cpu.GetValue("$" + name, false)); }
        public Vector3d Vec(Structure s) { return f.Vin(s); }
        public Structure MakeVec(Vector3d v) { return f.Vout(v); }
        public Quaternion Rot(Structure dir) { return f.Din(dir); }
        public Structure MakeDir(Quaternion q) { return f.Dout(q); }
        public Quaternion Inverse(Quaternion q) { return f.Inv(q); }
        public Quaternion Look(Vector3d fwd, Vector3d up) { return f.Look(fwd, up); }
        public Quaternion Euler(Vector3d e) { return f.Euler(e); }
    }
}
