namespace TelviRia {

    /// <summary>
    /// One drawn panel: its number, speed band and x range, the file name it
    /// was drawn as and the (stamped) name the sidecar gives it, the alpha and
    /// drag strip scales of its template panel, and its RGB pixels.
    /// </summary>
    public sealed class TjPanelOut {
        public int N;
        public double Vhi, Vlo, X0, X1;
        public string Drawn, Name;
        public double[] Asc, Dsc;
        public byte[] Rgb;
    }
}
