using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace TelviRia
{
    /// <summary>
    /// Re-zeroes a robotic hinge's servo joint at midAngle, so that its travel swings
    /// about that angle, and holds the position through the unpacking.
    /// </summary>
    public class BratenoElbow : PartModule
    {
        [KSPField] public float midAngle = -90f;  // degrees

        private Expansions.Serenity.ModuleRoboticServoHinge h;
        private ConfigurableJoint jt;
        private Transform mt;
        private float jLo, jHi;  // the travel, relative to the model's initial angle
        private float soft0, soft1;  // the part's softMinMaxAngles
        private float mia, d0, off0;
        private int checkLeft;
        private const int CHECK_N = 100;  // physics ticks checked after the unpack
        private const float CHECK_DEG = 20f;
        private const BindingFlags ANY = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        // a field declared on the type or one of its base types
        private static FieldInfo Fld(Type t, string n)
        {
            // GetField never returns private fields declared on a base type, so each type up the
            // chain is searched with DeclaredOnly.
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(n, ANY | BindingFlags.DeclaredOnly);
                if (f != null)
                    return f;
            }

            // The caller of MidZero catches this, and the part is left as built.
            throw new MissingFieldException("ModuleRoboticServoHinge", n);
        }

        private static FieldInfo fJoint, fMoving;
        private static FieldInfo fStart, fOffset, fTarget, fDrive, fLocked, fSoft, fMia, fMirror;
        private static void Bind()
        {
            // fJoint is bound last, so it is non-null only when every lookup succeeded. A failed
            // Bind is retried on the next part.
            if (fJoint != null)
                return;

            Type t = typeof(Expansions.Serenity.ModuleRoboticServoHinge);
            fMoving = Fld(t, "movingPartObject");
            fStart = Fld(t, "cachedStartingRotation");
            fOffset = Fld(t, "cachedStartingRotationOffset");
            fTarget = Fld(t, "targetRotation");
            fDrive = Fld(t, "driveTargetAngle");
            fLocked = Fld(t, "servoIsLocked");
            fSoft = Fld(t, "softMinMaxAngles");
            fMia = Fld(t, "modelInitialAngle");
            fMirror = Fld(t, "mirrorRotation");
            fJoint = Fld(t, "servoJoint");
        }

        public override void OnStartBeforePartAttachJoint(StartState state)
        {
            // h stays null unless MidZero succeeds, and FixedUpdate does nothing while it is null.
            h = null;

            if (!HighLogic.LoadedSceneIsFlight || state == StartState.Editor)
                return;

            try
            {
                MidZero();
            }
            catch (Exception e)
            {
                h = null;
                Debug.LogError("[TelviRia] elbow: " + part.partInfo.name
                    + " left as built: " + e.Message);
            }
        }

        // Sets the joint's zero at midAngle: the moving part is turned there, the joint is
        // reconnected so Unity takes that pose as its base rotation, and the part is turned
        // back. The limits and the hinge's cached frame are then set about that zero, and
        // the drive target is unwrapped into the travel.
        private void MidZero()
        {
            Bind();
            Expansions.Serenity.ModuleRoboticServoHinge sh =
                part.FindModuleImplementing<Expansions.Serenity.ModuleRoboticServoHinge>();

            if (sh == null)
                throw new InvalidOperationException("no hinge");

            ConfigurableJoint j = fJoint.GetValue(sh) as ConfigurableJoint;
            GameObject mov = fMoving.GetValue(sh) as GameObject;

            if (j == null || mov == null || j.connectedBody == null)
                throw new InvalidOperationException("no servo joint");

            // Mirrored hinges are refused rather than zeroed.
            if ((bool)fMirror.GetValue(sh))
                throw new InvalidOperationException("mirrored");

            Vector2 soft = (Vector2)fSoft.GetValue(sh);
            mia = (float)fMia.GetValue(sh);
            soft0 = soft.x; soft1 = soft.y;
            // The travel is relative to the model's initial angle. For example, soft (-180, 0)
            // with mia 0 gives jLo -180 and jHi 0.
            jLo = soft0 - mia; jHi = soft1 - mia;

            // The bounds are strict, so a midAngle equal to either end of the travel is refused.
            if (midAngle <= jLo || midAngle >= jHi)
                throw new InvalidOperationException("midAngle outside the travel");

            Transform mt = mov.transform;
            Quaternion saved = mt.localRotation;

            // reconnecting the joint in this pose makes it the joint's zero
            Quaternion mo = Quaternion.AngleAxis(midAngle, j.axis);
            Rigidbody prev = j.connectedBody;
            // The order matters. Turn to midAngle, sync so physics sees that pose, reconnect so
            // the joint captures it, then restore the pose and sync again.
            mt.localRotation = mo;
            Physics.SyncTransforms();
            j.connectedBody = null;
            j.connectedBody = prev;
            mt.localRotation = saved;
            Physics.SyncTransforms();

            Frame(j, midAngle, mo);
            h = sh;
            jt = j;
            this.mt = mt;
            checkLeft = CHECK_N;

            // raw is read before Unwrap only for the log.
            float raw = (float)fDrive.GetValue(sh);
            Unwrap();
            // FixedUpdate ends its check once the drive target moves more than 1 degree from d0.
            d0 = (float)fDrive.GetValue(sh);

            Debug.Log("[TelviRia] elbow: " + part.partInfo.name + " joint zero at "
                + midAngle.ToString("F1") + " deg, twist "
                + j.lowAngularXLimit.limit.ToString("F1") + " to "
                + j.highAngularXLimit.limit.ToString("F1")
                + ", angle " + Angle().ToString("F2")
                + ", drive angle " + raw.ToString("F2") + " -> " + d0.ToString("F2"));
        }

        // the joint limits and the hinge's cached starting frame, about the zero z
        private void Frame(ConfigurableJoint j, float z, Quaternion rz)
        {
            SoftJointLimit l = j.lowAngularXLimit, hi = j.highAngularXLimit;
            // For z -90, soft (-180, 0) and mia 0, the high limit is -90 + 180 = 90 and the low
            // limit is -90 - 0 = -90.
            hi.limit = z - (soft0 - mia);
            l.limit = z - (soft1 - mia);
            j.highAngularXLimit = hi;
            j.lowAngularXLimit = l;
            // The hinge is looked up again because h is not yet set on the first call.
            Expansions.Serenity.ModuleRoboticServoHinge sh =
                part.FindModuleImplementing<Expansions.Serenity.ModuleRoboticServoHinge>();
            fStart.SetValue(sh, rz);
            fOffset.SetValue(sh, z);
            j.SetTargetRotationLocal((Quaternion)fTarget.GetValue(sh), rz);
        }

        // the moving part's current angle about the joint's axis
        private float Angle()
        {
            // about the joint's axis only
            Quaternion r = mt.localRotation;
            // The quaternion's vector part is projected on the axis, giving the angle as
            // 2·atan2(s, w), wrapped to ±180. For a 90° turn about the axis, s = sin 45° and w =
            // cos 45°, which gives 90.
            Vector3 ax = jt.axis.normalized;
            float s = r.x * ax.x + r.y * ax.y + r.z * ax.z;
            return Mathf.DeltaAngle(0f, 2f * Mathf.Rad2Deg * Mathf.Atan2(s, r.w));
        }

        private void Unwrap()
        {
            float a = (float)fDrive.GetValue(h);
            // A target more than 1° past an end moves by one turn if it then fits. With travel
            // -180..90, 200 becomes -160.
            if (a > jHi + 1f && a - 360f >= jLo - 1f) fDrive.SetValue(h, a - 360f);
            else if (a < jLo - 1f && a + 360f <= jHi + 1f) fDrive.SetValue(h, a + 360f);
        }

        // While unlocked, the drive target is kept within the travel. For CHECK_N ticks
        // after the unpack, the joint's angle is compared with its drive target; if the
        // gap grows more than CHECK_DEG past the first reading, the stock frame is restored.
        private void FixedUpdate()
        {
            if (h == null)
                return;

            // The drive target is unwrapped only while the servo is unlocked.
            if (!(bool)fLocked.GetValue(h))
                Unwrap();

            // Packed ticks do not use up checkLeft, so the check counts only unpacked physics
            // ticks.
            if (checkLeft <= 0 || base.vessel == null || base.vessel.packed)
                return;

            float d = (float)fDrive.GetValue(h);

            // a drive target changed since the zeroing ends the check
            if (Mathf.Abs(Mathf.DeltaAngle(d, d0)) > 1f)
            {
                checkLeft = 0;
                return;
            }

            float off = Mathf.Abs(Mathf.DeltaAngle(Angle(), d));
            // The first reading is the baseline, so a steady offset never trips the check. Only
            // growth past it does.
            if (checkLeft == CHECK_N)
                off0 = off;

            if (off <= off0 + CHECK_DEG)
            {
                checkLeft--;
                return;
            }

            checkLeft = 0;
            // Setting checkLeft to 0 first makes this restore run at most once per zeroing.
            Frame(jt, 0f, Quaternion.identity);
            Debug.LogWarning("[TelviRia] elbow: " + part.partInfo.name + " "
                + off.ToString("F1") + " deg off its drive angle " + d.ToString("F1")
                + " after the unpack: the joint kept its zero, the stock frame is back"
                + " (stops near -177)");
        }
    }
}
