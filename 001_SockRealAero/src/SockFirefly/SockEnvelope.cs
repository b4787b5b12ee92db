/*
 * Unity component with three public fields, a hull flag, sig and builds, and no logic.
 */
using UnityEngine;

namespace SockFirefly
{
    public class SockEnvelope : MonoBehaviour
    {
        public bool hull = false;
        public int sig;
        public int builds = 0;
    }
}
