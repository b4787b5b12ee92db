// Stand-in for the game's robotic parts (Expansions.Serenity): the servo base and the hinge and
// rotation servos, with the fields the parts read, some by name. A servo builds its moving part
// and its servo joint when the part is started, before the part's own joint, as the game does.
using UnityEngine;

namespace Expansions.Serenity
{
    public class BaseServo : PartModule
    {
        [KSPField(isPersistant = true)] public bool servoIsLocked;
        [KSPField] public float maxMotorOutput = 100f, servoMotorSize = 100f;
        [KSPField] public float servoMotorLimit = 100f;
        [KSPField] public bool mirrorRotation;
        [KSPField] public Vector2 softMinMaxAngles = new Vector2(-180f, 180f);
        [KSPField] public float modelInitialAngle;
        [KSPField(isPersistant = true)] public float targetAngle;
        [KSPField(isPersistant = true)] public float traverseVelocity = 100f;
        [KSPField(isPersistant = true)] public float hingeDamping = 10f;
        [KSPField] public Vector2 traverseVelocityLimits = new Vector2(0f, 100f);
        public float driveDampingMutliplier = 1f;
        public float driveTargetAngle;
        protected GameObject movingPartObject;
        protected Rigidbody movingPartRB;
        protected ConfigurableJoint servoJoint;
        protected float motorOutput;
        protected Quaternion cachedStartingRotation = Quaternion.identity;
        protected float cachedStartingRotationOffset;
        protected Quaternion targetRotation = Quaternion.identity;

        /// <summary>The moving part and its joint to the part's body.</summary>
        public override void OnStartBeforePartAttachJoint(StartState state)
        {
            if (servoJoint != null || part == null) return;
            movingPartObject = new GameObject(part.name + " moving part");
            movingPartObject.transform.parent = part.transform;
            movingPartObject.transform.localPosition = Vector3.zero;
            movingPartRB = movingPartObject.AddComponent<Rigidbody>();
            servoJoint = movingPartObject.AddComponent<ConfigurableJoint>();
            servoJoint.connectedBody = part.rb;
            driveTargetAngle = targetAngle;
        }

        /// <summary>The servo's drive set from its fields.</summary>
        protected virtual void OnModifyServo()
        {
            driveTargetAngle = targetAngle;
            if (servoJoint == null) return;
            JointDrive d = servoJoint.angularXDrive;
            d.positionDamper = hingeDamping * driveDampingMutliplier;
            servoJoint.angularXDrive = d;
        }
    }

    public class ModuleRoboticServoHinge : BaseServo
    {
    }

    public class ModuleRoboticRotationServo : BaseServo
    {
        [KSPField] public bool inverted;
    }
}
