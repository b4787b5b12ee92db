// Stand-in for the FAR mod's control surface: a wing model with a deflection offset, flap and
// control angles, its axes' authority, the pilot's flap setting (a level), and the movable
// section FAR turns (a child transform made at start, its rest rotation kept). Values are what
// the part config, the craft or a test sets.
using UnityEngine;

namespace ferram4
{
    public class FARControllableSurface : FARWingAerodynamicModel
    {
        [KSPField] public double AoAoffset, AoAcurrentControl, AoAcurrentFlap, AoAdesiredFlap;
        [KSPField] public double ctrlSurfFrac = 1, maxdeflect = 15;
        [KSPField] public double pitchaxis, rollaxis, yawaxis;
        [KSPField] public bool isSpoiler, flipAxis;
        [KSPField] public int flapLocation, flapDeflectionLevel;
        public Transform movableSection;
        public Quaternion MovableOrig = Quaternion.identity;
        public bool MovableOrigReady;

        public double FinalLiftSlope { get { return liftslope; } }
        public Vector3d GetLiftDirection() { return liftDirection; }
        public Vector3 WingCentroid() { return part.transform.position; }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            movableSection = new GameObject(part.name + " movable").transform;
            movableSection.parent = part.transform;
            movableSection.localPosition = Vector3.zero;
            movableSection.localRotation = Quaternion.identity;
            MovableOrig = movableSection.localRotation;
            MovableOrigReady = true;
        }
    }
}
