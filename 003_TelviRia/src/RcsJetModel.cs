namespace TelviRia {
    /// <summary>One installed jet and the axes of its thrust, on the flight
    /// computer's side so the mapping can be tested without the game.</summary>
    public sealed class RcsJetIn {
        /// <summary>The jet's offset from the centre of mass along the prograde,
        /// top and starboard axes (metres).</summary>
        public double Fore, Top, Star;
        /// <summary>The axes its thrust pushes the ship along, each ~1 in
        /// magnitude.</summary>
        public double DFore, DTop, DStar;
        /// <summary>The jet's part id and the index of its module and jet within
        /// it.</summary>
        public int PartKey, Module, Jet;
        /// <summary>True when the jet is on the fore end of its part.</summary>
        public bool Fwd;
    }

    /// <summary>One jet's place in the manual pods: its pod ("F" prograde,
    /// "L" starboard, "T" top), its direction ("R" right, "L" left, "U" up,
    /// "D" down, "N" none), its pod member number and its part name.</summary>
    public sealed class RcsJetOut {
        /// <summary>
        /// Mapping copies these onto the vessel's jets by index, so entry i must describe input jet
        /// i.
        /// </summary>
        public char Pod, Dir;
        public int Man;
        /// <summary>
        /// Printed first in each jet's entry of the map log.
        /// </summary>
        public string Name;
    }
}
