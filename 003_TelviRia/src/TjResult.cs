using System.Collections.Generic;

namespace TelviRia {

    /// <summary>
    /// What TrajBg.Run hands back: the panels and their sidecar text when Ok,
    /// else the reason in Why. Log gathers the notes of a run that still went
    /// through (skipped panels, labels missing from the atlas).
    /// </summary>
    public sealed class TjResult {
        public bool Ok;
        public string Why = "";
        public string Log = "";
        public List<TjPanelOut> Panels = new List<TjPanelOut>();
        public string Sidecar;
        public double Ms;
    }
}
