// Stand-in for the FAR mod's vessel aerodynamics, a vessel module: its voxel model, taken here as
// the span of the vessel's parts along its long axis (the reference transform's up), built at
// each physics frame and valid while it was built for the vessel's present parts. FAR's voxels
// themselves are not rebuilt.
using System;
using UnityEngine;

namespace FerramAerospaceResearch.FARAeroComponents
{
    public class FARVesselAero : VesselModule
    {
        int builtFor = -1;   // the part count the model was built for, -1 before the first build

        /// <summary>The vessel's length along its long axis, m.</summary>
        public double Length { get; private set; }

        internal bool Valid { get { return vessel != null && vessel.parts.Count > 0 && builtFor == vessel.parts.Count; } }

        void FixedUpdate()
        {
            if (vessel == null || vessel.parts.Count == 0) return;
            Vector3 ax = vessel.ReferenceTransform.up;
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (Part p in vessel.parts)
            {
                double s = Vector3.Dot(p.transform.position, ax);
                lo = Math.Min(lo, s);
                hi = Math.Max(hi, s);
            }
            Length = hi - lo;
            builtFor = vessel.parts.Count;
        }
    }
}
