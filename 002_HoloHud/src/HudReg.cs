namespace HoloHud // Registers one HUD host's suffixes.
{
    using System;
    using kOS.Safe.Encapsulation;
    using kOS.Safe.Encapsulation.Suffixes;

    public static class HudReg
    {
        /// <summary>
        /// Each suffix is handed to add by name, so where the names end up is up to the caller.
        /// </summary>
        public static HudHost Register(kOS.Safe.Execution.ICpu cpu,
            Action<string, ISuffix> add,
            Func<Structure, Vector3d> vin,
            Func<Vector3d, Structure> vout,
            Func<bool> fail)
        {
            // Every lambda below captures this one host, so state set through one suffix is what
            // the others read.
            var h = new HudHost(cpu, vin, vout, fail);
            // In kOS, OneArgsSuffix lists the return type first, so HUDSETUP takes a scalar and
            // returns a string.
            add("HUDSETUP", new OneArgsSuffix<StringValue, ScalarValue>(a => h.Setup(a), ""));
            add("HUDGSETUP", new Suffix<StringValue>(() => h.SetupG(), ""));
            add("HUDSTATE", new OneArgsSuffix<StringValue, ListValue>(l => h.State(l), ""));
            add("HUDRENDER", new OneArgsSuffix<Structure, ListValue>(l => h.Render(l), ""));
            add("HUDGTICK", new OneArgsSuffix<Structure, ListValue>(l => h.GTick(l), ""));
            add("HUDDRY", new OneArgsSuffix<StringValue, BooleanValue>(b => h.Dry(b), ""));
            add("HUDCMP", new Suffix<ScalarValue>(() => h.Cmp(), ""));
            // These getters read the host's values on each call, not at registration.
            add("HUDDIFFKEY", new Suffix<StringValue>(() => new StringValue(h.DiffKey), ""));
            add("HUDERROR", new Suffix<StringValue>(() => new StringValue(h.Error), ""));
            add("HUDN", new Suffix<ScalarValue>(() => ScalarValue.Create(h.N), ""));
            add("HUDMS", new Suffix<StringValue>(() => new StringValue(h.Ms()), ""));
            // The caller gets the same instance the suffixes use.
            return h;
        }
    }
}
