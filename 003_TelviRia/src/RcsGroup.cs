using HarmonyLib;
using UnityEngine;

namespace TelviRia {
    /// <summary>One jet group a manual order may name: a pod and a member
    /// number in it.</summary>
    public struct RcsGroup {
        /// <summary>The pod's letter.</summary>
        public char Pod;
        /// <summary>The member number in the pod.</summary>
        public int Man;

        /// <param name="p">The pod.</param>
        /// <param name="m">The member number in the pod.</param>
        public RcsGroup(char p, int m) { Pod = p; Man = m; }
    }

}
