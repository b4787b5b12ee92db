/*
 * Gives the Grd routine its live environment and runs it once per tick. GrdLiveEnv reads and
 * writes "$"-prefixed CPU globals and list elements, and hands vector conversion and angle-axis
 * rotation to the three functions it is given. GrdHost keeps those functions and one Grd instance,
 * builds a new GrdLiveEnv around the CPU passed to each Tick, and counts the ticks that return
 * normally. A failing tick gives back an error string instead of throwing.
 */
namespace TelviRia {

    public class GrdLiveEnv : IGrdEnv
    {
        protected readonly kOS.Safe.Execution.ICpu cpu;
        private readonly System.Func<kOS.Safe.Encapsulation.Structure, Vector3d> vin;
        private readonly System.Func<Vector3d, kOS.Safe.Encapsulation.Structure> vout;
        private readonly System.Func<double, Vector3d, Vector3d, Vector3d> aax;

        public GrdLiveEnv(kOS.Safe.Execution.ICpu c, System.Func<kOS.Safe.Encapsulation.Structure, Vector3d> i,
                          System.Func<Vector3d, kOS.Safe.Encapsulation.Structure> o, System.Func<double, Vector3d, Vector3d, Vector3d> a)
        { cpu = c; vin = i; vout = o; aax = a; }

        public virtual kOS.Safe.Encapsulation.Structure Get(string name)
            => kOS.Safe.Encapsulation.Structure.FromPrimitiveWithAssert(cpu.GetValue("$" + name));

        public virtual void Set(string name, kOS.Safe.Encapsulation.Structure v) => cpu.SetGlobal("$" + name, v);

        /// <summary>
        /// Writes element i of the list in place; the name argument plays no part, and the cast
        /// throws if list is not a ListValue.
        /// </summary>
        public virtual void ListSet(string name, kOS.Safe.Encapsulation.Structure list, int i, kOS.Safe.Encapsulation.Structure v)
            => ((kOS.Safe.Encapsulation.ListValue)list)[i] = v;

        public Vector3d Vec(kOS.Safe.Encapsulation.Structure s) => vin(s);
        public kOS.Safe.Encapsulation.Structure MakeVec(Vector3d v) => vout(v);
        public Vector3d AngleAxisMul(double deg, Vector3d axis, Vector3d u) => aax(deg, axis, u);
    }

    public class GrdHost
    {
        public int Ticks;
        /// <summary>
        /// Holds the last failure message; a later successful tick leaves it as it was.
        /// </summary>
        public string Error = "";
        private readonly Grd grd = new Grd();
        private readonly System.Func<kOS.Safe.Encapsulation.Structure, Vector3d> vin;
        private readonly System.Func<Vector3d, kOS.Safe.Encapsulation.Structure> vout;
        private readonly System.Func<double, Vector3d, Vector3d, Vector3d> aax;

        public GrdHost(System.Func<kOS.Safe.Encapsulation.Structure, Vector3d> i,
                       System.Func<Vector3d, kOS.Safe.Encapsulation.Structure> o, System.Func<double, Vector3d, Vector3d, Vector3d> a)
        { vin = i; vout = o; aax = a; }

        // any exception is reported to the script as an "error ..." string and kept in Error
        public kOS.Safe.Encapsulation.Structure Tick(kOS.Safe.Execution.ICpu cpu, kOS.Safe.Encapsulation.ListValue inp)
        {
            // Ticks goes up only after grd.Tick returns, so ticks that threw are not counted.
            try { var r = grd.Tick(new GrdLiveEnv(cpu, vin, vout, aax), inp); Ticks++; return r; }
            catch (System.Exception e) { Error = e.GetType().Name + ": " + e.Message; return new kOS.Safe.Encapsulation.StringValue("error " + Error); }
        }
    }
}
