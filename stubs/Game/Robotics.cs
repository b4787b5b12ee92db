// Stand-in for the game's robotic parts (Expansions.Serenity): the servo base and the hinge and
// rotation servos, with the fields the parts read, some by name. A servo builds its moving part
// and its servo joint when the part is started, before the part's own joint, as the game does;
// each physics frame its drive angle steps toward the target at the traverse speed and the
// moving part takes that angle (the joint is held stiff; its drive's spring and damper come
// from the servo's fields when it is built or modified).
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
            OnModifyServo();
        }

        /// <summary>The servo's drive set from its fields: the spring its motor's output at its limit, the damper its damping.</summary>
        protected virtual void OnModifyServo()
        {
            driveTargetAngle = DriveOfField(targetAngle);
            if (servoJoint == null) return;
            JointDrive d = servoJoint.angularXDrive;
            d.positionSpring = maxMotorOutput * servoMotorLimit / 100f;
            d.positionDamper = hingeDamping * driveDampingMutliplier;
            servoJoint.angularXDrive = d;
        }

        /// <summary>The drive angle a target (field) angle stands for.</summary>
        protected virtual float DriveOfField(float f) { return f; }

        /// <summary>Unlocked, the drive steps toward the target by at most the traverse speed; the joint's
        /// target rotation and the moving part follow the drive angle.</summary>
        void FixedUpdate()
        {
            if (servoJoint == null || movingPartObject == null) return;
            if (!servoIsLocked)
            {
                float step = traverseVelocity * Time.fixedDeltaTime;
                driveTargetAngle += Mathf.Clamp(Mathf.DeltaAngle(driveTargetAngle, DriveOfField(targetAngle)), -step, step);
            }
            targetRotation = Quaternion.AngleAxis(driveTargetAngle, servoJoint.axis);
            servoJoint.SetTargetRotationLocal(targetRotation, cachedStartingRotation);
            movingPartObject.transform.localRotation = targetRotation;
        }
    }

    public class ModuleRoboticServoHinge : BaseServo
    {
        protected override float DriveOfField(float f) { return (mirrorRotation ? -f : f) - modelInitialAngle; }
    }

    public class ModuleRoboticRotationServo : BaseServo
    {
        [KSPField] public bool inverted;
        protected override float DriveOfField(float f) { return (mirrorRotation ? -f : f) * (inverted ? -1f : 1f); }
    }
}
