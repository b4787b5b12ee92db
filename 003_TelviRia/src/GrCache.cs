/*
 * Keeps converted numeric tables, keyed case-insensitively by variable name, for reuse across
 * loads.
 */
using System.Collections.Generic;

namespace TelviRia {

    public class GrCache
    {
        // name -> [ListValue, Count, double[][]]
        public readonly Dictionary<string, object[]> Tabs = new Dictionary<string, object[]>(System.StringComparer.OrdinalIgnoreCase);
    }
}
