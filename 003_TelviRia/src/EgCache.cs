using System;
using System.Collections.Generic;

namespace TelviRia {
// A snapshot cache for the per-read objects of Essen EE's hot reads: the
// family arrays, fingerprinted on a reference object and on its members'
// identities and lengths, and the named tables.
public class EgCache {
    /// <summary>
    /// The cached family holds only while the reference, the member identities and their lengths
    /// all still match.
    /// </summary>
    public object FamRef;           // the reference object the family was built from
    public object[] FamMem;         // its member identities
    public int[] FamLen;            // their lengths
    public double[][][] Fam;        // the family arrays
    /// <summary>
    /// Table names match regardless of case.
    /// </summary>
    public readonly Dictionary<string, object[]> Tabs
        = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
}
}
