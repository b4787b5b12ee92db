using System;
using kOS.Safe.Encapsulation;
using kOS.Safe.Execution;

namespace TelviRia
{
    /// <summary>The ascent stick loop between the terminal's ticks (ASCCSSTICK).</summary>
    public class AscHost
    {
        private readonly AscCss css = new AscCss();
        private readonly AscEnvFns fns;

        public string Error = "";
        public int Ticks;

        public AscHost(AscEnvFns f) { fns = f; }

        /// <summary>One tick: the state lexicon ascCss and the constants are read from the CPU's
        /// globals, the tick runs on the 10 inputs (AscIn), and only a tick whose results are all
        /// finite writes its state back and returns them (AscCss.Out). Failures come back as an
        /// error string and are kept in Error, never thrown.</summary>
        public Structure Tick(ICpu cpu, ListValue inp)
        {
            try
            {
                var env = new AscLiveEnv(cpu, fns);
                css.Run(env, inp);
                ListValue r = css.Out();
                foreach (Structure s in r)
                    if (s is ScalarValue v && (double.IsNaN(v.GetDoubleValue()) || double.IsInfinity(v.GetDoubleValue())))
                        throw new ArithmeticException("non-finite ASCCSSTICK result");
                css.Commit(env);
                // Only ticks that return without throwing are counted.
                Ticks++;
                return r;
            }
            catch (Exception e)
            {
                // Error holds the latest failure and is not cleared by a later good tick.
                Error = e.GetType().Name + ": " + e.Message;
                return new StringValue("error " + Error);
            }
        }
    }
}
