// Stand-in for Unity's joints (here, beside the game's Rigidbody stand-in) and the game's joint
// extension SetTargetRotationLocal: the values the parts read and write; no joint is simulated.
namespace UnityEngine
{
    public struct SoftJointLimit
    {
        public float limit, bounciness, contactDistance;
    }

    public struct JointDrive
    {
        public float positionSpring, positionDamper, maximumForce;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 axis = Vector3.right, anchor, connectedAnchor;
    }

    public class ConfigurableJoint : Joint
    {
        public SoftJointLimit lowAngularXLimit, highAngularXLimit;
        public JointDrive angularXDrive;
        public Quaternion targetRotation = Quaternion.identity;
        public Vector3 targetAngularVelocity;
    }
    public static class ConfigurableJointExtensions
    {
        /// <summary>The joint's target rotation, given in its local frame, from the starting rotation.</summary>
        public static void SetTargetRotationLocal(this ConfigurableJoint j, Quaternion target, Quaternion start)
        {
            j.targetRotation = Quaternion.Inverse(target) * start;
        }
    }
}
