/*
 * Fixed slot indices and action codes, two delegate shapes for moving vectors between kOS
 * structures and Vector3d, and environment interfaces through which helpers read, write and
 * convert kOS values by name. Each slot class numbers its slots from 0 without gaps and ends with
 * a count, so an input array sized by that count holds one value per slot.
 */
using kOS.Safe.Encapsulation;
using UnityEngine;

namespace TelviRia
{
    // Input slots of the ascent helper.
    public static class AscIn
    {
        /// <summary>
        /// Slots run 0 to 9, and N below is one past the highest, so adding a slot means raising N
        /// as well.
        /// </summary>
        public const int TIME = 0, FACING = 1, W = 2, VS = 3, VO = 4, UP = 5,
            PILOT = 6, AUTH = 7, MET = 8, DYNP = 9;
        public const int N = 10;
    }

    // Actions the DAP asks kOS to carry out.
    public static class DapAct
    {
        /// <summary>
        /// Action codes start at 1, not 0, and run to 12 without gaps.
        /// </summary>
        public const int LOCK = 1, SASOFF = 2, BRAKES = 3, GMBUNLOCK = 4,
            BTNTEXT = 5, BTNPRESSED = 6, RUDDEPLOY = 7, BRK = 8, LABEL = 9,
            LOGTXT = 10, PRINTAT = 11, FLUSH = 12;
    }

    // Input slots of the DAP.
    public static class DapIn
    {
        /// <summary>
        /// Indices run 0 to 22, matching N of 23.
        /// </summary>
        public const int W = 0, FV = 1, SV = 2, TV = 3, VS = 4, UP = 5,
            NORTH = 6, PS = 7, DYNP = 8, ALTI = 9, AGL = 10, AIRSPEED = 11,
            GSPEED = 12, STATUS = 13, THR = 14, TIME = 15, SAS = 16,
            BRAKES = 17, GIMBAL = 18, RUD0 = 19, RUD1 = 20, ELVLOCK = 21,
            RWY = 22;
        public const int N = 23;
    }

    /// <summary>
    /// DapVecOut below is the reverse conversion, from a vector back to a kOS structure.
    /// </summary>
    public delegate Vector3d DapVecIn(Structure s);

    public delegate Structure DapVecOut(Vector3d v);

    public static class EeCross
    {
        /// <summary>
        /// A static field, so one value is shared by every reader in the process.
        /// </summary>
        public static bool On;
    }

    // Input slots of the entry guidance.
    public static class EgIn
    {
        /// <summary>
        /// Indices run 0 to 11, matching N of 12.
        /// </summary>
        public const int TAL = 0, RV = 1, VV = 2, TLAT = 3, TLNG = 4,
            TROT = 5, DT = 6, DMEAS = 7, AOA = 8, FDN = 9, NOW = 10, PS = 11;
        public const int N = 12;
    }

    // Input slots of the glide helper, one block per mode.
    public static class GrIn
    {
        /// <summary>
        /// Each block restarts at 0, so a slot number only has meaning together with its block; N,
        /// NZ_N and AFN_N are the sizes of the three blocks.
        /// </summary>
        public const int DT = 0, ALT = 1, VREL = 2, GAM = 3, BANK = 4,
            DIT = 5, RADAR = 6, PS = 7;
        public const int N = 8;

        public const int NZ_AOA = 0, NZ_ALT = 1, NZ_VREL = 2, NZ_PS = 3;
        public const int NZ_N = 4;

        public const int AFN_NZT = 0, AFN_ALT = 1, AFN_VREL = 2, AFN_LO = 3,
            AFN_HI = 4, AFN_PS = 5;
        public const int AFN_N = 6;

        /// <summary>
        /// Mode codes 0 to 2.
        /// </summary>
        public const int MODE_NZ = 0, MODE_FCS = 1, MODE_AFN = 2;
    }

    // Input slots of the guidance helper.
    public static class GrdIn
    {
        /// <summary>
        /// Indices run 0 to 16, matching N of 17.
        /// </summary>
        public const int TIME = 0, FV = 1, TV = 2, SV = 3, VS = 4, W = 5,
            UP = 6, PS = 7, DYNP = 8, STK = 9, AUTH = 10, AC = 11, BK = 12,
            SSL = 13, PH = 14, VO = 15, GV = 16;
        public const int N = 17;
    }

    /// <summary>
    /// Values are fetched by name as kOS structures and turned into vectors and rotations, and back
    /// again, through the remaining members.
    /// </summary>
    public interface IAscEnv
    {
        Structure Get(string name);
        Vector3d Vec(Structure s);
        Structure MakeVec(Vector3d v);
        Quaternion Rot(Structure dir);
        Structure MakeDir(Quaternion q);
        Quaternion Inverse(Quaternion q);
        Quaternion Look(Vector3d fwd, Vector3d up);
        Quaternion Euler(Vector3d e);
    }

    public interface IDapEnv
    {
        Structure Get(string name);
        void Set(string name, Structure v);
        Vector3d Vec(Structure s);
        Structure MakeVec(Vector3d v);
        void LexSet(Structure lex, string key, Structure v);
        void ListAdd(Structure list, Structure v);
    }

    public interface IDrainValve
    {
        float Min { get; }
        float Max { get; }
        void Write(float rate);
    }

    public interface IEgEnv
    {
        Structure Get(string name);
        void Set(string name, Structure v);
        Vector3d Vec(Structure s);
    }

    public interface IGrEnv
    {
        Structure Get(string name);
        void Set(string name, Structure v);
    }

    public interface IGrdEnv
    {
        Structure Get(string name);
        void Set(string name, Structure v);
        void ListSet(string name, Structure list, int i, Structure v);
        Vector3d Vec(Structure s);
        Structure MakeVec(Vector3d v);
        Vector3d AngleAxisMul(double deg, Vector3d axis, Vector3d u);
    }

    public static class SailBus
    {
        /// <summary>
        /// A compile-time constant, so any branch that tests it is fixed when compiled.
        /// </summary>
        public const bool On = false;
    }
}
