using System;
using kOS.Safe.Encapsulation;
using kOS.Safe.Execution;

namespace TelviRia
{
    /// <summary>The environment on a live coprocessor: the terminal's CPU holds the DAP's
    /// globals, and vectors are converted through the given vector delegates.</summary>
    public class DapLiveEnv : IDapEnv
    {
        protected readonly ICpu cpu;
        private readonly DapVecIn vin;
        private readonly DapVecOut vout;

        public DapLiveEnv(ICpu c, DapVecIn i, DapVecOut o) { cpu = c; vin = i; vout = o; }

        /// <summary>
        /// Globals live under the name with a "$" prefix, so Get and Set must add the same prefix.
        /// </summary>
        public virtual Structure Get(string name)
        { return Structure.FromPrimitiveWithAssert(cpu.GetValue("$" + name, false)); }
        public virtual void Set(string name, Structure v) { cpu.SetGlobal("$" + name, v); }
        public Vector3d Vec(Structure s) { return vin(s); }
        public Structure MakeVec(Vector3d v) { return vout(v); }
        public virtual void LexSet(Structure lex, string key, Structure v)
        { ((Lexicon)lex)[new StringValue(key)] = v; }
        public virtual void ListAdd(Structure list, Structure v) { ((ListValue)list).Add(v); }
    }

    /// <summary>The DAP's state between the terminal's tics.</summary>
    public class DapHost
    {
        private readonly Dap dap = new Dap();
        private readonly DapVecIn vin;
        private readonly DapVecOut vout;

        public string Error = "";
        public int Ticks;

        public DapHost(DapVecIn i, DapVecOut o) { vin = i; vout = o; }

        /// <summary>The source of the FT sink's columns.</summary>
        public Func<string> FtCols { set { dap.ftCols = value; } }

        /// <summary>One tic of the DAP. Failures come back as an error string and are
        /// kept in Error, never thrown.</summary>
        public Structure Tick(ICpu cpu, ListValue inp)
        {
            try
            {
                // Each tic wraps the CPU it is given in a fresh environment, while the same Dap
                // carries its state from one tic to the next.
                var r = dap.Tick(new DapLiveEnv(cpu, vin, vout), inp);
                // Only tics that return without throwing are counted.
                Ticks++;
                return r;
            }
            catch (Exception e)
            {
                // Error holds the latest failure and is not cleared by a later successful tic.
                Error = e.GetType().Name + ": " + e.Message;
                return new StringValue("error " + Error);
            }
        }
    }
}
