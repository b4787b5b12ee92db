/*
 * Schedules simulated failures for a host across the three flight phases (ascent OPS1, orbit OPS2,
 * entry OPS3/OPS6) and mirrors the host's rules for which failures may latch. The host first calls
 * Host to set the program and its allowlisted codes, then calls Point at each callout, Tick on
 * every step and Result for each pick that Tick offered. Point records the ascent edges, plans the
 * engine-out backbone, releases waiting picks and may queue a scenario or a candidate. Tick draws
 * random failures into Pending and returns the first due pick that passes Workload and Check.
 * Every draw comes from U(seed, Draws), so a flight replays from its seed when calls arrive in the
 * same order, and Record/Restore carry that state across a save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace TelviRia
{
    // Failure supervisor: counting and staggering only. Which code,
    // where, which mode, and when.
    public sealed class SimSup
    {
        /// <summary>
        /// Difficulty levels index the per-level arrays below; index 0 is never read after Clamp,
        /// which maps anything below Easy to Normal.
        /// </summary>
        public const int Easy = 1;
        public const int Normal = 2;
        public const int Hard = 3;
        public const int Brutal = 4;
        /// <summary>
        /// Chance that Resolve draws "P" for a code declared "PT" at Brutal; every lower level uses
        /// an even 0.5.
        /// </summary>
        public const double BrutalPermShare = 0.75;
        /// <summary>
        /// Fraction of a surface draw given to the rudder targets when rudder and non-rudder
        /// candidates are both present, in PickRudderW and in HazardNow's reweighting.
        /// </summary>
        public const double RudderShare = 0.05;
        /// <summary>
        /// Brutal hazard multipliers in HazardNow: codes whose only mode is "T" are weighted ×0.3,
        /// codes that can go permanent ×1.5.
        /// </summary>
        public const double BrutalTransientW = 0.3;
        public const double BrutalPermW = 1.5;
        /// <summary>
        /// Phase indices into PickedPh, PhaseT, BrutalSlot, PhaseSpan and Sw02PermPhase; PhaseOf
        /// maps OPS1 to 0, OPS2 to 1 and every other program to 2.
        /// </summary>
        public const int PhAscent = 0;
        public const int PhOrbit = 1;
        public const int PhEntry = 2;
        /// <summary>
        /// Budget returned at Brutal, so Room stays large and the per-phase budget never limits
        /// picks there.
        /// </summary>
        public const int NoCap = 99;
        /// <summary>
        /// At Brutal, a slot only draws while fewer than two non-backbone picks are already due,
        /// and a confirm only chains a backup while fewer than two are pending.
        /// </summary>
        public const int BrutalBacklog = 2;
        /// <summary>
        /// Base and spread of the NO PILOT per-pick gap (see NoPilotGapOf); NoPilotGap is also the
        /// margin kept before the TAL edge in RTLS planning, and NoPilotSpan the grace Tick gives
        /// an unflyable pick.
        /// </summary>
        public const double NoPilotGap = 15.0;
        public const double NoPilotSpan = 60.0;
        public const double OrbitGap = 3.0;
        /// <summary>
        /// In orbit, half of the OMS and SW 02 point picks land 25 to 65 s after the edge instead
        /// of a lead before it.
        /// </summary>
        public const double OrbitInLo = 25.0;
        public const double OrbitInHi = 65.0;
        /// <summary>
        /// Workload holds every non-scenario pick within ±20 s of a known burn time; the same value
        /// is the minimum lead of a dying engine and the gap after the first RTLS 3EO engine.
        /// </summary>
        public const double BurnQuiet = 20.0;
        /// <summary>
        /// Sentinel for "no burn time"; Workload treats only tig above NoTig/2 as real.
        /// </summary>
        public const double NoTig = -1e6;
        /// <summary>
        /// Seconds a pick stays valid after its Due time before Tick drops it as expired.
        /// </summary>
        public const double PickLife = 600.0;
        /// <summary>
        /// Chance that eligible scenarios are tried at all, and also the chance that a backbone is
        /// dressed as a dying engine.
        /// </summary>
        public const double ScenarioShare = 0.2;
        /// <summary>
        /// Option bits carried on steps and picks into Check: same-part bypass, permanent SW
        /// allowed, gimbal lock not counted as thrust loss, paired failure allowed, third
        /// engine-out allowed, and pilot-only step.
        /// </summary>
        public const int OptSamePart = 1;
        public const int OptSwPerm = 2;
        public const int OptGimbalCtl = 4;
        public const int OptPair = 8;
        public const int OptPilotOnly = 32;
        public const int OptThird = 16;
        /// <summary>
        /// Outcome codes index OcName and AbortMix, and bit i of Reach marks outcome i as
        /// reachable.
        /// </summary>
        public const int OcOrbit = 0;
        public const int OcRtls = 1;
        public const int OcTal1 = 2;
        public const int OcTal2 = 3;
        public const int OcAoa = 4;
        public const int OcGreen = 5;
        public const int OcBlue2 = 6;
        public const int OcBlue3 = 7;
        public const int OcGreen3 = 8;
        public const int OcTal3 = 9;
        public const int OcAto3 = 10;
        public const int OcRtls3 = 11;
        public const int OcSplit3 = 12;
        public const int OcSplit2 = 13;
        public const int OcRtls2G = 14;
        public const int OcRtls2B = 15;
        /// <summary>
        /// Window, in seconds after an RTLS 2EO callout, for the second engine out of an RTLS 2EO
        /// outcome.
        /// </summary>
        public const double Rtls2Off1 = 2.0;
        public const double Rtls2Off2 = 8.0;
        /// <summary>
        /// All sixteen outcome bits set, so every outcome is reachable.
        /// </summary>
        public const int ReachAll = 65535;
        /// <summary>
        /// At Brutal, one code and target may fire at most 15 times in a flight, counted in Fired.
        /// </summary>
        public const int MaxRepeat = 15;
        /// <summary>
        /// Entry clock constants: the velocity the entry span is spread down to, and the floor on
        /// that velocity range so vK stays bounded near the end.
        /// </summary>
        public const double VrEnd = 760.0;
        public const double VrSpanMin = 300.0;
        /// <summary>
        /// Above this altitude in OPS3, before it has ever been crossed downward, PreEi holds and
        /// Tick freezes the schedule.
        /// </summary>
        public const double EiAlt = 121920.0;
        public const double FinalAlt = 6000.0;
        public const double FinalAltNoPilot = 25000.0;
        /// <summary>
        /// Floor on the entry clock rate, and the time constant of the smoothed deceleration in
        /// VClock.
        /// </summary>
        public const double ClockKt = 0.3;
        public const double DecelTau = 8.0;
        /// <summary>
        /// At Brutal, a permanent candidate is refused once LandUnits would exceed 10.
        /// </summary>
        public const int LandCap = 10;
        /// <summary>
        /// Per-phase caps in AtPhaseCap: 2 fires per code and target and 4 per code, each
        /// multiplied by the round number.
        /// </summary>
        public const int MaxPhaseRepeat = 2;
        public const int MaxCodePhase = 4;
        /// <summary>
        /// SW 03 may fire at most three times in a flight, pending scenario steps included.
        /// </summary>
        public const int Sw03FlightMax = 3;
        /// <summary>
        /// DrawRand only opens another cap round once 90 s have passed without a fire.
        /// </summary>
        public const double QuietRound = 90.0;
        /// <summary>
        /// Window after the V3 ATO edge (or MECO-NEAR) for the third engine of a 3EO ATO.
        /// </summary>
        public const double V3AtoOff1 = 0.5;
        public const double V3AtoOff2 = 1.5;
        public const double V3Gap = 8.0;
        /// <summary>
        /// Upper offset of the second engine after GREEN_OPEN for 2EO GREEN, and of the third
        /// engine after V3_TAL for 3EO TAL.
        /// </summary>
        public const double Green2Off2 = 18.0;
        public const double BlueSpread = 8.0;
        /// <summary>
        /// Window after GREEN3_OPEN for the second engine of a 3EO GREEN.
        /// </summary>
        public const double Green3Off1 = 1.0;
        public const double Green3Off2 = 3.0;
        /// <summary>
        /// Chance that a 3EO GREEN's third engine follows within 0.3 to 1.5 s of the second rather
        /// than 8 to 12 s.
        /// </summary>
        public const double Green3SuddenShare = 0.5;
        public const int DyingMin = 2;
        public const int CompoundMin = 3;
        /// <summary>
        /// Real-seconds bound used in backbone planning: the GREEN first-engine window ends this
        /// long before greenLo, and a dying engine's anchored window widens to at most this.
        /// </summary>
        public const double AnchorRealMin = 40.0;
        /// <summary>
        /// Recent holds the last three confirmed codes; the last one is weighted 0.15 and earlier
        /// ones 0.5 by RecentW.
        /// </summary>
        public const int VarietyMem = 3;
        public const double VarietyLast = 0.15;
        public const double VarietyRecent = 0.5;

        /// <summary>
        /// Static across instances: NO PILOT changes final-approach blocking, Check rules, scenario
        /// steps and spacing.
        /// </summary>
        public static bool NoPilot;
        /// <summary>
        /// Codes the host excludes outright; Check refuses them before any other rule.
        /// </summary>
        public static readonly HashSet<string> NoCodes = new HashSet<string>();
        /// <summary>
        /// Set by ChkI just before Check, whose FCS 01 rule reads it; calling Check directly uses
        /// whatever value was left.
        /// </summary>
        public static bool AbortArr;
        /// <summary>
        /// Per-phase chance, by seed, that a Brutal SW 02 may stay permanent (see Sw02PermOf).
        /// </summary>
        public static readonly double[] Sw02PermPhase = { 0.21, 0.15, 0.24 };
        public static readonly string[] LevelName = { "", "EASY", "NORMAL", "HARD", "BRUTAL" };
        /// <summary>
        /// Brutal slot length per phase; one random draw lands somewhere inside each slot of phase
        /// time.
        /// </summary>
        public static readonly double[] BrutalSlot = { 30.0, 150.0, 40.0 };
        /// <summary>
        /// Per-level inclusive budget range per phase; Brutal uses NoCap.
        /// </summary>
        private static readonly int[] BudLo = { 0, 1, 3, 5, NoCap };
        private static readonly int[] BudHi = { 0, 2, 4, 6, NoCap };
        /// <summary>
        /// Nominal span of each phase in seconds, used by Pace and by the entry clock's scale.
        /// </summary>
        private static readonly double[] PhaseSpan = { 420.0, 5400.0, 1400.0 };
        /// <summary>
        /// Seconds by which a point pick leads its edge, drawn uniformly per level.
        /// </summary>
        private static readonly double[] LeadLo = { 0, 60, 30, 10, 5 };
        private static readonly double[] LeadHi = { 0, 120, 60, 30, 15 };
        /// <summary>
        /// Per-level chance that a confirmed pick chains a backup, and the delay window for that
        /// backup.
        /// </summary>
        private static readonly double[] ChainP = { 0, 0, 0.25, 0.5, 0.75 };
        private static readonly double[] ChainLo = { 0, 0, 60, 30, 15 };
        private static readonly double[] ChainHi = { 0, 0, 120, 60, 30 };
        /// <summary>
        /// Scale applied to the summed hazard in the non-Brutal accumulator.
        /// </summary>
        private static readonly double[] RandFrac = { 0, 0.1, 0.25, 0.4, 0.5 };
        /// <summary>
        /// Per-level chance that a point schedules anything.
        /// </summary>
        private static readonly double[] PointP = { 0, 0.5, 0.6, 0.7, 0.8 };
        /// <summary>
        /// Workload blocks once this many unresolved failures stand; at Easy a single one blocks.
        /// </summary>
        private static readonly int[] Unresolved = { 0, 1, 2, 3, 4 };
        /// <summary>
        /// Per-level minimum gap between fires in seconds, tripled in orbit by SpacingOf; Brutal
        /// has none.
        /// </summary>
        private static readonly double[] Spacing = { 0, 120, 60, 30, 0 };
        /// <summary>
        /// Inside the spacing floor, a pick within DoubleWin seconds of the last fire may still go
        /// as a double with chance DoubleP; only Hard and Brutal allow it.
        /// </summary>
        private static readonly double[] DoubleWin = { 0, 0, 0, 20, 30 };
        private static readonly double[] DoubleP = { 0, 0, 0, 0.35, 0.6 };
        /// <summary>
        /// A permanent failure counts as unresolved in Workload until it is this many seconds old.
        /// </summary>
        private static readonly double[] Settle = { 0, 120, 90, 60, 45 };
        /// <summary>
        /// Names in outcome-code order; SetReach matches against these and OutcomeName returns
        /// them.
        /// </summary>
        public static readonly string[] OcName =
        {
            "ORBIT", "RTLS", "1EO TAL", "2EO TAL", "AOA", "2EO GREEN", "2EO BLUE", "3EO BLUE",
            "3EO GREEN", "3EO TAL", "3EO ATO", "3EO RTLS", "3EO SPLITS", "2EO SPLITS",
            "RTLS 2EO GREEN", "RTLS 2EO BLUE"
        };
        /// <summary>
        /// Per-level chance that the backbone outcome is a nominal orbit.
        /// </summary>
        private static readonly double[] OrbitP = { 0, 0.8, 0.7, 0.5, 0.35 };
        /// <summary>
        /// Abort weights by outcome; the reachable entries are summed, so they need not add to
        /// anything fixed. The RTLS 2EO entries weigh 0 and arise only through Rtls2Variant.
        /// </summary>
        public static readonly double[] AbortMix = { 0, 29.7, 22.5, 10.8, 9, 18, 3, 2, 1, 1, 1, 1, 1, 0, 0, 0 };
        /// <summary>
        /// Chance that a drawn 2EO GREEN or 2EO BLUE becomes its RTLS variant when that variant is
        /// reachable.
        /// </summary>
        public static double Rtls2Share = 0.5;
        private static readonly string[] Ssme = { "L", "C", "R" };
        private static readonly string[] Oms = { "L", "R" };
        private static readonly string[] Gpc = { "G1", "G2", "G3", "G4", "G5" };
        private static readonly string[] GpcPass = { "G1", "G2", "G3", "G4" };
        private static readonly string[] SplitTg = { "2-2" };
        private static readonly string[] PassAllTg = { "G1-G4" };
        /// <summary>
        /// RCS manifold targets; the first letter is the pod, which PartKey, LandUnits and Check's
        /// "ALL" lookups rely on.
        /// </summary>
        private static readonly string[] Rcs1 =
        {
            "F ALL", "L ALL", "R ALL",
            "F MANIFOLD 1", "F MANIFOLD 2", "F MANIFOLD 3", "F MANIFOLD 4",
            "L MANIFOLD 1", "L MANIFOLD 2", "L MANIFOLD 3", "L MANIFOLD 4",
            "R MANIFOLD 1", "R MANIFOLD 2", "R MANIFOLD 3", "R MANIFOLD 4"
        };
        private static readonly string[] Rcs2 = { "F ALL", "L ALL", "R ALL" };
        private static readonly string[] Rcs3 = { "F", "L", "R" };
        private static readonly string[] OmsLeak = { "FU", "OX", "BOTH" };
        /// <summary>
        /// Base jet list; Jets filters it by the host's JetNames.
        /// </summary>
        private static readonly string[] JetCand = { "F1F", "F2F", "F3F", "L1A", "L2A", "R1A", "R2A" };
        /// <summary>
        /// Set by the host; null means the full base list.
        /// </summary>
        public static string[] JetNames;
        private static readonly string[] Surf =
        {
            "ELEVON 1", "ELEVON 2", "ELEVON 3", "ELEVON 4", "BODY FLAP", "RUDDER L", "RUDDER R"
        };
        /// <summary>
        /// Flyable requires a code to have an entry here as well as in the host allowlist.
        /// </summary>
        public static readonly Dictionary<string, string> Workaround = new Dictionary<string, string>
        {
            { "MPS 01", "ABORT MODE ON THE ENGINES LEFT" },
            { "MPS 02", "PRESS / ABORT ON THE LOW THRUST" },
            { "MPS 03", "THE OTHER GIMBALS STEER" },
            { "OMS 01", "THE OTHER OMS ENGINE / RCS BURN" },
            { "OMS 02", "LONGER BURN / THE OTHER ENGINE" },
            { "OMS 03", "THE OTHER GIMBAL / RCS STEERS" },
            { "RCS 01", "MANIFOLD RE-OPEN / THE OTHER POD" },
            { "RCS 02", "THE OTHER JETS / LONGER FIRINGS" },
            { "FCS 01", "THE OTHER SURFACES TRIM" },
            { "DPS 01", "RE-ASSIGN THE DISPLAY / SPARE" },
            { "DPS 02", "RESTART THE GPC" },
            { "DPS 03", "HALT THE GPC, RE-ASSIGN THE DISPLAY / RESTART" },
            { "DPS 06", "THE OTHER GPCS VOTE IT OUT, RE-ASSIGN / RESTART" },
            { "DPS 04", "PICK THE GOOD PAIR / BFS ENGAGE" },
            { "DPS 05", "BFS ENGAGE" },
            { "SW 01", "CSS (MANUAL) / RESTART SW" },
            { "SW 02", "RAW-DATA FLYING / RESTART SW" },
            { "SW 03", "RE-SELECT THE PAGE" },
            { "OMS 04", "ISOLATE THE TANK / BURN ON THE OTHER" },
            { "RCS 03", "MANIFOLD CLOSE / THE OTHER POD" },
            { "RCS 04", "MANIFOLD CLOSE / DESELECT THE JET" }
        };
        /// <summary>
        /// Callout definitions read by Point: a name, the programs it serves as space-joined words,
        /// a minimum level, a shift and candidates. Each candidate is "code@spec", resolved by
        /// Resolve, where "*" means any target and '/' joins a list.
        /// </summary>
        public static readonly SimPointDef[] Points =
        {
            new SimPointDef("ABORT_RTLS", "OPS1", 1, 0, new[] { "MPS 01@*", "MPS 02@*", "MPS 03@*" }),
            new SimPointDef("ABORT_TAL", "OPS1", 1, 0, new[] { "MPS 01@*", "MPS 02@*", "MPS 03@*" }),
            new SimPointDef("ABORT_ATO", "OPS1", 1, 0, new[] { "MPS 01@*", "MPS 02@*" }),
            new SimPointDef("MECO", "OPS1", 1, 0, new[] { "MPS 02@*", "MPS 03@*", "DPS 02@G1/G2/G3/G4", "DPS 03@G1/G2/G3/G4", "DPS 06@G1/G2/G3/G4", "DPS 04@2-2", "DPS 05@G1-G4", "SW 03@*" }),
            new SimPointDef("OMS1_TIG", "OPS1 OPS2", 2, 0, new[] { "OMS 01@*", "OMS 02@*", "OMS 03@*", "RCS 02@*", "OMS 04@FU/OX" }),
            new SimPointDef("OMS2_TIG", "OPS1 OPS2", 1, 0, new[] { "OMS 01@*", "OMS 02@*", "OMS 03@*", "RCS 01@F MANIFOLD 1/L MANIFOLD 1/R MANIFOLD 1", "RCS 02@*", "OMS 04@FU/OX" }),
            new SimPointDef("BURN_TIG", "OPS2", 1, 0, new[] { "OMS 01@*", "OMS 02@*", "OMS 03@*", "RCS 01@F MANIFOLD 1/L MANIFOLD 1/R MANIFOLD 1", "RCS 02@*", "SW 02@*", "DPS 02@G1/G2/G3/G4", "DPS 03@G1/G2/G3/G4", "DPS 06@G1/G2/G3/G4", "SW 03@*", "OMS 04@FU/OX", "RCS 03@*", "RCS 04@*" }),
            new SimPointDef("DEORBIT_TIG", "OPS2", 1, 0, new[] { "OMS 01@*", "OMS 02@*", "OMS 03@*", "RCS 01@F MANIFOLD 1/L MANIFOLD 1/R MANIFOLD 1", "RCS 02@*", "SW 02@*", "DPS 02@G1/G2/G3/G4", "DPS 03@G1/G2/G3/G4", "DPS 06@G1/G2/G3/G4", "SW 03@*", "OMS 04@FU/OX", "RCS 03@*", "RCS 04@*" }),
            new SimPointDef("EI", "OPS3 OPS6", 1, 60, new[] { "RCS 01@F MANIFOLD 1/L MANIFOLD 1/R MANIFOLD 1/F ALL", "RCS 02@*", "DPS 02@G1/G2/G3/G4", "DPS 03@G1/G2/G3/G4", "DPS 06@G1/G2/G3/G4", "DPS 04@2-2", "DPS 05@G1-G4", "SW 01@*", "SW 02@*", "SW 03@*", "RCS 03@*", "RCS 04@*" }),
            new SimPointDef("ROLL_REV", "OPS3 OPS6", 2, 0, new[] { "RCS 02@*", "DPS 02@G1/G2/G3/G4", "DPS 03@G1/G2/G3/G4", "DPS 06@G1/G2/G3/G4", "DPS 04@2-2", "DPS 05@G1-G4", "FCS 01@ELEVON 1/ELEVON 2/ELEVON 3/ELEVON 4", "SW 03@*" }),
            new SimPointDef("TAEM", "OPS3 OPS6", 1, 0, new[] { "FCS 01@*", "SW 02@*", "DPS 01@G1/G2/G3/G4", "DPS 02@G1/G2/G3/G4", "DPS 03@G1/G2/G3/G4", "DPS 06@G1/G2/G3/G4", "DPS 04@2-2", "DPS 05@G1-G4", "SW 03@*" }),
            new SimPointDef("HAC", "OPS3 OPS6", 2, 0, new[] { "SW 01@*", "SW 02@*", "FCS 01@BODY FLAP/RUDDER L/RUDDER R" }),
            new SimPointDef("PREFLARE", "OPS3 OPS6", 3, 0, new[] { "SW 02@*", "FCS 01@BODY FLAP" }),
            new SimPointDef("PPA", "OPS1", 1, 0, new[] { "DPS 02@G1/G2/G3/G4", "DPS 03@G1/G2/G3/G4", "DPS 06@G1/G2/G3/G4", "DPS 04@2-2", "DPS 05@G1-G4", "SW 03@*" }),
            new SimPointDef("ET_SEP", "OPS1", 2, 20, new[] { "DPS 02@G1/G2/G3/G4", "DPS 03@G1/G2/G3/G4", "DPS 06@G1/G2/G3/G4", "DPS 04@2-2", "DPS 05@G1-G4", "SW 03@*" }),
            new SimPointDef("GUID_INIT", "OPS6", 1, 0, new[] { "DPS 02@G1/G2/G3/G4", "DPS 03@G1/G2/G3/G4", "DPS 06@G1/G2/G3/G4", "DPS 04@2-2", "DPS 05@G1-G4", "SW 03@*", "RCS 02@*" }),
            new SimPointDef("COAST", "OPS6", 2, 20, new[] { "RCS 02@*", "DPS 02@G1/G2/G3/G4", "DPS 03@G1/G2/G3/G4", "DPS 06@G1/G2/G3/G4", "DPS 04@2-2", "DPS 05@G1-G4", "SW 03@*", "RCS 01@F MANIFOLD 1/L MANIFOLD 1/R MANIFOLD 1" }),
            new SimPointDef("ROLL_FIRST", "OPS3 OPS6", 2, 20, new[] { "RCS 02@*", "DPS 02@G1/G2/G3/G4", "DPS 03@G1/G2/G3/G4", "DPS 06@G1/G2/G3/G4", "DPS 04@2-2", "DPS 05@G1-G4", "SW 03@*", "FCS 01@ELEVON 1/ELEVON 2/ELEVON 3/ELEVON 4" })
        };
        /// <summary>
        /// Scenario templates read by ScenEligible and StartScenario. Each step gives an offset
        /// from the anchor, a code, a target spec, a fixed value and a mode. A spec "=k" or "~k"
        /// names step k's drawn target (the same one, or any other).
        /// </summary>
        public static readonly SimTemplate[] Templates =
        {
            new SimTemplate("OMS CASCADE", "DEORBIT_TIG", 3, "THE OMS-TO-RCS FALLBACK GONE", new SimStep[]
            {
                new SimStep(-30, "OMS 01", "L/R", "", "P"),
                new SimStep(90, "RCS 01", "L ALL", "", "T"),
                new SimStep(90, "RCS 01", "R ALL", "", "T")
            }),
            new SimTemplate("THE LONG LEAK", "BURN_TIG", 2, "THE OPRP CHECK, THEN THE ENGINE", new SimStep[]
            {
                new SimStep(-300, "OMS 04", "FU/OX", "0.05 KG/S", "P"),
                new SimStep(0, "OMS 01", "L/R", "", "P")
            }),
            new SimTemplate("DEAD DISPLAY", "DEORBIT_TIG", 1, "RE-ASSIGN THE GNC DISPLAY", new SimStep[]
            {
                new SimStep(-600, "DPS 01", "G1", "", "P")
            }),
            new SimTemplate("THE HALF-BLIND ENTRY", "EI", 2, "RAW-DATA FLYING, THEN A GPC", new SimStep[]
            {
                new SimStep(60, "SW 02", "ENTRY", "", "T"),
                new SimStep(180, "DPS 02", "G2", "", "T")
            }),
            new SimTemplate("STUCK JET", "BURN_TIG", 2, "DESELECT A JET FAILED ON", new SimStep[]
            {
                new SimStep(-30, "RCS 04", "*", "STUCK ON", "T")
            }),
            new SimTemplate("DOUBLE VOTE", "EI", 3, "TWO GPCS DOWN, THE DISPLAYS MOVED", new SimStep[]
            {
                new SimStep(120, "DPS 02", "G1", "", "T"),
                new SimStep(240, "DPS 01", "G2", "", "P")
            }),
            new SimTemplate("FROZEN FLAP", "TAEM", 1, "TRIM WITHOUT THE BODY FLAP", new SimStep[]
            {
                new SimStep(0, "FCS 01", "BODY FLAP", "", "P")
            }),
            new SimTemplate("AUTO LOST ON FINAL", "HAC", 2, "CSS TO TOUCHDOWN", new SimStep[]
            {
                new SimStep(0, "SW 01", "ENTRY", "", "T").Op(OptPilotOnly)
            }),
            new SimTemplate("LOST IN THE FLYBACK", "PPA", 3, "RTLS GUIDANCE LOST AT THE PITCH-AROUND", new SimStep[]
            {
                new SimStep(0, "SW 02", "ASCENT", "", "T")
            }),
            new SimTemplate("SICK GPC ON THE CLIMB", "ABORT_TAL ABORT_ATO", 3, "A GPC SICK, THEN DEAD, AT THE BOUNDARY", new SimStep[]
            {
                new SimStep(-30, "DPS 02", "G1/G2/G3/G4", "", "T"),
                new SimStep(30, "DPS 01", "=0", "", "P").Op(OptSamePart)
            }),
            new SimTemplate("BLIND MECO", "MECO", 3, "THE CREW CUTS OFF BY HAND", new SimStep[]
            {
                new SimStep(-30, "SW 02", "ASCENT", "", "P").Sp(10).Op(OptSwPerm)
            }),
            new SimTemplate("THE BAD BOUNDARY", "ABORT_TAL ABORT_ATO", 2, "A LOW ENGINE AT THE ABORT BOUNDARY", new SimStep[]
            {
                new SimStep(-20, "MPS 02", "L/C/R", "75 %", "P").Sp(10)
            }).Orbit(),
            new SimTemplate("ATO SQUEEZE", "ABORT_ATO", 3, "A LOW ENGINE JUST AFTER ATO OPENS", new SimStep[]
            {
                new SimStep(30, "MPS 02", "L/C/R", "75 %", "P")
            }).Orbit(),
            new SimTemplate("TIRED PAIR", "BURN_TIG", 2, "ONE ENGINE LOW, THE OTHER ENGINE GIMBAL LOCKED", new SimStep[]
            {
                new SimStep(-60, "OMS 02", "L/R", "70 %", "P").Op(OptPair),
                new SimStep(0, "OMS 03", "~0", "", "P").Op(OptPair)
            }),
            new SimTemplate("GIMBAL AT TIG", "OMS1_TIG OMS2_TIG BURN_TIG DEORBIT_TIG", 1, "A LOCKED GIMBAL JUST BEFORE THE BURN", new SimStep[]
            {
                new SimStep(-60, "OMS 03", "L/R", "", "P")
            }),
            new SimTemplate("THE WRONG PAGE", "DEORBIT_TIG", 2, "THE BURN PAGE FROZEN, THEN THE BURN GUIDANCE", new SimStep[]
            {
                new SimStep(-120, "SW 03", "PAGE", "FROZEN", "T"),
                new SimStep(-10, "SW 02", "ORBIT BURN", "", "T"),
                new SimStep(-10, "SW 03", "PAGE", "FROZEN", "T").Lv(3).Soft()
            }),
            new SimTemplate("GPC SHUFFLE", "DEORBIT_TIG", 3, "A GPC RESTARTS, THEN ANOTHER, AT IGNITION", new SimStep[]
            {
                new SimStep(-20, "DPS 02", "G1/G2/G3/G4", "", "T"),
                new SimStep(0, "DPS 02", "~0", "", "T")
            }),
            new SimTemplate("THE DRIP BEFORE DEORBIT", "DEORBIT_TIG", 3, "AN OMS LEAK, ISOLATE THE TANK", new SimStep[]
            {
                new SimStep(-900, "OMS 04", "OX", "0.2 KG/S", "T")
            }),
            new SimTemplate("LEAKY POD", "*", 2, "A LEAKING POD, THEN A MODULE OFF", new SimStep[]
            {
                new SimStep(0, "RCS 03", "L", "5 %/MIN", "T").Op(OptPair),
                new SimStep(600, "RCS 01", "L MANIFOLD 3", "", "P").Op(OptPair | OptSamePart)
            }).In("OPS2"),
            new SimTemplate("THIN AFT", "EI", 2, "THE AFT JETS THIN", new SimStep[]
            {
                new SimStep(60, "RCS 01", "L MANIFOLD 1", "", "P").Op(OptPair | OptSamePart),
                new SimStep(300, "RCS 02", "L ALL", "75 %", "P").Op(OptPair | OptSamePart)
            }),
            new SimTemplate("HOT JET ON ENTRY", "EI", 3, "DESELECT AN AFT JET FAILED ON", new SimStep[]
            {
                new SimStep(120, "RCS 04", "L1A/L2A/R1A/R2A", "STUCK ON", "T")
            }),
            new SimTemplate("ALPHA FAIL", "EI", 2, "THE ALPHA LOOP FAILS: PITCH TO CSS", new SimStep[]
            {
                new SimStep(90, "SW 02", "ALPHA MOD", "", "")
            }),
            new SimTemplate("TAL TROUBLE", "GUID_INIT", 2, "A GPC AND THE TRAJECTORY PAGE AT GUIDANCE INITIATE", new SimStep[]
            {
                new SimStep(0, "DPS 02", "G1/G2/G3/G4", "", "T"),
                new SimStep(4, "SW 03", "PAGE", "FROZEN", "T")
            }),
            new SimTemplate("REVERSAL SURPRISE", "ROLL_REV", 3, "THE DAP DROPS AS THE FIRST REVERSAL STARTS", new SimStep[]
            {
                new SimStep(0, "SW 01", "ENTRY", "", "T"),
                new SimStep(60, "FCS 01", "ELEVON 1/ELEVON 2/ELEVON 3/ELEVON 4", "", "P")
            }).Revs(1),
            new SimTemplate("STIFF ELEVON", "ROLL_REV", 3, "AN ELEVON STIFF, THEN A RUDDER AT TAEM", new SimStep[]
            {
                new SimStep(0, "FCS 01", "ELEVON 1/ELEVON 2/ELEVON 3/ELEVON 4", "", "P"),
                new SimStep(0, "FCS 01", "RUDDER L/RUDDER R", "", "P").After("TAEM")
            }).Revs(1),
            new SimTemplate("LATE REVERSAL", "ROLL_REV", 3, "GUIDANCE DROPS AT THE SECOND REVERSAL", new SimStep[]
            {
                new SimStep(0, "SW 02", "ENTRY", "", "T")
            }).Revs(2),
            new SimTemplate("HANDOVER HAZE", "TAEM", 2, "TAEM GUIDANCE DROPS, THE HORIZ SIT FREEZES", new SimStep[]
            {
                new SimStep(0, "SW 02", "TAEM", "", "T"),
                new SimStep(6, "SW 03", "PAGE", "FROZEN", "T")
            }),
            new SimTemplate("SPEEDBRAKE HALF", "TAEM", 3, "ONE RUDDER HALF FROZEN: UNEVEN DRAG, YAW TRIM", new SimStep[]
            {
                new SimStep(0, "FCS 01", "RUDDER L/RUDDER R", "", "P")
            }),
            new SimTemplate("LATE SURPRISE", "PREFLARE", 3, "THE BODY FLAP FROZEN, GUIDANCE GONE FOR GOOD", new SimStep[]
            {
                new SimStep(0, "FCS 01", "BODY FLAP", "", "P"),
                new SimStep(8, "SW 02", "*", "", "P").Op(OptSwPerm | OptPilotOnly)
            }),
            new SimTemplate("DARK DECK", "*", 2, "ONE DISPLAY GPC GONE, THE OTHER DISPLAY BLANK", new SimStep[]
            {
                new SimStep(0, "DPS 01", "G1/G2", "", "P"),
                new SimStep(3, "SW 03", "PAGE", "BLANK", "T")
            }).In("OPS1 OPS3 OPS6")
        };

        /// <summary>
        /// Count of draws taken from the flight seed; Draw post-increments it, so any added or
        /// removed draw shifts every later value.
        /// </summary>
        public long Draws;
        public int Picked;
        /// <summary>
        /// True after a non-scenario pick was confirmed inside the spacing floor; while it holds,
        /// Workload allows no further double.
        /// </summary>
        public bool DblOpen;
        /// <summary>
        /// Non-Brutal accumulator: Acc integrates the hazard rate and fires when it reaches the
        /// exponential threshold E.
        /// </summary>
        public double Acc;
        /// <summary>
        /// 0 until the ascent backbone is planned, or judged to need nothing; then 1, so TryPlan
        /// runs its plan once.
        /// </summary>
        public int Bb;
        /// <summary>
        /// Count of ROLL_REV callouts seen, matched against a template's reversal number.
        /// </summary>
        public int RevSeen;
        /// <summary>
        /// Set once the OPS3 altitude drops to EiAlt; cleared by Host on a program change.
        /// </summary>
        private bool eiSeen;
        /// <summary>
        /// Supervisor clock value when the entry clock started, and the clock seconds per unit of
        /// velocity lost.
        /// </summary>
        private double vA;
        private double vK;
        /// <summary>
        /// Real time at the last VClock call, and the smoothed velocity decrease per real second.
        /// </summary>
        private double vReal;
        private double vrDec;
        private bool vrLive;
        /// <summary>
        /// Draw counter and accumulator of the free-play stream, kept apart from the flight seed's
        /// draws.
        /// </summary>
        private long randDraws;
        private double randAcc;
        /// <summary>
        /// Set by Confirm: whether the last pick fired inside the spacing floor, and the gap since
        /// the previous fire.
        /// </summary>
        public bool LastWasDouble;
        public double LastGap;
        /// <summary>
        /// Global switches for the Brutal landing guard, the orbit-flight ascent MPS cover and the
        /// variety weighting.
        /// </summary>
        public static bool LandGuardOn = true;
        public static bool CoverMpsOn = true;
        /// <summary>
        /// Variety weight for a code that has never fired; VarietyW multiplies it by the recency
        /// weight.
        /// </summary>
        public static double VarietyNew = 6.0;
        public static bool VarietyOn = true;

        /// <summary>
        /// Confirmed non-backbone picks per phase, and supervisor seconds accumulated per phase by
        /// Tick.
        /// </summary>
        public readonly int[] PickedPh = new int[3];
        public readonly double[] PhaseT = new double[3];
        /// <summary>
        /// Starts far in the past so the first pick never meets the spacing floor.
        /// </summary>
        public double LastFire = -1e9;
        /// <summary>
        /// Non-positive means the next accumulator threshold is still to be drawn.
        /// </summary>
        public double E = -1;
        /// <summary>
        /// Phase time of the next Brutal slot draw; negative until drawn, and reset by Host on a
        /// program change.
        /// </summary>
        public double SlotAt = -1;
        /// <summary>
        /// Confirmed fires per "code|target" over the flight, backbone included; feeds the repeat
        /// cap and variety.
        /// </summary>
        public readonly Dictionary<string, int> Fired = new Dictionary<string, int>();
        /// <summary>
        /// -1 uses the seed's outcome; otherwise forces that outcome index.
        /// </summary>
        public int Force = -1;
        public int Reach = ReachAll;
        /// <summary>
        /// Names of the scenarios and the "DYING ENGINE" dress already used; each runs at most once
        /// per flight.
        /// </summary>
        public readonly HashSet<string> Started = new HashSet<string>();
        /// <summary>
        /// Host-set velocity and altitude; -1 means not reported.
        /// </summary>
        public double Vr = -1;
        public double Alt = -1;
        /// <summary>
        /// Entry velocity at clock start, and the last supervisor clock value (-1 before the first
        /// VClock).
        /// </summary>
        private double vr0 = -1;
        private double vNow = -1;
        private double lastVn = -1;
        private double vrPrev = -1;
        private double lastTickNow = -1;
        /// <summary>
        /// Real time of each ascent callout from Point; -1 until seen, and planning treats any
        /// value not above 0 as unknown.
        /// </summary>
        private double edgeTal = -1;
        private double edgeAto = -1;
        private double edgeRtn = -1;
        private double greenLo = -1;
        private double greenHi = -1;
        private double edgeSrb = -1;
        private double edgeT2 = -1;
        private double edgeV3T = -1;
        private double edgeV3A = -1;
        private double edgeTo = -1;
        private double edgeAo = -1;
        private double edgeGo = -1;
        private double edgeG3 = -1;
        private double edgeMn = -1;
        private double edgeLate = -1;
        private double edgeR2G = -1;
        private double edgeR2B = -1;
        /// <summary>
        /// Scheduled picks in insertion order. A non-empty Wait ("MARK:offset" or
        /// "AFTER:offset:notBefore") parks a pick with Due and Expire at 1e18 until it is released.
        /// </summary>
        public readonly List<SimPick> Pending = new List<SimPick>();
        /// <summary>
        /// Upper-cased host program; empty until Host, and Tick, Point and StartNamed do nothing
        /// while it is empty.
        /// </summary>
        public string Prog = "";
        public readonly HashSet<string> Codes = new HashSet<string>();
        /// <summary>
        /// Free-play seed, taken from the clock unless RandSeed sets it.
        /// </summary>
        private long randSeed = DateTime.UtcNow.Ticks;
        private double randE = -1;
        /// <summary>
        /// Reason the last pick was held or dropped, for display.
        /// </summary>
        public string LastWhy = "";
        /// <summary>
        /// Phase-scoped fire counts keyed "phase|code|target", and rounds opened per phase key;
        /// both feed AtPhaseCap.
        /// </summary>
        public readonly Dictionary<string, int> FiredPh = new Dictionary<string, int>();
        public readonly Dictionary<string, int> PhRound = new Dictionary<string, int>();
        /// <summary>
        /// Phase from the last Point or Tick; AtPhaseCap keys its counts off it.
        /// </summary>
        private string phNow = "";
        /// <summary>
        /// Overrides the 3EO ATO name once Relabel3EoAto ran.
        /// </summary>
        public string OcLabel = "";
        public readonly List<string> Recent = new List<string>();

        /// <summary>
        /// Rudder failures may be drawn only at Brutal and only with a pilot aboard.
        /// </summary>
        public static bool RudderOk(int level) { return !NoPilot && level >= Brutal; }
        public static bool RudderRule(string code)
        {
            // The rudder weighting and filter apply to FCS 01 only while its declared modes
            // include "P".
            return code == "FCS 01" && ModesOf(code).IndexOf('P') >= 0;
        }
        public static bool IsRudder(string target) { return target == "RUDDER L" || target == "RUDDER R"; }
        /// <summary>
        /// True only for a non-empty spec whose every '/' part is a rudder; "RUDDER L/ELEVON 1" is
        /// false.
        /// </summary>
        private static bool RudderOnly(string spec)
        {
            if (spec.Length == 0) return false;
            foreach (var part in spec.Split('/')) if (!IsRudder(part)) return false;
            return true;
        }
        // The rudders share a small part of the draw; the other surfaces
        // take the rest.
        private static string PickRudderW(string[] c, double u)
        {
            // Splits the candidates into rudders and others and rescales u into the chosen group.
            // With u = 0.03 the rudders are drawn at 0.03/0.05 = 0.6; with u = 0.5 the others at
            // (0.5-0.05)/0.95 ≈ 0.47. If either group is empty the plain pick is used.
            var r = new List<string>();
            var m = new List<string>();
            foreach (var x in c) { if (IsRudder(x)) r.Add(x); else m.Add(x); }
            if (r.Count == 0 || m.Count == 0) return Pick(c, u);
            if (u >= RudderShare) return Pick(m.ToArray(), (u - RudderShare) / (1.0 - RudderShare));
            return Pick(r.ToArray(), u / RudderShare);
        }
        // An SW 02's phase, by its target.
        private static int Sw02PhaseOf(string tg)
        {
            // Any target other than ASCENT or ORBIT BURN, such as ENTRY, TAEM, A/L or ALPHA MOD,
            // counts as entry.
            if (tg == "ASCENT") return PhAscent;
            if (tg == "ORBIT BURN") return PhOrbit;
            return PhEntry;
        }
        // A permanent SW 02 already standing in this phase.
        private static bool Sw02PermStanding(FailState s, int ph)
        {
            // Only unhealed and healing entries in s.List are seen; a pending SW 02 does not
            // count.
            foreach (var x in s.List)
                if (x.Code == "SW 02" && x.Mode == "P" && Sw02PhaseOf(x.Target) == ph) return true;
            return false;
        }

        // Whether this seed's software loss in the phase may stay permanent.
        public static bool Sw02PermOf(long seed, int ph)
        {
            // Fixed per seed and phase and independent of Draws. Multiplication binds before xor,
            // so the seed is xored with the constant times ph+1, and each phase uses its own
            // counter.
            return U(seed ^ 0x5DEECE66DL * (ph + 1), 60221 + ph) < Sw02PermPhase[ph];
        }
        public static double NoPilotGapOf(double u)
        {
            // Squaring u skews gaps short: u = 0 gives 15 s, u = 0.5 gives 30 s, and u near 1
            // approaches 75 s.
            return NoPilotGap + NoPilotSpan * u * u;
        }
        public static int Clamp(int lv)
        {
            // Out-of-range levels map inward: 0 or negative becomes Normal and 7 becomes Brutal.
            if (lv < Easy) return Normal;
            return lv <= Brutal ? lv : Brutal;
        }
        // The backbone outcome for a seed: orbit, or an abort drawn from
        // the reachable mix.
        public static int OutcomeOf(long seed, int lv, int reach = ReachAll)
        {
            // The first draw decides orbit against OrbitP; the second is scaled by the total
            // reachable abort weight and walked down the list. With all outcomes reachable the
            // total is 100, so u = 0.4 gives 40 - 29.7 = 10.3, then 10.3 - 22.5 < 0 selects 1EO
            // TAL.
            lv = Clamp(lv);
            long sd = seed ^ 4354685564936845355L;
            if (U(sd, 31337) < OrbitP[lv]) return OcOrbit;
            double tot = 0;
            for (int i = 1; i < OcName.Length; i++)
                if ((reach & 1 << i) != 0) tot += AbortMix[i];
            // Happens when Reach excludes every weighted abort, so the backbone stays orbit.
            if (tot <= 0) return OcOrbit;
            double u = U(sd, 31338) * tot;
            int lastOc = 0;
            for (int i = 1; i < OcName.Length; i++)
            {
                if ((reach & 1 << i) == 0 || AbortMix[i] <= 0) continue;
                lastOc = i;
                u -= AbortMix[i];
                if (u < 0) return Rtls2Variant(sd, i, reach);
            }
            // Reached only when rounding leaves u at or just above zero after the loop; falls back
            // to the last weighted reachable outcome.
            return Rtls2Variant(sd, lastOc, reach);
        }
        private static int Rtls2Variant(long sd, int oc, int reach)
        {
            // Only 2EO BLUE and 2EO GREEN have RTLS variants; a variant needs its own Reach bit
            // and a third seeded draw under Rtls2Share.
            int v = oc == OcBlue2 ? OcRtls2B : oc == OcGreen ? OcRtls2G : -1;
            if (v < 0 || (reach & 1 << v) == 0 || Rtls2Share <= 0) return oc;
            return U(sd, 31339) < Rtls2Share ? v : oc;
        }
        // Engines out in an outcome.
        public static int EoOf(int oc)
        {
            // Engines lost in each outcome; RTLS, 1EO TAL and AOA fall to the default of one.
            switch (oc)
            {
                case OcOrbit: return 0;
                case OcTal2: case OcGreen: case OcBlue2: case OcSplit2: case OcRtls2G: case OcRtls2B:
                    return 2;
                case OcBlue3: case OcGreen3: case OcTal3: case OcAto3: case OcRtls3: case OcSplit3:
                    return 3;
                default: return 1;
            }
        }
        public static bool Is2eo(int oc) { return EoOf(oc) == 2; }
        public static int PhaseOf(string prog)
        {
            // Any program other than OPS1 or OPS2, the empty one included, counts as entry.
            if (prog == "OPS1") return PhAscent;
            if (prog == "OPS2") return PhOrbit;
            return PhEntry;
        }
        public static string PhaseName(int ph)
        {
            switch (ph)
            {
                case PhOrbit: return "ORBIT";
                case PhAscent: return "ASCENT";
                default: return "ENTRY";
            }
        }
        // Per-phase failure budget, seed-drawn within the level's range.
        public static int BudgetOf(long seed, int lv, int ph)
        {
            // Draws an index into the level's inclusive range. At Hard, 3 to 4 gives n = 2, so u =
            // 0.7 gives d = 1 and a budget of 4. The d ≥ n guard keeps u close to 1 inside the
            // range.
            lv = Clamp(lv);
            if (lv >= Brutal) return NoCap;
            int n = BudHi[lv] - BudLo[lv] + 1;
            int d = (int)(U(seed ^ 0x2545F4914F6CDD1DL * (ph + 1), 7919 + ph) * n);
            return BudLo[lv] + (d >= n ? n - 1 : d);
        }
        /// <summary>
        /// Uses the current program's phase, so the same flight has a separate budget per phase.
        /// </summary>
        public int Budget(FailState s) { return BudgetOf(s.SeedHash, s.Difficulty, Ph); }
        public int Ph { get { return PhaseOf(Prog); } }
        public int PhasePicked { get { return PickedPh[Ph]; } }
        /// <summary>
        /// Rate that would spend the remaining room over the remaining phase span, with at least 30
        /// s assumed left. Room 2 with 1000 s of entry left gives 0.002 per second. Tick uses it as
        /// a floor on the hazard rate.
        /// </summary>
        private double Pace(FailState s, int lv)
        {
            return Math.Max(0, Room(s))
                    / Math.Max(30.0, PhaseSpan[Ph] - PhaseT[Ph]);
        }
        // The live candidate list: this install's jets, when the host
        // reported them, else the full base.
        public static string[] Jets()
        {
            // Keeps the base order, filtered to the host's jets; if none match, the host's own
            // list is returned as it stands.
            var a = JetNames;
            if (a == null) return JetCand;
            var r = new List<string>();
            foreach (var j in JetCand) if (Array.IndexOf(a, j) >= 0) r.Add(j);
            return r.Count > 0 ? r.ToArray() : a;
        }
        public static string Scope(string prog)
        {
            if (prog == "OPS1") return "ASCENT";
            if (prog == "OPS2") return "ORBIT";
            return "ENTRY";
        }
        /// <summary>
        /// An empty array means the code has no target in this program; Resolve, ScenEligible and
        /// Tick all treat that as not flyable now.
        /// </summary>
        public static string[] Targets(string prog, string code, string phase)
        {
            switch (code)
            {
                case "MPS 01": case "MPS 02": case "MPS 03":
                    return prog == "OPS1" ? Ssme : new string[0];
                case "OMS 01": case "OMS 02": case "OMS 03": return prog == "OPS2" ? Oms : new string[0];
                case "RCS 01": return prog == "OPS1" ? new string[0] : Rcs1;
                case "RCS 02": return prog == "OPS1" ? new string[0] : Rcs2;
                case "OMS 04": return prog == "OPS2" ? OmsLeak : new string[0];
                case "RCS 03": return prog == "OPS1" ? new string[0] : Rcs3;
                case "RCS 04": return prog == "OPS1" ? new string[0] : Jets();
                case "FCS 01": return prog == "OPS3" || prog == "OPS6" ? Surf : new string[0];
                case "DPS 01": case "DPS 02": return Gpc;
                case "DPS 03": case "DPS 06": return GpcPass;
                case "DPS 04": return prog == "OPS2" ? new string[0] : SplitTg;
                case "DPS 05": return prog == "OPS2" ? new string[0] : PassAllTg;
                case "SW 01": return new[] { Scope(prog) };
                case "SW 02":
                    if (prog == "OPS1") return new[] { "ASCENT" };
                    if (prog == "OPS2") return new[] { "ORBIT BURN" };
                    // Entry SW 02 follows the phase: TAEM and A/L are their own targets,
                    // everything else is ENTRY.
                    return new[] { phase == "TAEM" || phase == "A/L" ? phase : "ENTRY" };
                case "SW 03": return new[] { "PAGE" };
                default: return new string[0];
            }
        }
        public static string[] Values(string code)
        {
            switch (code)
            {
                case "MPS 02": return new[] { "60 %", "75 %" };
                case "OMS 02": return new[] { "70 %", "85 %" };
                case "RCS 02": return new[] { "50 %", "75 %" };
                case "SW 03": return new[] { "FROZEN", "BLANK" };
                case "OMS 04": return new[] { "0.05 KG/S", "0.2 KG/S" };
                case "RCS 03": return new[] { "1 %/MIN", "5 %/MIN" };
                case "RCS 04": return new[] { "STUCK OFF", "STUCK ON" };
                default: return new[] { "" };
            }
        }
        // The declared mode letters, one source with the protocol
        private static string ModesOf(string code)
        {
            // Declared modes come from the FailState table; an unknown code yields "", which
            // Resolve and Feasible treat as "P".
            var f = FailState.Find(code);
            return f != null ? f.Modes : "";
        }
        // The per-code hazard weight (percent) by program.
        public static double Hazard(string prog, string code)
        {
            // Weights are percent figures per second of step; HazardNow divides by 100 and Tick
            // multiplies by the step length. Codes not listed for a program weigh 0 and are
            // skipped.
            if (prog == "OPS1")
            {
                switch (code)
                {
                    case "MPS 01": return 0.08;
                    case "MPS 02": return 0.02;
                    case "MPS 03": return 0.01;
                    case "DPS 01": return 0.005;
                    case "DPS 02": return 0.01;
                    case "DPS 03": return 0.004;
                    case "DPS 06": return 0.003;
                    case "DPS 04": return 0.012;
                    case "DPS 05": return 0.003;
                    case "SW 01": return 0.005;
                    case "SW 02": return 0.005;
                    case "SW 03": return 0.01;
                    default: return 0.0;
                }
            }
            if (prog == "OPS2")
            {
                switch (code)
                {
                    case "OMS 01": return 0.05;
                    case "OMS 02": return 0.03;
                    case "OMS 03": return 0.03;
                    case "RCS 01": return 0.003;
                    case "RCS 02": return 0.007;
                    case "OMS 04": return 0.01;
                    case "RCS 03": return 0.003;
                    case "RCS 04": return 0.002;
                    case "DPS 01": return 0.005;
                    case "DPS 02": return 0.01;
                    case "DPS 03": return 0.004;
                    case "DPS 06": return 0.003;
                    case "SW 01": return 0.005;
                    case "SW 02": return 0.01;
                    case "SW 03": return 0.01;
                    default: return 0.0;
                }
            }
            if (prog == "OPS3" || prog == "OPS6")
            {
                switch (code)
                {
                    case "RCS 01": return 0.0008;
                    case "RCS 02": return 0.0015;
                    case "FCS 01": return 0.002;
                    case "RCS 03": return 0.0007;
                    case "RCS 04": return 0.0005;
                    case "DPS 01": return 0.001;
                    case "DPS 02": return 0.002;
                    case "DPS 03": return 0.0008;
                    case "DPS 06": return 0.0006;
                    case "DPS 04": return 0.004;
                    case "DPS 05": return 0.0008;
                    case "SW 01": return 0.001;
                    case "SW 02": return 0.002;
                    case "SW 03": return 0.003;
                    default: return 0.0;
                }
            }
            return 0.0;
        }
        /// <summary>
        /// Backup specs for Confirm's chain: "~" means any target but the one just failed, "=" the
        /// same one, "*" any, otherwise a fixed target.
        /// </summary>
        private static string[] Backups(string code)
        {
            switch (code)
            {
                case "MPS 01": return new[] { "MPS 02@~", "MPS 03@~" };
                case "MPS 02": case "MPS 03": return new[] { "MPS 03@~", "MPS 02@~" };
                case "OMS 01": return new[] { "OMS 02@~", "OMS 03@~", "RCS 02@L ALL", "RCS 01@L MANIFOLD 1" };
                case "OMS 02": case "OMS 03":
                    return new[] { "OMS 01@=", "RCS 01@L MANIFOLD 1", "RCS 02@L ALL" };
                case "RCS 01": return new[] { "RCS 02@L ALL", "RCS 02@F ALL", "OMS 03@L", "OMS 03@R" };
                case "RCS 02": return new[] { "RCS 01@F MANIFOLD 1", "RCS 01@L MANIFOLD 1" };
                case "FCS 01": return new[] { "FCS 01@~", "RCS 02@L ALL" };
                case "DPS 01": case "DPS 02": case "DPS 03": case "DPS 04": case "DPS 05":
                case "DPS 06":
                    return new[] { "DPS 02@~", "SW 03@PAGE" };
                case "SW 01": return new[] { "SW 03@PAGE", "DPS 02@~" };
                case "SW 02": return new[] { "SW 01@*", "SW 03@PAGE" };
                case "SW 03": return new[] { "DPS 02@~" };
                default: return new string[0];
            }
        }

        // A drawn value as a double in [0, 1) (splitmix64 finalizer).
        public static double U(long seed, long counter)
        {
            // counter+1 keeps counter 0 from returning the plain mix of the seed; the multiply
            // wraps under unchecked. The final line keeps the top 53 bits and scales them into [0,
            // 1).
            ulong z = (ulong)(seed + unchecked((long)0x9E3779B97F4A7C15UL) * (counter + 1));
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            z ^= z >> 31;
            return (z >> 11) * (1.0 / (1UL << 53));
        }
        public bool PreEi
        {
            // True only in OPS3 while the reported altitude stays above EiAlt and has never
            // dropped to it; Tick then holds the schedule.
            get { return Prog == "OPS3" && Alt > EiAlt && !eiSeen; }
        }
        public static bool FinalBlocked(string code)
        {
            // Codes dropped or refused once InFinal holds.
            return code == "SW 01" || code == "SW 02" || code == "DPS 04" || code == "DPS 05";
        }
        public bool InFinal(string prog, string phase)
        {
            // Final approach matters only with NO PILOT. Ascent is final once S2_LATE has been
            // seen; entry is final in A/L, in TAEM, or at any reported altitude up to 25000.
            if (!NoPilot) return false;
            if (prog == "OPS1") return edgeLate > 0;
            string up = (phase ?? "").Trim().ToUpperInvariant();
            if (up == "A/L") return true;
            if (prog != "OPS3" && prog != "OPS6") return false;
            if (up == "TAEM") return true;
            return Alt > 0 && Alt <= FinalAltNoPilot;
        }
        public bool VrClock { get { return vrLive; } }
        public double ClockRate
        {
            // 1 outside the entry clock; in entry, clock seconds per real second, never below
            // ClockKt.
            get { return !vrLive ? 1.0 : Math.Max(ClockKt, vK * Math.Max(vrDec, 0)); }
        }
        public double VStart { get { return vA; } }
        // The supervisor clock: real time, except in entry, where it runs
        // off the velocity bleed so the phase span fits the entry.
        public double VClock(double now, string phase)
        {
            // The first call pins the clock to real time, so the supervisor clock starts equal to
            // now.
            if (vNow < 0) { vNow = now; vReal = now; }
            double real = Math.Max(now - vReal, 0);
            double vn = vNow + real;
            if (Ph == PhEntry && Vr > 0 && phase != "A/L")
            {
                if (vr0 < 0)
                {
                    vr0 = Vr;
                    vA = vn;
                    // Scale that spreads the entry span over the velocity still to lose. Vr = 7500
                    // gives 1400 / (7500 - 760) ≈ 0.208 clock seconds per unit of velocity.
                    vK = PhaseSpan[PhEntry] / Math.Max(VrSpanMin, vr0 - VrEnd);
                    vrPrev = Vr;
                    vrDec = 0;
                }
                else if (vrPrev < 0) vrPrev = Vr;
                else if (real > 0)
                {
                    double dec = (vrPrev - Vr) / real;
                    // Exponential smoothing of the measured decrease; one real second moves vrDec
                    // about 12 % of the way toward the new value.
                    vrDec += (1 - Math.Exp(-real / DecelTau)) * (dec - vrDec);
                    vrPrev = Vr;
                }
                // Rescales so the span still left covers the velocity still left. After 700 clock
                // seconds at Vr = 3760 it is 700 / 3000 ≈ 0.233, and with vrDec = 10 the clock
                // runs 2.33 times real time.
                vK = Math.Max(0, PhaseSpan[PhEntry] - (vNow - vA)) / Math.Max(VrSpanMin, Vr - VrEnd);
                vn = vNow + real * Math.Max(ClockKt, vK * Math.Max(vrDec, 0));
                vrLive = true;
            }
            else
            {
                // Outside entry, or in A/L, or before Vr is reported, the clock advances one for
                // one with real time.
                vrPrev = -1;
                vrLive = false;
            }
            vNow = vn;
            vReal = now;
            return vn;
        }
        public void Reset()
        {
            // Clears the schedule and counters for a new flight; Prog, Codes, Reach, eiSeen, vA,
            // vK, vReal and the free-play stream are left as they are.
            Draws = 0;
            Picked = 0;
            PickedPh[0] = PickedPh[1] = PickedPh[2] = 0;
            PhaseT[0] = PhaseT[1] = PhaseT[2] = 0;
            LastFire = -1e9;
            Acc = 0;
            E = -1;
            Pending.Clear();
            Fired.Clear();
            FiredPh.Clear();
            PhRound.Clear();
            Recent.Clear();
            LastWhy = "";
            DblOpen = false;
            LastWasDouble = false;
            Force = -1;
            Bb = 0;
            OcLabel = "";
            vr0 = -1;
            vNow = -1;
            lastVn = -1;
            Vr = -1;
            vrPrev = -1;
            vrDec = 0;
            vrLive = false;
            SlotAt = -1;
            RevSeen = 0;
            Started.Clear();
            edgeTal = edgeAto = edgeRtn = greenLo = greenHi = edgeSrb = edgeT2 = edgeV3T = edgeV3A
                = edgeTo = edgeAo = edgeGo = edgeG3 = edgeMn = edgeLate = edgeR2G = edgeR2B = -1;
        }
        // The host's program and its allowlisted codes (';'-joined).
        public void Host(string prog, string codes)
        {
            // Pending picks are dropped only when both programs are set and their phases differ;
            // OPS3 to OPS6 keeps them.
            string p = (prog ?? "").Trim().ToUpperInvariant();
            if (Prog.Length > 0 && p.Length > 0 && PhaseOf(p) != PhaseOf(Prog)) Pending.Clear();
            // A new program restarts the entry clock anchors and the Brutal slot. vNow is kept, so
            // the supervisor clock runs on without a jump.
            if (Prog != p)
            {
                lastTickNow = -1;
                vr0 = -1;
                lastVn = -1;
                vrPrev = -1;
                vrDec = 0;
                SlotAt = -1;
                eiSeen = false;
            }
            Prog = p;
            Codes.Clear();
            foreach (var c in (codes ?? "").Split(';'))
            {
                string t = c.Trim().ToUpperInvariant();
                if (t.Length > 0) Codes.Add(t);
            }
        }
        private double Draw(FailState s)
        {
            // Each call consumes one counter value; the draw order in every caller is part of the
            // seed's replay.
            return U(s.SeedHash, (Draws++));
        }
        /// <summary>
        /// Maps u in [0, 1) to an index; the guard keeps u at the top of the range on the last
        /// element.
        /// </summary>
        private static T Pick<T>(T[] a, double u) { int i = (int)(u * a.Length); return a[i >= a.Length ? a.Length - 1 : i]; }
        // Live entries first, then an optional candidate.
        private static List<F> Account(FailState s, string code, string target, string mode, double now, string value = "")
        {
            // A flat snapshot of the live list, with healing entries flagged as Fixing, plus the
            // candidate at time now when code is non-null.
            var l = new List<F>();
            foreach (var e in s.List)
                l.Add(new F { C = e.Code, T = e.Target, M = e.Mode, V = e.Value, At = e.At, Fixing = e.HealAt >= 0 });
            if (code != null) l.Add(new F { C = code, T = target, M = mode, V = value ?? "", At = now, Fixing = false });
            return l;
        }
        private static bool StuckOn(string v) { return v == "STUCK ON" || v == "FAIL ON"; }
        private static bool Has(List<F> l, string c, string t) { foreach (var x in l) if (x.C == c && x.T == t) return true; return false; }
        private static int Count(List<F> l, string c)
        {
            int n = 0; foreach (var x in l) if (x.C == c) n++; return n;
        }
        public static bool IsGpcCode(string c)
        {
            return c == "DPS 01" || c == "DPS 02" || c == "DPS 03" || c == "DPS 06";
        }
        private static bool GpcDown(List<F> l, string g)
        {
            // Any GPC code counts, transient included.
            foreach (var x in l) if (x.T == g && IsGpcCode(x.C)) return true;
            return false;
        }
        // The permanent GPC losses only.
        private static bool GpcPerm(List<F> l, string g)
        {
            // Only DPS 01, or DPS 03 in "P" mode, marks a GPC as lost for good.
            foreach (var x in l)
                if (x.T == g && (x.C == "DPS 01" || (x.C == "DPS 03" && x.M == "P")))
                    return true;
            return false;
        }
        // Failures sharing a physical part: the host refuses a second on
        // the same part, so backups must too. SW 01's program instances
        // are separate: no key.
        public static string PartKey(string code, string target)
        {
            // The pod letter is the key for every RCS manifold and leak, so "L MANIFOLD 3" under
            // RCS 01 and "L" under RCS 03 share "RCS L".
            if (code == "RCS 01" || code == "RCS 02" || code == "RCS 03")
                return "RCS " + (target.Length > 0 ? target.Substring(0, 1) : "");
            if (code == "RCS 04") return "JET " + target;
            if (code == "OMS 04") return "OMSTANK " + target;
            if (code == "OMS 01" || code == "OMS 02" || code == "OMS 03") return "OMS " + target;
            if (code == "MPS 01" || code == "MPS 02" || code == "MPS 03") return "MPS " + target;
            if (IsGpcCode(code)) return "GPC " + target;
            if (code == "FCS 01") return "FCS " + target;
            return "";
        }
        // One unit per standing permanent failure that bears on the landing
        // (one per RCS pod).
        private static int LandUnits(List<F> l)
        {
            // Only standing permanent entries count. RCS 01 and RCS 02 share one unit per pod, so
            // "L MANIFOLD 1" and "L ALL" together add 1; an RCS 04 counts only when stuck on.
            int u = 0;
            var g = new HashSet<string>();
            foreach (var x in l)
            {
                if (x.M != "P" || x.Fixing) continue;
                switch (x.C)
                {
                    case "FCS 01": u++; break;
                    case "SW 01": if (x.T == "ENTRY") u++; break;
                    case "SW 02": if (x.T == "ENTRY" || x.T == "TAEM" || x.T == "A/L") u++; break;
                    case "RCS 01": case "RCS 02":
                        var k = x.T.Length > 0 ? x.T.Substring(0, 1) : "";
                        if (g.Add(k)) u++;
                        break;
                    case "RCS 03": u++; break;
                    case "RCS 04": if (StuckOn(x.V)) u++; break;
                    case "OMS 01": u++; break;
                    case "OMS 04": u++; break;
                }
            }
            return u;
        }
        /// <summary>
        /// Counts the live list alone, with no candidate added.
        /// </summary>
        public static int LandUnits(FailState s) { return LandUnits(Account(s, null, null, null, 0)); }
        // The host's own legality rulings, mirrored: why a candidate may
        // not latch ("" when legal)
        public static string Check(FailState s, string prog, string code, string target,
                string mode, int level, double now, bool landOk = false, int opt = 0, string value = "")
        {
            // Rules run in order and the first refusal is returned; "" means the candidate may
            // latch.
            if (NoCodes.Contains(code)) return "EXCLUDED BY THE HOST (NO CODES)";
            level = Clamp(level);
            // The duplicate test uses the list without the candidate; every rule below sees the
            // list with it appended.
            if (Has(Account(s, null, null, null, now), code, target)) return "ALREADY FAILED";
            var l = Account(s, code, target, mode, now, value);
            bool howard = level >= Hard;
            // Ascent engine rules: no failure on an engine already out, thrust kept for one open
            // abort mode, and gimbal control kept.
            if (code.StartsWith("MPS", StringComparison.Ordinal))
            {
                // With OptGimbalCtl, a locked gimbal is not counted as a thrust loss; only engines
                // still running are counted.
                if (code != "MPS 01" && Has(l, "MPS 01", target)) return "THAT SSME IS OUT";
                int last = Count(l, "MPS 01");
                var offs = new HashSet<string>();
                int gLocks = 0;
                foreach (var x in l)
                {
                    if (x.C == "MPS 02" || (x.C == "MPS 03" && (opt & OptGimbalCtl) == 0))
                        if (!Has(l, "MPS 01", x.T)) offs.Add(x.T);
                    if (x.C == "MPS 03" && !Has(l, "MPS 01", x.T)) gLocks++;
                }
                // Effective thrust is 3 minus engines out minus half per degraded engine; one out
                // plus one low gives 1.5 and is refused. The backbone exception (landOk with MPS
                // 01) lets a second engine out through, or a third with OptThird, only while no
                // engine is degraded.
                if (3 - last - 0.5 * offs.Count < 2
                        && (!landOk || code != "MPS 01"
                            || (last != 2 && (last != 3 || (opt & OptThird) == 0) || offs.Count != 0)))
                    return "ASCENT THRUST (ONE ABORT MODE OPEN)";
                // More than one locked gimbal on running engines is refused.
                if (gLocks > 1) return "ASCENT CONTROL (ONE LOCKED GIMBAL)";
                if (code == "MPS 03")
                    foreach (var x in l)
                        if (x.C == "MPS 01" && x.T != target)
                            return "ASCENT CONTROL (A LOCKED GIMBAL WITH ANOTHER SSME OUT)";
                if (code == "MPS 01")
                    foreach (var x in l)
                        if (x.C == "MPS 03" && x.T != target && !Has(l, "MPS 01", x.T))
                            return "ASCENT CONTROL (AN SSME OUT WITH ANOTHER GIMBAL LOCKED)";
            }
            if (code.StartsWith("OMS", StringComparison.Ordinal) && code != "OMS 04")
            {
                // OMS engine rules: nothing on an engine that is out, never two engines out, and
                // below Hard failures on only one engine unless paired.
                if (code != "OMS 01" && Has(l, "OMS 01", target)) return "THAT OMS ENGINE IS OUT";
                var omsEng = new HashSet<string>();
                foreach (var x in l)
                    if (x.C == "OMS 01" || x.C == "OMS 02" || x.C == "OMS 03")
                        omsEng.Add(x.T);
                if (Count(l, "OMS 01") > 1) return "DEORBIT (ONE OMS ENGINE)";
                // A paired template (OptPair) may put a failure on each engine only while neither
                // is out.
                if (!howard && omsEng.Count > 1)
                    if ((opt & OptPair) == 0 || Count(l, "OMS 01") != 0)
                        return "DEORBIT (EASY / NORMAL: ONE OMS ENGINE FAILED)";
            }
            if (code == "RCS 01" || code == "RCS 02")
            {
                // Looks at RCS 01 "ALL" losses. Both aft pods off is refused if either is
                // permanent, and at any level below Hard; a permanent forward pod loss is refused
                // below Hard.
                bool lAll = false, rAll = false, perm = false;
                foreach (var x in l)
                {
                    if (x.C != "RCS 01") continue;
                    if (x.T == "L ALL") { lAll = true; if (x.M == "P") perm = true; }
                    if (x.T == "R ALL") { rAll = true; if (x.M == "P") perm = true; }
                    if (x.T == "F ALL" && x.M == "P" && !howard)
                        return "ORBIT ATTITUDE (EASY / NORMAL: FWD JETS)";
                }
                if (lAll && rAll)
                {
                    if (perm) return "ENTRY CONTROL (AFT JETS)";
                    if (!howard) return "ENTRY CONTROL (EASY / NORMAL: AFT JETS)";
                }
                // A pod with its RCS 01 "ALL" off takes no further manifold or jet-degrade failure
                // on that pod.
                string def = (target.Length > 0 ? target.Substring(0, 1) : "") + " ALL";
                if (code == "RCS 02" && Has(l, "RCS 01", def)) return "THOSE JETS ARE OFF";
                if (code == "RCS 01" && target != def && Has(l, "RCS 01", def)) return "THOSE JETS ARE OFF";
                // Counts aft-pod entries rather than distinct pods, so two failures on the left
                // pod also reach the limit below Hard.
                int aftPods = 0;
                foreach (var x in l)
                    if ((x.C == "RCS 01" || x.C == "RCS 02")
                        && (x.T.StartsWith("L", StringComparison.Ordinal) || x.T.StartsWith("R", StringComparison.Ordinal)))
                        aftPods++;
                if (!howard && aftPods > 1 && (opt & OptPair) == 0) return "ENTRY CONTROL (EASY / NORMAL: ONE AFT RCS FAILURE)";
            }
            if (code == "OMS 04")
            {
                // OMS leak rules. High means the 0.2 KG/S rate. A permanent BOTH-tank leak needs
                // Brutal if high and Hard if low; a permanent single-tank leak needs Hard only
                // when high. Two leaks may stand from Hard up, never BOTH together with a single
                // tank.
                bool high = value.StartsWith("0.2", StringComparison.Ordinal);
                int leaks = 0; bool bothL = false, oneL = false;
                foreach (var x in l)
                    if (x.C == "OMS 04" && !x.Fixing)
                    {
                        leaks++;
                        if (x.T == "BOTH") bothL = true; else oneL = true;
                    }
                if (leaks > (howard ? 2 : 1)) return "DEORBIT (OMS PROPELLANT: ONE LEAK)";
                if (bothL && oneL) return "DEORBIT (OMS PROPELLANT: THE TANKS ARE LEAKING)";
                if (mode == "P" && (target == "BOTH" ? (high ? level < Brutal : !howard) : (high && !howard)))
                    return "DEORBIT (OMS PROPELLANT: A PERMANENT LEAK)";
                if (mode != "P" && target == "BOTH" && level < Normal) return "DEORBIT (EASY: ONE TANK LEAKS)";
            }
            if (code == "RCS 03")
            {
                // RCS leak rules. High is 5 %/MIN. Permanent leaks need Hard, only one may stand,
                // and a permanent high leak is allowed only at Brutal on the forward pod.
                bool high = value.StartsWith("5", StringComparison.Ordinal);
                int n3 = 0, perms = 0;
                foreach (var x in l)
                    if (x.C == "RCS 03" && !x.Fixing) { n3++; if (x.M == "P") perms++; }
                if (n3 > (howard ? 2 : 1)) return "ORBIT / ENTRY (RCS PROPELLANT: ONE LEAK)";
                if (perms > 1) return "ENTRY CONTROL (RCS PROPELLANT: ONE PERMANENT LEAK)";
                if (mode == "P")
                {
                    if (!howard) return "ENTRY CONTROL (EASY / NORMAL: RCS PROPELLANT MUST BE SHUT OFF)";
                    if (high && !(level >= Brutal && target == "F")) return "ENTRY CONTROL (RCS PROPELLANT: A PERMANENT 5 %/MIN LEAK)";
                }
            }
            if (code == "RCS 04")
            {
                // Jets: at most one failed below Hard and three from Hard; stuck-on permanent only
                // at Brutal; at most one stuck on, or two at Brutal.
                int jets = 0, sticks = 0;
                foreach (var x in l)
                    if (x.C == "RCS 04" && !x.Fixing) { jets++; if (StuckOn(x.V)) sticks++; }
                if (jets > (howard ? 3 : 1)) return "CONTROL (SINGLE JETS: ONE AT A TIME)";
                if (StuckOn(value) && mode == "P" && level < Brutal) return "CONTROL (A JET STUCK ON FOR GOOD)";
                if (sticks > (level >= Brutal ? 2 : 1)) return "CONTROL (TWO JETS STUCK ON)";
            }
            if (code == "FCS 01")
            {
                // NO PILOT refuses any permanent rudder, and any permanent surface on an abort
                // arrival (AbortArr from ChkI).
                if (mode == "P" && NoPilot && IsRudder(target)) return "LANDING (NO PILOT: NO SPEEDBRAKE TO LAND WITH)";
                if (mode == "P" && NoPilot && AbortArr) return "LANDING (NO PILOT: A FROZEN SURFACE ON AN ABORT ARRIVAL)";
                int n = Count(l, "FCS 01");
                if (n > (howard ? 2 : 1)) return "LANDING (FROZEN SURFACES)";
                if ((Has(l, "FCS 01", "ELEVON 1") && Has(l, "FCS 01", "ELEVON 2"))
                    || (Has(l, "FCS 01", "ELEVON 3") && Has(l, "FCS 01", "ELEVON 4")))
                    return "LANDING (TWO ELEVONS ONE SIDE)";
                if (Has(l, "FCS 01", "RUDDER L") && Has(l, "FCS 01", "RUDDER R"))
                    return "LANDING (BOTH RUDDERS)";
            }
            if (code == "DPS 04" || code == "DPS 05")
            {
                // The common-set failures are refused in orbit, need Hard for the split and Brutal
                // for the pass fail, and never stand two at once.
                if (prog == "OPS2") return "COMMON SET (NO PASS SET IN ORBIT)";
                if (code == "DPS 04" && !howard) return "COMMON SET (SPLIT: HARD AND ABOVE)";
                if (code == "DPS 05" && level < Brutal) return "COMMON SET (PASS FAIL: BRUTAL ONLY)";
                if (Count(l, "DPS 04") + Count(l, "DPS 05") > 1) return "COMMON SET (ONE AT A TIME)";
                if (code == "DPS 05" && GpcDown(l, "G5")) return "COMMON SET (NO BFS: G5 DOWN)";
                if (code == "DPS 04")
                    foreach (var g in new[] { "G1", "G2", "G3", "G4" })
                        if (GpcDown(l, g)) return "COMMON SET (A PASS GPC IS DOWN: NO 2-2 TO SPLIT)";
            }
            if (IsGpcCode(code))
            {
                // Once a common-set failure stands, no GPC failure may join it.
                if (Count(l, "DPS 04") + Count(l, "DPS 05") > 0)
                    return "DISPLAYS (SET SPLIT / PASS FAILED)";
                int down = 0;
                foreach (var g in new[] { "G1", "G2", "G3", "G4" })
                    if (GpcDown(l, g)) down++;
                bool pass = code == "DPS 02" || code == "DPS 06"
                    || (code == "DPS 03" && mode == "T");
                // Healthy pass GPCs required out of four: 1 for a pass-type failure at Brutal, 2
                // at Hard and up, 3 below. At Normal a second GPC down leaves 4 - 2 = 2 < 3 and is
                // refused.
                int need = pass && level >= Brutal ? 1 : (howard ? 2 : 3);
                if (4 - down < need) return "DISPLAYS (GOOD PASS GPCS)";
                // The display pair is G1 with G4 in orbit and G1 with G2 elsewhere; both lost for
                // good is refused at any level, and both down at all below Hard.
                string disp = prog == "OPS2" ? "G4" : "G2";
                if (GpcPerm(l, "G1") && GpcPerm(l, disp))
                    return "DISPLAYS (BOTH DISPLAY GPCS)";
                if (!howard && GpcDown(l, "G1") && GpcDown(l, disp))
                    return "DISPLAYS (EASY / NORMAL: BOTH DISPLAY GPCS)";
            }
            if (code == "SW 01" || code == "SW 02")
            {
                if (mode == "P" && NoPilot) return "MANUAL FLIGHT (NO PILOT: SAIL FLIES)";
                // Permanent software loss needs Hard. Below Brutal, a permanent ASCENT or ENTRY
                // loss also needs OptSwPerm, while ORBIT BURN, TAEM and A/L may go permanent at
                // Hard.
                if (mode == "P")
                    if (!howard || (level < Brutal && (target == "ASCENT" || target == "ENTRY") && (opt & OptSwPerm) == 0))
                        return "MANUAL FLIGHT (" + target + " SOFTWARE MUST RESTART)";
                int swN = 0;
                foreach (var x in l)
                    if ((x.C == "SW 01" || x.C == "SW 02") && !x.Fixing) swN++;
                if (!howard && swN > 1) return "MANUAL FLIGHT (EASY / NORMAL: ONE SOFTWARE LOSS)";
            }
            // The same-part test reads the live list only, healing entries included; OptSamePart
            // lets a template stack failures on one part.
            string partKey = PartKey(code, target);
            if (partKey.Length > 0 && (opt & OptSamePart) == 0)
                foreach (var x in s.List)
                    if (PartKey(x.Code, x.Target) == partKey)
                        return x.Mode == "P" ? "THAT PART IS DOWN FOR GOOD" : "THAT PART IS ALREADY FAILED";
            // The landing guard counts the candidate itself, so it refuses the permanent that
            // would make 11 units.
            if (level >= Brutal && LandGuardOn && mode == "P" && LandUnits(l) > LandCap)
                return "LANDING (TOO MANY PERMANENT FAILURES)";
            return "";
        }
        // The per-level spacing floor, tripled in orbit except for the
        // OMS point picks.
        private double SpacingOf(int lv, SimPick p)
        {
            // Orbit triples the floor for every pick but the OMS point picks: Normal's 60 s
            // becomes 180 s for a random OMS or any non-OMS pick. Brutal's 0 stays 0.
            bool orbit = p != null && p.Code != null
                && p.Code.StartsWith("OMS", StringComparison.Ordinal)
                && p.Src != null && p.Src.StartsWith("POINT", StringComparison.Ordinal);
            return Spacing[lv] * (Prog == "OPS2" && !orbit ? 3 : 1);
        }
        // The spacing and settle rule for any pick, scenario included.
        public string Workload(FailState s, int level, double now, double tig, SimPick p = null)
        {
            level = Clamp(level);
            // Scenario picks skip spacing, burn quiet and unresolved checks; only NO PILOT at
            // Brutal spaces them by the pick's own gap.
            if (p != null && IsScen(p))
            {
                if (NoPilot && level >= Brutal && now - LastFire < PickGap(s, p)) return "SPACING";
                return "";
            }
            if (tig > NoTig / 2 && tig > -BurnQuiet && tig < BurnQuiet) return "BURN QUIET TIME";
            // Backbone picks skip spacing and the unresolved count but still respect burn quiet
            // time.
            if (p != null && IsBb(p)) return "";
            double since = now - LastFire;
            double floor = SpacingOf(level, p);
            // NO PILOT at Brutal spaces every pick by its seeded gap and allows no doubles.
            bool nopLadder = NoPilot && !(level < Brutal);
            if (nopLadder) floor = Math.Max(floor, PickGap(s, p));
            if (since < floor)
            {
                // A pick inside the floor may go as a double only within DoubleWin, with no double
                // open and no earlier refusal. At Hard (floor 30, window 20) a pick 12 s after the
                // last fire draws once against 0.35, while one 25 s after is spaced.
                if (nopLadder || p == null || since < 0 || since > DoubleWin[level]
                        || DoubleWin[level] <= 0 || DblOpen || p.Dbl == 2)
                    return "SPACING";
                // The double draw happens once per pick and is kept in Dbl (1 allowed, 2 refused),
                // so rechecks draw nothing more.
                if (p.Dbl == 0) p.Dbl = Draw(s) < DoubleP[level] ? 1 : 2;
                if (p.Dbl != 1) return "SPACING";
            }
            // Unresolved means not healing and either transient or permanent but younger than
            // Settle.
            int bad = 0;
            foreach (var x in s.List)
                if (x.HealAt < 0 && (x.Mode == "T" || now - x.At < Settle[level])) bad++;
            if (bad >= Unresolved[level]) return "UNRESOLVED";
            return "";
        }
        // NO PILOT's per-pick gap: each pick's own seeded window,
        // frozen at its first real check.
        private double PickGap(FailState s, SimPick p)
        {
            // The gap is drawn on the first check with a pick and stored on it, so later checks
            // reuse it without consuming draws.
            if (p == null) return NoPilotGap;
            if (p.Gap < 0) p.Gap = NoPilotGapOf(Draw(s));
            return p.Gap;
        }
        // Schedulable: host-allowlisted and with a known workaround.
        private bool Flyable(string code)
        {
            return Codes.Contains(code) && Workaround.ContainsKey(code);
        }
        // The scenario-only shapes: everything stock offers, plus the
        // alpha-loop target for an entry SW 02.
        public static string[] ScenTargets(string prog, string code, string phase)
        {
            // Adds ALPHA MOD beside ENTRY only for entry SW 02 outside TAEM and A/L, where Targets
            // returns just ENTRY.
            var ht = Targets(prog, code, phase);
            if (code == "SW 02" && (prog == "OPS3" || prog == "OPS6") && ht.Length == 1 && ht[0] == "ENTRY")
                return new[] { "ENTRY", "ALPHA MOD" };
            return ht;
        }
        // Resolves a spec ("*", "=", "~" or '/'-joined targets) to a
        // target, value and mode.
        private bool Resolve(FailState s, string code, string spec, string own,
                string phase, out string tg, out string vl, out string md, bool scen = false)
        {
            // Returns false before any draw when the code is blocked in final or has no target
            // here. Otherwise it takes one draw for the target, one for the value and, for "PT"
            // codes, one for the mode.
            tg = vl = md = "";
            if (FinalBlocked(code) && InFinal(Prog, phase)) return false;
            var ht = scen ? ScenTargets(Prog, code, phase) : Targets(Prog, code, phase);
            if (ht.Length == 0) return false;
            string[] Pool;
            if (spec == "*") Pool = ht;
            else if (spec == "=") Pool = new[] { own };
            else if (spec == "~")
            {
                var p = new List<string>();
                foreach (var t in ht) if (t != own) p.Add(t);
                Pool = p.ToArray();
            }
            else Pool = spec.Split('/');
            var r = new List<string>();
            // A target must be one this program offers, not already failed, and under the repeat
            // cap; only non-scenario resolves also check the phase caps.
            foreach (var t in Pool)
                if (Array.IndexOf(ht, t) >= 0 && s.IndexOf(code, t) < 0 && !AtRepeatCap(s, code, t)
                        && (scen || !AtPhaseCap(code, t))) r.Add(t);
            if (RudderRule(code) && !RudderOk(Clamp(s.Difficulty)))
                r.RemoveAll(IsRudder);
            if (r.Count == 0) return false;
            tg = RudderRule(code) ? PickRudderW(r.ToArray(), Draw(s)) : Pick(r.ToArray(), Draw(s));
            vl = Pick(Values(code), Draw(s));
            string m = ModesOf(code);
            // Codes declared "PT" draw their mode; any other declaration takes its first letter,
            // and an unknown code defaults to "P".
            md = m == "PT" ? (Draw(s) < (Clamp(s.Difficulty) >= Brutal ? BrutalPermShare : 0.5) ? "P" : "T")
                : (m.Length > 0 ? m.Substring(0, 1) : "P");
            return true;
        }
        // Brutal caps how often one code and target may fire in a flight.
        private bool AtRepeatCap(FailState s, string code, string tg)
        {
            int n;
            // Applies at Brutal only; lower levels have no flight-wide repeat cap.
            return Clamp(s.Difficulty) >= Brutal
                    && Fired.TryGetValue(code + "|" + tg, out n) && n >= MaxRepeat;
        }
        private string PhKey(string phase)
        {
            // TAEM and A/L keep their own cap keys; everything else uses the phase name of the
            // current program.
            string up = (phase ?? "").Trim().ToUpperInvariant();
            return up == "TAEM" || up == "A/L" ? up : PhaseName(Ph);
        }
        // Per-phase caps: per target and per code, scaled by the rounds
        // already opened in this phase.
        private bool AtPhaseCap(string code, string tg)
        {
            int n;
            string k = PhKey(phNow);
            int r;
            // Caps grow with each round DrawRand opened: in round 1 a target may fire twice and a
            // code four times; after one round opens, four and eight.
            int round = 1 + (PhRound.TryGetValue(k, out r) ? r : 0);
            if (FiredPh.TryGetValue(k + "|" + code + "|" + tg, out n) && n >= MaxPhaseRepeat * round)
                return true;
            string prefix = k + "|" + code + "|";
            int sum = 0;
            foreach (var kv in FiredPh)
                if (kv.Key.StartsWith(prefix, StringComparison.Ordinal)) sum += kv.Value;
            if (sum >= MaxCodePhase * round) return true;
            // The SW 03 flight cap applies on top of the phase caps.
            return code == "SW 03" && FiresOf(code) >= Sw03FlightMax;
        }
        private static bool IsBb(SimPick p) { return p.Src != null && p.Src.StartsWith("BACKBONE", StringComparison.Ordinal); }
        // Non-backbone picks only: due now, and pending.
        private int DueSpice(double vn)
        {
            int n = 0;
            // Backbone picks never count toward the Brutal backlog.
            foreach (var p in Pending) if (!IsBb(p) && p.Due <= vn) n++;
            return n;
        }
        private int SpicePending()
        {
            int n = 0;
            foreach (var p in Pending) if (!IsBb(p)) n++;
            return n;
        }
        /// <summary>
        /// Budget left in this phase after confirmed picks and pending non-backbone picks; it goes
        /// negative if picks exceed the budget.
        /// </summary>
        public int Room(FailState s) { return Budget(s) - PickedPh[Ph] - SpicePending(); }
        /// <summary>
        /// A forced outcome is an abort arrival unless it is orbit; otherwise the backbone must
        /// have been planned for a non-orbit outcome.
        /// </summary>
        public bool IsAbortArrival(FailState s) { return Force < 0 ? (Bb != 0 && Outcome(s) != 0) : Force != 0; }
        // The checked entry: sets the abort-arrival flag before the rules
        // read it.
        public string ChkI(FailState s, string prog, string code, string target,
            string mode, int level, double now, bool landOk = false, int opt = 0, string value = "")
        {
            // AbortArr is static, so it must be set here right before Check reads it.
            AbortArr = IsAbortArrival(s);
            return Check(s, prog, code, target, mode, level, now, landOk, opt, value);
        }
        // The backbone outcome: the forced one, else seed-drawn.
        public int Outcome(FailState s)
        {
            // An out-of-range Force falls back to the seeded outcome.
            return Force < 0 || Force >= OcName.Length ? OutcomeOf(s.SeedHash, s.Difficulty, Reach) : Force;
        }
        public string OutcomeName(FailState s)
        {
            // Arrivals off the ascent never rolled the backbone.
            if (Prog != "OPS1" && Bb == 0 && Force < 0) return OcName[0];
            // A relabelled 3EO ATO reports 3EO TAL.
            int oc = Outcome(s);
            return oc == OcAto3 && OcLabel.Length > 0 ? OcLabel : OcName[oc];
        }
        // The reachable outcomes (';'-joined names); empty opens the lot.
        public void SetReach(string list)
        {
            // Bit 0 (orbit) is always kept and unknown names are ignored: "RTLS;AOA" gives 1 | 2 |
            // 16 = 19. A blank list reopens every outcome.
            int m = 1;
            foreach (var w in (list ?? "").Split(';'))
                for (int i = 1; i < OcName.Length; i++)
                    if (OcName[i] == w.Trim().ToUpperInvariant()) m |= 1 << i;
            Reach = (list ?? "").Trim().Length == 0 ? ReachAll : m;
        }
        private static void Win(ref double lo, ref double hi, double now)
        {
            // Keeps a window at least 3 s ahead and 5 s wide: now = 100, lo = 90, hi = 95 becomes
            // lo = 103, hi = 108.
            if (lo < now + 3.0) lo = now + 3.0;
            if (hi < lo + 5.0) hi = lo + 5.0;
        }
        private void AddBb(FailState s, string src, double lo, double hi, string notThis)
        {
            // Picks a permanent engine out on an engine other than notThis and not already out;
            // the due time is uniform in the window.
            if (!Flyable("MPS 01")) return;
            var t = new List<string>();
            foreach (var e in Ssme)
                if (e != notThis && s.IndexOf("MPS 01", e) < 0) t.Add(e);
            if (t.Count == 0) return;
            string tg = Pick(t.ToArray(), Draw(s));
            double due = lo + Draw(s) * (hi - lo);
            Pending.Add(new SimPick { Code = "MPS 01", Target = tg, Value = "",
                    Mode = "P", Due = due, Expire = due + PickLife, Src = src });
        }
        public static bool IsBackboneMark(string n)
        {
            switch (n)
            {
                case "ABORT_TAL": case "ABORT_ATO": case "ABORT_RTLS":
                case "GREEN_2EO": case "GREEN_2EO_END": case "SRB_SEP": case "TAL_2EO":
                case "V3_TAL": case "V3_ATO":
                case "TAL_OPEN": case "ATO_OPEN": case "GREEN_OPEN": case "GREEN3_OPEN":
                case "RTLS_2EO_GREEN": case "RTLS_2EO_BLUE":
                case "MECO": case "MECO_NEAR": case "S2_LATE":
                    return true;
                default:
                    return false;
            }
        }
        // Plans the ascent backbone engine-outs for the seed's outcome,
        // once the callout edges it needs are known.
        private void TryPlan(FailState s, double now)
        {
            // Runs only in ascent and only until Bb is set; each case returns early while an edge
            // it needs is unknown, so a later callout retries.
            if (Bb != 0 || Prog != "OPS1") return;
            int oc = Outcome(s);
            if (oc == OcOrbit) { Bb = 1; return; }
            if (oc >= OcBlue2) { PlanMulti(s, oc, now); return; }
            double lo = 0, hi = 0, o1 = 0, o2 = 0;
            string anchor = "";
            switch (oc)
            {
                // RTLS: the engine goes between now and 15 s before the TAL edge.
                case OcRtls:
                    if (edgeTal <= 0) return;
                    lo = now; hi = edgeTal - NoPilotGap; break;
                // AOA: 5 s up to max(10, 0.3 × the ATO-to-RTLS gap) after ATO_OPEN.
                case OcAoa:
                    if (edgeAto <= 0 || edgeRtn <= 0) return;
                    anchor = "ATO_OPEN"; o1 = 5; o2 = Math.Max(10, 0.3 * (edgeRtn - edgeAto)); break;
                // 2EO GREEN: 2 s up to max(6, greenLo - 40 - TAL) after TAL_OPEN.
                case OcGreen:
                    if (edgeTal <= 0 || greenLo <= 0 || greenHi <= 0) return;
                    anchor = "TAL_OPEN"; o1 = 2;
                    o2 = Math.Max(6, greenLo - AnchorRealMin - edgeTal); break;
                // 1EO TAL and 2EO TAL: 2 s up to min(45, max(6, 3 × (ATO - TAL) - 15)) after
                // TAL_OPEN. A 10 s TAL-to-ATO gap gives 15 s.
                default:
                    if (edgeTal <= 0 || edgeAto <= 0) return;
                    anchor = "TAL_OPEN"; o1 = 2;
                    o2 = Math.Min(45, Math.Max(6, 3 * (edgeAto - edgeTal) - NoPilotGap)); break;
            }
            string src = "BACKBONE " + (Is2eo(oc) ? "2EO " : "1EO ") + OcName[oc];
            int b0 = Pending.Count;
            // With no anchor the window is absolute; with one, AddBbOff stores offsets in Due and
            // AnchorTo turns them into times, the dying-engine picks included.
            if (anchor.Length == 0) { Win(ref lo, ref hi, now); AddBb(s, src, lo, hi, ""); DressBackbone(s, oc, b0, lo, hi, now, false); }
            else
            {
                AddBbOff(s, src, o1, o2, "");
                DressBackbone(s, oc, b0, o1, o2, 0, true);
                AnchorTo(b0, anchor, now);
            }
            if (Is2eo(oc))
            {
                // Pending[b0] is still the first engine after DressBackbone appends, so the second
                // engine goes on another one.
                string lost = Pending.Count > b0 ? Pending[b0].Target : "";
                int b2 = Pending.Count;
                string mark = oc == OcGreen ? "GREEN_OPEN" : "TAL_2EO";
                // 2EO GREEN: 3 s up to min(18, max(10, greenHi - greenLo - 10)) after GREEN_OPEN;
                // a 40 s green window caps at 18. 2EO TAL: 2 to 15 s after TAL_2EO.
                double A = oc == OcGreen ? 3 : 2;
                double B = oc == OcGreen ? Math.Min(Green2Off2, Math.Max(10, greenHi - greenLo - 10)) : NoPilotGap;
                if (Pending.Count > b0)
                {
                    AddBbOff(s, src, A, B, lost);
                    AnchorTo(b2, mark, now);
                }
            }
            // Marks the plan done even when no engine could be placed.
            Bb = 1;
        }
        // An offset pick, anchored later (-1 when the pick could not place)
        private double AddBbOff(FailState s, string src, double o1, double o2, string notThis)
        {
            // Returns the drawn offset, which AnchorTo later shifts onto the mark's edge, or -1
            // when no pick was added.
            if (!Flyable("MPS 01")) return -1;
            var t = new List<string>();
            foreach (var e in Ssme)
                if (e != notThis && s.IndexOf("MPS 01", e) < 0) t.Add(e);
            if (t.Count == 0) return -1;
            string tg = Pick(t.ToArray(), Draw(s));
            double due = o1 + Draw(s) * (o2 - o1);
            Pending.Add(new SimPick { Code = "MPS 01", Target = tg, Value = "",
                    Mode = "P", Due = due, Expire = due + PickLife, Src = src });
            return due;
        }
        // Turns the offsets from b0 on into due times off the mark's edge,
        // or leaves them waiting for the mark.
        private void AnchorTo(int b0, string mark, double now)
        {
            // Every pick from b0 on is treated as holding an offset. A known edge gives edge +
            // offset, never under 3 s from now; an unseen mark parks the pick until Point sees it.
            double e = EdgeOf(mark);
            for (int i = b0; i < Pending.Count; i++)
            {
                var p = Pending[i]; double off = p.Due;
                if (e > 0)
                {
                    p.Due = Math.Max(now + 3.0, e + off);
                    p.Expire = p.Due + PickLife;
                }
                else { p.Wait = mark + ":" + D(off); p.Due = p.Expire = 1e18; }
            }
        }
        // A chain pick that waits for the backbone picks before it.
        private void AddOutChain(FailState s, string src, double off1, double off2,
                double notBefore, List<string> excl, int opt, double now)
        {
            // Parked as "AFTER:off:notBefore"; Tick releases it only once no backbone engine-out
            // pick remains before it in Pending, then dues it off the clock at that moment.
            if (!Flyable("MPS 01")) return;
            var t = new List<string>();
            foreach (var e in Ssme)
                if (!excl.Contains(e) && s.IndexOf("MPS 01", e) < 0) t.Add(e);
            if (t.Count == 0) return;
            string tg = Pick(t.ToArray(), Draw(s));
            double off = off1 + Draw(s) * (off2 - off1);
            Pending.Add(new SimPick { Code = "MPS 01", Target = tg, Value = "", Mode = "P",
                    Due = 1e18, Expire = 1e18, Src = src, Opt = opt,
                    Wait = "AFTER:" + D(off) + ":" + D(notBefore) });
            excl.Add(tg);
        }
        /// <summary>
        /// Returns the due time, or -1 when no engine is left; the chosen engine goes into excl so
        /// later picks in the same plan avoid it.
        /// </summary>
        private double AddOut(FailState s, string src, double lo, double hi,
                List<string> excl, double minDue, int opt, double now)
        {
            if (!Flyable("MPS 01")) return -1;
            var t = new List<string>();
            foreach (var e in Ssme)
                if (!excl.Contains(e) && s.IndexOf("MPS 01", e) < 0) t.Add(e);
            if (t.Count == 0) return -1;
            if (lo < minDue) lo = minDue;
            Win(ref lo, ref hi, now);
            string tg = Pick(t.ToArray(), Draw(s));
            double due = lo + Draw(s) * (hi - lo);
            Pending.Add(new SimPick { Code = "MPS 01", Target = tg, Value = "", Mode = "P",
                    Due = due, Expire = due + PickLife, Src = src, Opt = opt });
            excl.Add(tg);
            return due;
        }
        private double EdgeOf(string mark)
        {
            // Marks with no stored edge return -1, which AnchorTo and AddOutWait treat as not yet
            // seen.
            switch (mark)
            {
                case "TAL_2EO": return edgeT2;
                case "V3_TAL": return edgeV3T;
                case "V3_ATO": return EdgeAtoOut();
                case "TAL_OPEN": return edgeTo;
                case "ATO_OPEN": return edgeAo;
                case "GREEN_OPEN": return edgeGo;
                case "GREEN3_OPEN": return edgeG3;
                case "RTLS_2EO_GREEN": return edgeR2G;
                case "RTLS_2EO_BLUE": return edgeR2B;
                default: return -1;
            }
        }
        // A 3EO ATO that ran into MECO-NEAR flies as the TAL case.
        private void Relabel3EoAto()
        {
            // Runs once, renaming the pending picks' sources so the outcome reads as 3EO TAL.
            if (OcLabel.Length > 0) return;
            OcLabel = OcName[OcTal3];
            foreach (var p in Pending)
                if (p.Src != null) p.Src = p.Src.Replace(OcName[OcAto3], OcName[OcTal3]);
        }
        // The earlier of the V3 ATO and MECO-NEAR edges, whichever is known.
        private double EdgeAtoOut()
        {
            // Both known gives the earlier edge; one known gives that one, since an unknown edge
            // is -1; neither gives -1.
            return edgeV3A > 0 && edgeMn > 0 ? Math.Min(edgeV3A, edgeMn) : Math.Max(edgeV3A, edgeMn);
        }
        // A pick off a callout's edge: due now when the edge is known,
        // else waiting for it.
        private void AddOutWait(FailState s, string src, string mark, double off1, double off2,
                List<string> excl, int opt, double now)
        {
            // Due off the mark's edge when known (not earlier than 3 s from now), otherwise parked
            // as "MARK:offset" for Point to release.
            if (!Flyable("MPS 01")) return;
            var t = new List<string>();
            foreach (var e in Ssme)
                if (!excl.Contains(e) && s.IndexOf("MPS 01", e) < 0) t.Add(e);
            if (t.Count == 0) return;
            string tg = Pick(t.ToArray(), Draw(s));
            double off = off1 + Draw(s) * (off2 - off1);
            double edge = EdgeOf(mark);
            SimPick p;
            if (edge > 0)
            {
                double due = Math.Max(now + 3.0, edge + off);
                p = new SimPick { Code = "MPS 01", Target = tg, Value = "", Mode = "P",
                        Due = due, Expire = due + PickLife, Src = src, Opt = opt };
            }
            else
            {
                p = new SimPick { Code = "MPS 01", Target = tg, Value = "", Mode = "P",
                        Due = 1e18, Expire = 1e18, Src = src, Opt = opt, Wait = mark + ":" + D(off) };
            }
            Pending.Add(p);
            excl.Add(tg);
        }
        // The multi-engine-out outcomes.
        private void PlanMulti(FailState s, int oc, double now)
        {
            // Every multi-engine plan waits for SRB_SEP; several cases also wait for TAL, GREEN or
            // ATO edges and leave Bb at 0 to retry.
            if (edgeSrb <= 0) return;
            int edgeOut = EoOf(oc);
            string src = "BACKBONE " + edgeOut + "EO " + OcName[oc];
            var excl = new List<string>();
            switch (oc)
            {
                // Splits: all engines go before SRB separation. The first before edgeSrb - 8(n+1)
                // - 6, each later one at least 8 s after, and the third as late as edgeSrb - 4
                // with OptThird.
                case OcSplit3: case OcSplit2:
                {
                    double lo = now;
                    double hi = edgeSrb - 8 * (edgeOut + 1) - 6;
                    double tLast = AddOut(s, src, lo, hi, excl, 0, 0, now);
                    if (tLast < 0) { Bb = 1; return; }
                    double t2 = AddOut(s, src, tLast + 8, Math.Max(tLast + 8 + 5, edgeSrb - 8 * (edgeOut - 1) - 4), excl, 0, 0, now);
                    if (edgeOut == 3 && t2 >= 0)
                        AddOut(s, src, t2 + 8, Math.Max(t2 + 8 + 5, edgeSrb - 4), excl, 0, OptThird, now);
                    break;
                }
                case OcBlue2: case OcBlue3:
                {
                    // Blue: the first engine 2 to 12 s after TAL_OPEN, or within 10 s after SRB
                    // separation while TAL is unknown. The rest chain off the first.
                    double lo = edgeSrb + 3;
                    int i0 = Pending.Count;
                    if (edgeTal > 0) AddOutWait(s, src, "TAL_OPEN", 2, 12, excl, 0, now);
                    else
                    {
                        double a = Math.Max(now, edgeSrb + 2);
                        double b = a + 10;
                        AddOut(s, src, a, b, excl, 0, 0, now);
                    }
                    if (Pending.Count == i0) { Bb = 1; return; }
                    // The second follows 12–20 s (3EO) or 15–30 s after the first fires, not
                    // before SRB separation + 3 s plus up to 8 s more; a 3EO third follows 8–16 s
                    // after that.
                    AddOutChain(s, src, edgeOut == 3 ? 12 : 15, edgeOut == 3 ? 20 : 30,
                            lo + Draw(s) * 8, excl, 0, now);
                    if (edgeOut == 3) AddOutChain(s, src, 8, 16, 0, excl, OptThird, now);
                    break;
                }
                case OcRtls2G: case OcRtls2B:
                {
                    // RTLS 2EO: the first engine before TAL - 15 s, the second 2 to 8 s after the
                    // matching RTLS 2EO callout.
                    if (edgeTal <= 0) return;
                    double lo = now;
                    double hi = edgeTal - NoPilotGap;
                    Win(ref lo, ref hi, now);
                    double t1 = AddOut(s, src, lo, hi, excl, 0, 0, now);
                    if (t1 < 0) { Bb = 1; return; }
                    AddOutWait(s, src, oc == OcRtls2G ? "RTLS_2EO_GREEN" : "RTLS_2EO_BLUE",
                            Rtls2Off1, Rtls2Off2, excl, 0, now);
                    break;
                }
                case OcRtls3:
                {
                    if (edgeTal <= 0) return;
                    // RTLS 3EO: engines two and three come at least 20 s after the first and after
                    // SRB separation, and all finish by the decouple time. That time is 12 s
                    // before the RTLS edge, or 80 s after separation when that edge is unknown.
                    double decouple = edgeRtn > 0 ? edgeRtn - 12 : edgeSrb + 80;
                    double lo = now;
                    double hi = edgeTal - NoPilotGap;
                    Win(ref lo, ref hi, now);
                    double t1 = AddOut(s, src, lo, hi, excl, 0, 0, now);
                    if (t1 < 0) { Bb = 1; return; }
                    double tLast = Math.Max(edgeSrb + 3, t1 + BurnQuiet);
                    double t2 = AddOut(s, src, tLast, Math.Min(decouple - 12, tLast + 25), excl, 0, 0, now);
                    if (t2 >= 0) AddOut(s, src, t2 + 10, Math.Min(decouple, t2 + 30), excl, 0, OptThird, now);
                    break;
                }
                case OcGreen3:
                {
                    // 3EO GREEN: the first engine 2 s up to max(8, greenLo - 60 - TAL) after
                    // TAL_OPEN, the second 1–3 s after GREEN3_OPEN, and the third chained either
                    // suddenly or 8–12 s later.
                    if (edgeTal <= 0 || greenLo <= 0 || greenHi <= 0) return;
                    int i1 = Pending.Count;
                    AddOutWait(s, src, "TAL_OPEN", 2,
                            Math.Max(8, greenLo - NoPilotSpan - edgeTal), excl, 0, now);
                    if (Pending.Count == i1) { Bb = 1; return; }
                    AddOutWait(s, src, "GREEN3_OPEN", Green3Off1, Green3Off2, excl, 0, now);
                    bool go = Draw(s) < Green3SuddenShare;
                    if (go)
                        AddOutChain(s, src, 0.3, 1.5, 0, excl, OptThird, now);
                    else AddOutChain(s, src, 8, 12, 0, excl, OptThird, now);
                    break;
                }
                case OcTal3:
                case OcAto3:
                {
                    // 3EO TAL and ATO: the first off TAL_OPEN (2–20 s) or ATO_OPEN (5–25 s), the
                    // second 3–20 s after TAL_2EO, and the third off V3_TAL or the earlier of
                    // V3_ATO and MECO-NEAR.
                    if (edgeTal <= 0 || edgeAto <= 0) return;
                    if (oc == OcAto3 && edgeRtn <= 0) return;
                    int i1 = Pending.Count;
                    AddOutWait(s, src, oc == OcTal3 ? "TAL_OPEN" : "ATO_OPEN",
                            oc == OcTal3 ? 2 : 5, oc == OcTal3 ? 20 : 25, excl, 0, now);
                    if (Pending.Count == i1) { Bb = 1; return; }
                    AddOutWait(s, src, "TAL_2EO", 3, 20, excl, 0, now);
                    AddOutWait(s, src, oc == OcTal3 ? "V3_TAL" : "V3_ATO",
                            oc == OcTal3 ? 3 : V3AtoOff1, oc == OcTal3 ? Green2Off2 : V3AtoOff2, excl, OptThird, now);
                    break;
                }
                default: Bb = 1; return;
            }
            // Set after any multi plan that got past its edge checks, even if some later picks
            // could not be placed.
            Bb = 1;
        }
        private void Add(string code, string tg, string vl, string md, double due, string src)
        {
            // An ascent gimbal lock carries OptGimbalCtl, so Check does not count it as lost
            // thrust.
            Pending.Add(new SimPick { Code = code, Target = tg, Value = vl,
                    Mode = md, Due = due, Expire = due + PickLife, Src = src,
                    Opt = Prog == "OPS1" && code == "MPS 03" ? OptGimbalCtl : 0 });
        }
        private static bool IsScen(SimPick p)
        {
            return p.Src != null && p.Src.StartsWith("SCENARIO", StringComparison.Ordinal);
        }
        // A template's steps at this level: pilot-only steps drop on NO
        // PILOT, permanent rudder-only surface steps drop where rudders
        // are not allowed.
        private static List<SimStep> Active(SimTemplate t, int lv)
        {
            // A step stays when the level reaches its minimum, it is not pilot-only under NO
            // PILOT, and it is not a non-transient rudder-only surface step where rudders are
            // barred.
            var a = new List<SimStep>();
            foreach (var x in t.Steps)
                if (lv >= x.MinLevel)
                    if (!NoPilot || (x.Opt & OptPilotOnly) == 0)
                        if (!(x.Code == "FCS 01" && x.Mode != "T" && RudderOnly(x.Target) && !RudderOk(lv)))
                            a.Add(x);
            return a;
        }
        // A real-time edge on the supervisor clock.
        private double MapEdge(double edgeUt, double now, double vn)
        {
            // Maps a real edge time onto the supervisor clock. Outside entry it shifts by the
            // clock offset; in entry it scales the distance from now by ClockRate. Now = 1000, vn
            // = 500, edge 1010, rate 2 gives 520.
            if (!VrClock) return edgeUt + vn - now;
            return vn + (edgeUt - now) * ClockRate;
        }
        private bool ScenEligible(FailState s, SimTemplate t, string anchor, string phase, int lv)
        {
            // Needs the template at this anchor, the level reached, the template unused and the
            // program in its space-joined list.
            if (!t.At(anchor) || lv < t.MinLevel || Started.Contains(t.Name)) return false;
            if (t.Progs.Length > 0 && (" " + t.Progs + " ").IndexOf(" " + Prog + " ", StringComparison.Ordinal) < 0)
                return false;
            // A reversal template runs only at its exact reversal count, and an orbit-only one
            // only in ascent on an orbit outcome.
            if (t.Rev > 0 && RevSeen != t.Rev) return false;
            if (t.OrbitOnly && (Prog != "OPS1" || Outcome(s) != OcOrbit)) return false;
            var steps = Active(t, lv);
            // Every active step must fit in the remaining room, so a two-step template needs Room
            // of at least 2.
            if (steps.Count == 0 || steps.Count > Room(s)) return false;
            int sw03 = 0;
            foreach (var st in steps) if (st.Code == "SW 03") sw03++;
            // Pending SW 03 picks count toward the flight cap together with this template's own SW
            // 03 steps.
            if (sw03 > 0)
            {
                foreach (var p in Pending) if (p.Code == "SW 03") sw03++;
                if (FiresOf("SW 03") + sw03 > Sw03FlightMax) return false;
            }
            // Every step's code must be flyable, have a scenario target here and not be blocked in
            // final.
            foreach (var st in steps)
                if (!Flyable(st.Code) || ScenTargets(Prog, st.Code, phase).Length == 0
                        || (FinalBlocked(st.Code) && InFinal(Prog, phase)))
                    return false;
            return true;
        }
        private int StartScenario(FailState s, SimTemplate t, double vn, double edgeUt, string phase, int lv, double now)
        {
            // Three passes: resolve every step's target, trial-latch the hard steps against the
            // rules, then queue them. Any hard failure returns 0 with nothing queued, though the
            // resolve draws are already spent.
            var steps = Active(t, lv);
            int n = steps.Count;
            var tgs = new string[n];
            var vls = new string[n];
            var mds = new string[n];
            var offs = new double[n];
            for (int i = 0; i < n; i++)
            {
                var st = steps[i];
                tgs[i] = vls[i] = mds[i] = "";
                string spec = st.Target;
                string own = "";
                // "=k" or "~k" takes step k's resolved target, so k must be an earlier step; a
                // soft step without it is skipped and a hard one aborts the template.
                if (spec.Length == 2 && (spec[0] == '=' || spec[0] == '~'))
                {
                    int k = spec[1] - '0';
                    own = k >= 0 && k < i ? tgs[k] : "";
                    spec = spec.Substring(0, 1);
                    if (own.Length == 0)
                    {
                        if (st.IsSoft) continue;
                        return 0;
                    }
                }
                string tg, vl, md;
                if (!Resolve(s, st.Code, spec, own, phase, out tg, out vl, out md, true))
                {
                    if (!st.IsSoft) return 0;
                    continue;
                }
                if (st.Value.Length > 0) vl = st.Value;
                // A step's fixed mode applies only if the code declares that mode letter;
                // otherwise the drawn mode stays.
                if (st.Mode.Length > 0 && ModesOf(st.Code).IndexOf(st.Mode, StringComparison.Ordinal) >= 0) md = st.Mode;
                tgs[i] = tg;
                vls[i] = vl;
                mds[i] = md;
                // The spread draw is taken only for steps that have one.
                offs[i] = st.Offset + (st.Spread > 0 ? Draw(s) * st.Spread : 0);
            }
            // Trial-latch the hard steps in order, so each is checked
            // against the ones before it.
            var trial = new List<FailEntry>();
            bool ok = true;
            try
            {
                for (int i = 0; i < n && ok; i++)
                {
                    var st = steps[i];
                    if (st.IsSoft || tgs[i].Length == 0) continue;
                    string why = ChkI(s, Prog, st.Code, tgs[i], mds[i], lv, now, false, st.Opt, vls[i]);
                    // A refused permanent may still go as a transient, unless the step fixed its
                    // own mode.
                    if (why.Length > 0 && mds[i] == "P" && ModesOf(st.Code) == "PT" && st.Mode.Length == 0
                            && ChkI(s, Prog, st.Code, tgs[i], "T", lv, now, false, st.Opt, vls[i]).Length == 0)
                    {
                        mds[i] = "T";
                        why = "";
                    }
                    if (why.Length > 0)
                    {
                        LastWhy = "SCENARIO " + t.Name + ": " + why;
                        ok = false;
                        break;
                    }
                    var e = new FailEntry { Code = st.Code, Target = tgs[i], Value = vls[i], Mode = mds[i],
                            At = now, HealAt = -1, Via = "" };
                    s.List.Add(e);
                    trial.Add(e);
                }
            }
            finally
            {
                // The trial entries are always taken back out, so s.List ends as it started.
                foreach (var e in trial) s.List.Remove(e);
            }
            if (!ok) return 0;
            int added = 0;
            for (int i = 0; i < n; i++)
            {
                if (tgs[i].Length == 0) continue;
                var st = steps[i];
                var p = new SimPick { Code = st.Code, Target = tgs[i], Value = vls[i], Mode = mds[i],
                        Src = "SCENARIO " + t.Name, Opt = st.Opt };
                // A step that waits for a later callout is parked on it with its offset; the
                // others fall due off the anchor, not before the current clock.
                if (st.WaitPoint.Length > 0)
                {
                    p.Wait = st.WaitPoint + ":" + D(offs[i]);
                    p.Due = p.Expire = 1e18;
                }
                else
                {
                    p.Due = Math.Max(vn, edgeUt + offs[i]);
                    p.Expire = p.Due + PickLife;
                }
                Pending.Add(p);
                added++;
            }
            // Marks the template used only when something was queued.
            if (added > 0) Started.Add(t.Name);
            return added;
        }
        private int TryScenario(FailState s, string anchor, double vn, double edgeUt, string phase, int lv, double now)
        {
            var c = new List<SimTemplate>();
            foreach (var t in Templates)
                if (ScenEligible(s, t, anchor, phase, lv)) c.Add(t);
            if (c.Count == 0) return 0;
            if (Draw(s) >= ScenarioShare) return 0;
            while (c.Count > 0)
            {
                var t = Pick(c.ToArray(), Draw(s));
                c.Remove(t);
                int n = StartScenario(s, t, vn, edgeUt, phase, lv, now);
                if (n > 0) return n;
            }
            return 0;
        }
        public int StartNamed(FailState s, string name, double edgeUt, double now, string phase)
        {
            // Starts the named template without the share draw, using the first anchor in its
            // point list. A "*" template anchors on the current clock, and any other falls back to
            // now when edgeUt is not positive.
            if (!s.Latched || Prog.Length == 0) return 0;
            int lv = Clamp(s.Difficulty);
            phase = (phase ?? "").Trim().ToUpperInvariant();
            foreach (var t in Templates)
            {
                if (t.Name != name) continue;
                if (!ScenEligible(s, t, t.Point.Split(' ')[0], phase, lv)) return 0;
                double vn = VClock(now, phase);
                return StartScenario(s, t, vn, t.Point == "*" ? vn : MapEdge(edgeUt <= 0 ? now : edgeUt, now, vn), phase, lv, now);
            }
            return 0;
        }
        // A dying engine: a low-thrust and a gimbal failure on the
        // backbone's engine before it goes out.
        private void DressBackbone(FailState s, int oc, int b0, double lo, double hi, double now, bool anch = false)
        {
            // Dresses the backbone engine as a dying engine at Normal and above, with MPS 02 and
            // 03 flyable, once per flight and with a 20 % draw.
            int lv = Clamp(s.Difficulty);
            if (Pending.Count <= b0) return;
            var kinds = new List<string>();
            if (lv >= Normal && Flyable("MPS 02") && Flyable("MPS 03") && !Started.Contains("DYING ENGINE"))
                kinds.Add("DYING ENGINE");
            if (kinds.Count == 0) return;
            if (Draw(s) >= ScenarioShare) return;
            string kind = Pick(kinds.ToArray(), Draw(s));
            var bb = Pending[b0];
            if (kind == "DYING ENGINE")
            {
                // A lead of 20–30 s. The engine-out moves to a due time at least lead + 3 s from
                // now; one precursor fires at due - lead and the other at due - 0.4 × lead. Lead
                // 25 with due 100 puts them at 75 and 90.
                double lead = BurnQuiet + 10 * Draw(s);
                double from = Math.Max(lo, now + lead + 3);
                // In anchored mode lo and hi are offsets from the mark, and a window too short for
                // the lead is widened to min(40, lead + 8).
                if (anch && hi < lead + 8) hi = Math.Min(AnchorRealMin, lead + 8);
                if (hi - from < 3) return;
                double due = from + Draw(s) * (hi - from);
                bool lowFirst = Draw(s) < 0.5;
                string pct = Pick(Values("MPS 02"), Draw(s));
                bb.Due = due;
                bb.Expire = due + PickLife;
                bb.Opt |= OptSamePart;
                bb.Src += " DYING ENGINE";
                // A coin flip decides whether the low thrust or the gimbal lock comes first; both
                // carry OptSamePart so they may share the engine with the backbone.
                Pending.Add(new SimPick { Code = lowFirst ? "MPS 02" : "MPS 03", Target = bb.Target,
                        Value = lowFirst ? pct : "", Mode = "P", Due = due - lead, Expire = due - lead + PickLife,
                        Src = "BACKBONE DYING ENGINE", Opt = OptSamePart | OptGimbalCtl });
                Pending.Add(new SimPick { Code = lowFirst ? "MPS 03" : "MPS 02", Target = bb.Target,
                        Value = lowFirst ? "" : pct, Mode = "P", Due = due - 0.4 * lead, Expire = due - 0.4 * lead + PickLife,
                        Src = "BACKBONE DYING ENGINE", Opt = OptSamePart | OptGimbalCtl });
            }
            Started.Add(kind);
        }
        // A callout point: records the edge, releases the picks waiting on
        // it, then may schedule a scenario or one of the point's candidates.
        public int Point(FailState s, string name, double edgeUt, double now, string phase)
        {
            // Works in three stages: record an ascent edge and maybe plan the backbone, release
            // parked picks, then try this callout's own schedule.
            if (!s.Latched || Prog.Length == 0) return 0;
            int lv = Clamp(s.Difficulty);
            name = (name ?? "").Trim().ToUpperInvariant();
            phNow = (phase ?? "").Trim().ToUpperInvariant();
            if (Prog == "OPS1")
            {
                // A missing or non-positive edge time is recorded as now.
                double at = edgeUt > 0 ? edgeUt : now;
                if (name == "ABORT_TAL") edgeTal = at;
                else if (name == "ABORT_ATO") edgeAto = at;
                else if (name == "ABORT_RTLS") edgeRtn = at;
                else if (name == "GREEN_2EO") greenLo = at;
                else if (name == "GREEN_2EO_END") greenHi = at;
                else if (name == "SRB_SEP") edgeSrb = at;
                else if (name == "TAL_2EO") edgeT2 = at;
                else if (name == "V3_TAL") edgeV3T = at;
                else if (name == "V3_ATO") edgeV3A = at;
                else if (name == "MECO_NEAR") edgeMn = at;
                else if (name == "TAL_OPEN") edgeTo = at;
                else if (name == "ATO_OPEN") edgeAo = at;
                else if (name == "GREEN_OPEN") edgeGo = at;
                else if (name == "GREEN3_OPEN") edgeG3 = at;
                else if (name == "RTLS_2EO_GREEN") edgeR2G = at;
                else if (name == "RTLS_2EO_BLUE") edgeR2B = at;
                else if (name == "S2_LATE") edgeLate = at;
                // Only the abort-boundary, green, SRB and TAL 2EO callouts retry the backbone
                // plan.
                if (name == "ABORT_TAL" || name == "ABORT_ATO" || name == "ABORT_RTLS" || name == "GREEN_2EO"
                        || name == "GREEN_2EO_END" || name == "SRB_SEP" || name == "TAL_2EO")
                    TryPlan(s, now);
            }
            if (name == "ROLL_REV") RevSeen++;
            bool waiting = false;
            foreach (var p in Pending) if (p.Wait.Length > 0) waiting = true;
            if (waiting)
            {
                double vn0 = VClock(now, phase);
                double edge0 = MapEdge(edgeUt > 0 ? edgeUt : now, now, vn0);
                // Picks parked on this mark fall due at edge + offset, not before the current
                // clock. MECO-NEAR also releases V3_ATO waiters, and relabels the outcome when V3
                // ATO was never seen.
                foreach (var p in Pending)
                    if (p.Wait.StartsWith(name + ":", StringComparison.Ordinal)
                            || (name == "MECO_NEAR" && p.Wait.StartsWith("V3_ATO:", StringComparison.Ordinal)))
                    {
                        double off;
                        // An unreadable offset parses as 0, so the pick falls due at the edge.
                        double.TryParse(p.Wait.Substring(p.Wait.IndexOf(':') + 1), NumberStyles.Float,
                                CultureInfo.InvariantCulture, out off);
                        p.Due = Math.Max(vn0, edge0 + off);
                        p.Expire = p.Due + PickLife;
                        p.Wait = "";
                        if (name == "MECO_NEAR" && edgeV3A <= 0) Relabel3EoAto();
                    }
            }
            SimPointDef def = null;
            foreach (var d in Points) if (d.Name == name) def = d;
            if (def == null || lv < def.MinLevel
                    || (" " + def.Progs + " ").IndexOf(" " + Prog + " ", StringComparison.Ordinal) < 0)
                return 0;
            // Beyond this guard the callout spends draws, so a phase with no room keeps the draw
            // sequence untouched.
            if (Room(s) <= 0) return 0;
            if (edgeUt <= 0) edgeUt = now;
            double vn = VClock(now, phase);
            edgeUt = MapEdge(edgeUt, now, vn);
            // The first draw decides whether the point schedules anything at this level.
            if (Draw(s) >= PointP[lv]) return 0;
            int sc = TryScenario(s, name, vn, edgeUt, phase, lv, now);
            if (sc > 0) return sc;
            var cands = new List<string>();
            // Candidates whose code is not flyable now are dropped before any draw.
            foreach (var c in def.Cands)
            {
                int at = c.IndexOf('@');
                if (Flyable(c.Substring(0, at))) cands.Add(c);
            }
            string code = "", tg = "", vl = "", md = "";
            bool found = false;
            while (cands.Count > 0 && !found)
            {
                var pool = cands;
                // At Brutal with variety on, codes never fired are preferred, and in orbit the OMS
                // among them when CoverMpsOn; failing that, codes absent from Recent.
                if (lv >= Brutal && VarietyOn)
                {
                    var fresh = cands.FindAll(x => FiresOf(x.Substring(0, x.IndexOf('@'))) == 0);
                    if (fresh.Count > 0)
                    {
                        pool = fresh;
                        if (CoverMpsOn)
                        {
                            var oms = fresh.FindAll(x => Prog == "OPS2" && x.StartsWith("OMS", StringComparison.Ordinal));
                            if (oms.Count > 0) pool = oms;
                        }
                    }
                    else
                    {
                        var stale = cands.FindAll(x => RecentW(x.Substring(0, x.IndexOf('@'))) == 1.0);
                        if (stale.Count > 0) pool = stale;
                    }
                }
                string pick = Pick(pool.ToArray(), Draw(s));
                cands.Remove(pick);
                int cut = pick.IndexOf('@');
                code = pick.Substring(0, cut);
                // A candidate that fails to resolve or is not feasible is removed and the loop
                // draws again from the rest.
                if (Resolve(s, code, pick.Substring(cut + 1), "", phase, out tg, out vl, out md) && Feasible(s, code, tg, lv, now))
                    found = true;
            }
            if (!found) return 0;
            // A point pick leads its edge by LeadLo–LeadHi seconds, 60–120 at Easy; a point with a
            // positive shift places it shift + lead after the edge.
            double lead = LeadLo[lv] + Draw(s) * (LeadHi[lv] - LeadLo[lv]);
            double due = def.Shift > 0 ? edgeUt + def.Shift + lead : edgeUt - lead;
            // Half the orbit OMS and SW 02 picks on an unshifted point move to 25–65 s after the
            // edge.
            if (Prog == "OPS2" && def.Shift == 0
                    && (code.StartsWith("OMS", StringComparison.Ordinal) || code == "SW 02")
                    && Draw(s) < 0.5)
                due = edgeUt + OrbitInLo + Draw(s) * (OrbitInHi - OrbitInLo);
            Add(code, tg, vl, md, Math.Max(vn, due), "POINT " + name);
            return 1;
        }
        // Some mode of the code may latch on this target now.
        private bool Feasible(FailState s, string code, string tg, int lv, double now)
        {
            // In ascent, MPS codes pass only through CoverMps, which never admits MPS 01 and
            // requires Brutal, both switches on and an orbit outcome.
            if (Prog == "OPS1" && code.StartsWith("MPS", StringComparison.Ordinal) && !CoverMps(s, code, lv)) return false;
            if (AtRepeatCap(s, code, tg) || AtPhaseCap(code, tg)) return false;
            string modes = ModesOf(code);
            if (modes.Length == 0) modes = "P";
            int opt = Prog == "OPS1" && code == "MPS 03" ? OptGimbalCtl : 0;
            // Feasible if any declared mode passes Check now, with no value; a code with no
            // declared modes tries "P".
            foreach (char m in modes)
                if (ChkI(s, Prog, code, tg, m.ToString(), lv, now, false, opt, "").Length == 0) return true;
            return false;
        }
        private bool CoverMps(FailState s, string code, int lv)
        {
            // True only at Brutal with both switches on, for a non-MPS 01 code, when the outcome
            // loses no engine.
            if (!CoverMpsOn || lv < Brutal || !VarietyOn || code == "MPS 01") return false;
            return EoOf(Outcome(s)) == 0;
        }
        private int FiresOf(string code)
        {
            int n = 0;
            // Sums over every target of the code; the trailing '|' keeps one code from matching
            // another that starts with its text.
            foreach (var kv in Fired)
                if (kv.Key.StartsWith(code + "|", StringComparison.Ordinal)) n += kv.Value;
            return n;
        }
        private double RecentW(string code)
        {
            // Absent from Recent weighs 1.0, last confirmed 0.15, any earlier entry 0.5.
            int i = Recent.LastIndexOf(code);
            if (i < 0) return 1.0;
            return i == Recent.Count - 1 ? VarietyLast : VarietyRecent;
        }
        private double VarietyW(string code)
        {
            // Never-fired codes weigh 6 × recency; otherwise 1/(1 + n/2), so two fires give 0.5
            // and six give 0.25.
            if (!VarietyOn) return 1.0;
            int n = FiresOf(code);
            return (n == 0 ? VarietyNew : 1.0 / (1.0 + 0.5 * n)) * RecentW(code);
        }
        // The total hazard over the flyable candidates; with u >= 0 it
        // also picks one, weighted.
        private double HazardNow(FailState s, string prog, HashSet<string> codes, string phase, double u,
                out string code, out string tg, int floorLv = 0, double now = 0)
        {
            // Builds parallel code, target and weight lists over the FailState table. Below Brutal
            // every target carries the code's full weight, so codes with more targets weigh more
            // in total; at Brutal with variety the weight is split across targets.
            code = tg = "";
            double tot = 0;
            var cs = new List<string>();
            var ts = new List<string>();
            var ws = new List<double>();
            foreach (var e in FailState.Table)
            {
                if (!codes.Contains(e.Code)) continue;
                double w = Hazard(prog, e.Code) / 100.0;
                if (floorLv >= Brutal)
                    w *= (e.Modes == "T" ? BrutalTransientW : e.Modes.IndexOf('P') >= 0 ? BrutalPermW : 1.0) * VarietyW(e.Code);
                if (w <= 0) continue;
                string[] tgs = FinalBlocked(e.Code) && InFinal(prog, phase) ? new string[0] : Targets(prog, e.Code, phase);
                double each = floorLv >= Brutal && VarietyOn && tgs.Length > 1 ? w / tgs.Length : w;
                int first = cs.Count;
                double rud = 0, other = 0;
                foreach (var t in tgs)
                {
                    w = each;
                    if (s.IndexOf(e.Code, t) >= 0) continue;
                    if (RudderRule(e.Code) && IsRudder(t)
                            && !RudderOk(floorLv > 0 ? floorLv : Clamp(s.Difficulty)))
                        continue;
                    // With a floor level, orbit OMS codes are left to the points; orbit SW 02 is
                    // never drawn at random.
                    if (floorLv > 0 && prog == "OPS2" && e.Code.StartsWith("OMS", StringComparison.Ordinal)) continue;
                    if (prog == "OPS2" && e.Code == "SW 02") continue;
                    // Scheduling calls check feasibility per target; the free-play stream (floorLv
                    // 0) does not.
                    if (floorLv > 0 && !Feasible(s, e.Code, t, floorLv, now)) continue;
                    cs.Add(e.Code);
                    ts.Add(t);
                    ws.Add(w);
                    tot += w;
                }
                // Rescales this code's entries so the rudders hold 5 % of its weight. With 2
                // rudders and 5 other surfaces of equal weight, each rudder is multiplied by 0.175
                // and each other by 1.33. The code's total, and so tot, stays the same.
                if (RudderRule(e.Code))
                {
                    for (int i = first; i < ws.Count; i++)
                    {
                        if (IsRudder(ts[i])) rud += ws[i];
                        else other += ws[i];
                    }
                    if (rud > 0 && other > 0)
                        for (int i = first; i < ws.Count; i++)
                            ws[i] *= IsRudder(ts[i]) ? RudderShare * (rud + other) / rud
                                    : (1.0 - RudderShare) * (rud + other) / other;
                }
            }
            // Walks the weights with u × total; the last entry catches rounding at the top.
            if (u >= 0 && tot > 0)
            {
                double x = u * tot;
                for (int i = 0; i < ws.Count; i++)
                {
                    x -= ws[i];
                    if (x < 0 || i == ws.Count - 1)
                    {
                        code = cs[i];
                        tg = ts[i];
                        break;
                    }
                }
            }
            return tot;
        }
        // A random draw; when the phase caps leave nothing after a quiet
        // spell, opens another round and draws again.
        private void DrawRand(FailState s, HashSet<string> fly, string phase, int lv, double now, out string c0, out string t0)
        {
            // The same u is reused for the retry, so opening a round takes no extra draw.
            double u = Draw(s);
            HazardNow(s, Prog, fly, phase, u, out c0, out t0, lv, now);
            if (c0.Length > 0 || now - LastFire < QuietRound) return;
            string k = PhKey(phase);
            int r;
            PhRound.TryGetValue(k, out r);
            PhRound[k] = r + 1;
            HazardNow(s, Prog, fly, phase, u, out c0, out t0, lv, now);
            // A round is kept only if it produced a candidate: a first round is removed again, and
            // a later one reverts to its old count.
            if (c0.Length == 0)
            {
                if (r == 0)
                {
                    PhRound.Remove(k);
                    return;
                }
                PhRound[k] = r;
            }
        }
        // One supervisor step: may draw a random failure, then offers the
        // first due pick that passes every rule ("code|target|value|mode").
        public string Tick(FailState s, double now, double tig, string phase, bool randOk, double dt)
        {
            // Returns "" or one offered pick as "code|target|value|mode". At most one pick is
            // offered per call, and it stays pending until Result or a later Tick settles it.
            if (!s.Latched || Prog.Length == 0) return "";
            int lv = Clamp(s.Difficulty);
            phase = (phase ?? "").Trim().ToUpperInvariant();
            phNow = phase;
            // Real and clock steps are clamped to 0–300 s and 0–60 s, so a pause or a jump back
            // neither floods nor rewinds the schedule.
            double realDt = lastTickNow > 0 ? Math.Min(Math.Max(now - lastTickNow, 0), 300) : 0;
            lastTickNow = now;
            double vn = VClock(now, phase);
            double vDt = lastVn >= 0 ? Math.Min(Math.Max(vn - lastVn, 0), 60) : 0;
            lastVn = vn;
            // eiSeen latches once the altitude drops to EiAlt, ending PreEi for the rest of OPS3.
            if (Prog == "OPS3" && Alt > 0 && Alt <= EiAlt) eiSeen = true;
            if (PreEi)
            {
                // Before EI every unparked pick slides forward by the clock step, so nothing falls
                // due during the coast.
                foreach (var p in Pending)
                    if (p.Wait.Length == 0)
                    {
                        p.Due += vDt;
                        p.Expire += vDt;
                    }
                return "";
            }
            // Random draws run when the host allows them, always in orbit, and only with room
            // left.
            if ((randOk || Ph == PhOrbit) && dt > 0 && Room(s) > 0)
            {
                var fly = new HashSet<string>();
                foreach (var c in Codes) if (Workaround.ContainsKey(c)) fly.Add(c);
                // Orbit steps in real time, entry by the supervisor clock once it has started, and
                // otherwise by dt capped at 5 s.
                double step = Ph == PhOrbit ? realDt : Ph == PhEntry && vr0 > 0 ? vDt : Math.Min(dt, 5);
                string c0, t0, tg, vl, md;
                if (lv >= Brutal)
                {
                    // Brutal draws once per slot at a random point in it. With slot 30, phase time
                    // 50 and u = 0.4, the first slot time 42 has passed, so it becomes 72. After
                    // firing at 72 the next lands in [90, 120).
                    PhaseT[Ph] += step;
                    double slot = BrutalSlot[Ph];
                    if (SlotAt < 0)
                    {
                        double u = Draw(s);
                        double k = Math.Floor(PhaseT[Ph] / slot);
                        SlotAt = (k + u) * slot;
                        if (SlotAt <= PhaseT[Ph]) SlotAt = (k + 1 + u) * slot;
                    }
                    if (PhaseT[Ph] >= SlotAt)
                    {
                        SlotAt = (Math.Floor(SlotAt / slot) + 1 + Draw(s)) * slot;
                        // A slot tries a scenario first and a random code only when none starts;
                        // both are skipped while two non-backbone picks are already due.
                        if (DueSpice(vn) < BrutalBacklog && TryScenario(s, "*", vn, vn, phase, lv, now) == 0)
                        {
                            DrawRand(s, fly, phase, lv, now, out c0, out t0);
                            if (c0.Length > 0 && Resolve(s, c0, t0, "", phase, out tg, out vl, out md))
                                Add(c0, tg, vl, md, vn, "RANDOM");
                        }
                    }
                }
                else
                {
                    // The threshold is exponential with mean 1, so fires follow a Poisson process.
                    // The rate is the larger of the scaled hazard and Pace, and the hazard call
                    // only sums weights, with no draw.
                    if (E <= 0) E = -Math.Log(1 - Draw(s));
                    Acc += Math.Max(HazardNow(s, Prog, fly, phase, -1, out c0, out t0, lv, now) * RandFrac[lv], Pace(s, lv)) * step;
                    PhaseT[Ph] += step;
                    if (Acc >= E)
                    {
                        Acc = 0;
                        E = -Math.Log(1 - Draw(s));
                        if (TryScenario(s, "*", vn, vn, phase, lv, now) == 0)
                        {
                            DrawRand(s, fly, phase, lv, now, out c0, out t0);
                            if (c0.Length > 0 && Resolve(s, c0, t0, "", phase, out tg, out vl, out md))
                                Add(c0, tg, vl, md, vn, "RANDOM");
                        }
                    }
                }
            }
            // Backbone picks first, then the rest.
            for (int pass = 0; pass < 2; pass++)
            {
                // The inner loop removes picks in place, decrementing i to keep the scan aligned.
                for (int i = 0; i < Pending.Count; i++)
                {
                    var p = Pending[i];
                    if (IsBb(p) != (pass == 0)) continue;
                    // A chain pick waits while any backbone engine-out still sits before it, then
                    // falls due off the current clock, not before its mapped not-before time.
                    if (p.Wait.StartsWith("AFTER:", StringComparison.Ordinal))
                    {
                        bool held = false;
                        for (int j = 0; j < i; j++)
                            if (Pending[j].Code == "MPS 01" && IsBb(Pending[j])) held = true;
                        if (held) continue;
                        var w = p.Wait.Split(':');
                        double off = 0, notBefore = 0;
                        double.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out off);
                        if (w.Length > 2)
                            double.TryParse(w[2], NumberStyles.Float, CultureInfo.InvariantCulture, out notBefore);
                        p.Due = vn + off;
                        if (notBefore > 0) p.Due = Math.Max(p.Due, MapEdge(notBefore, now, vn));
                        p.Expire = p.Due + PickLife;
                        p.Wait = "";
                    }
                    // Parked or not yet due picks are passed over without any check.
                    if (p.Wait.Length > 0 || p.Due > vn) continue;
                    if (vn > p.Expire)
                    {
                        Pending.RemoveAt(i);
                        i--;
                        LastWhy = "EXPIRED " + p.Code;
                    }
                    else if (FinalBlocked(p.Code) && InFinal(Prog, phase))
                    {
                        Pending.RemoveAt(i);
                        i--;
                        LastWhy = "FINAL APPROACH " + p.Code;
                    }
                    else if (s.IndexOf(p.Code, p.Target) >= 0)
                    {
                        if (p.Offered) Confirm(s, i, now, phase);
                        else
                        {
                            Pending.RemoveAt(i);
                            LastWhy = "ALREADY FAILED " + p.Code;
                        }
                        i--;
                    }
                    else if (!Flyable(p.Code) || Targets(Prog, p.Code, phase).Length == 0)
                    {
                        // An unflyable pick survives 60 s past due in case the host reopens the
                        // code, unless it was already offered.
                        if (p.Offered || vn > p.Due + NoPilotSpan)
                        {
                            Pending.RemoveAt(i);
                            i--;
                            LastWhy = "NOT FLYABLE " + p.Code;
                        }
                    }
                    else if (AtRepeatCap(s, p.Code, p.Target))
                    {
                        Pending.RemoveAt(i);
                        i--;
                        LastWhy = "REPEAT LIMIT " + p.Code;
                    }
                    else if (!IsScen(p) && !IsBb(p) && AtPhaseCap(p.Code, p.Target))
                    {
                        Pending.RemoveAt(i);
                        i--;
                        LastWhy = "PHASE LIMIT " + p.Code;
                    }
                    else
                    {
                        // A spacing or workload hold ends the whole scan, so no later pick can
                        // jump ahead of the one held.
                        string busy = Workload(s, lv, now, tig, p);
                        if (busy.Length > 0)
                        {
                            LastWhy = busy;
                            return "";
                        }
                        // Multi-engine backbone picks may pass the ascent thrust rule as a second
                        // or third engine out.
                        bool landOk = IsBb(p) && (p.Src.IndexOf("2EO", StringComparison.Ordinal) >= 0
                                || p.Src.IndexOf("3EO", StringComparison.Ordinal) >= 0);
                        string why = ChkI(s, Prog, p.Code, p.Target, p.Mode, lv, now, landOk, p.Opt, p.Value);
                        // At Brutal, an unmarked permanent SW 02 stays permanent only if the seed
                        // allows it in this phase and no permanent SW 02 already stands there.
                        if (p.Code == "SW 02" && p.Mode == "P" && lv >= Brutal && (p.Opt & OptSwPerm) == 0)
                            if (!Sw02PermOf(s.SeedHash, Ph) || Sw02PermStanding(s, Ph))
                                p.Mode = "T";
                        // A refused permanent on a "PT" code is retried as transient before the
                        // pick is dropped.
                        if (why.Length > 0 && p.Mode == "P" && ModesOf(p.Code) == "PT"
                                && ChkI(s, Prog, p.Code, p.Target, "T", lv, now, false, p.Opt, p.Value).Length == 0)
                        {
                            p.Mode = "T";
                            why = "";
                        }
                        if (why.Length > 0)
                        {
                            Pending.RemoveAt(i);
                            i--;
                            LastWhy = "FLOOR " + why;
                        }
                        else
                        {
                            p.Offered = true;
                            // The pick stays in Pending as offered; a repeat Tick may offer it
                            // again until Result settles it.
                            return Text(p);
                        }
                    }
                }
            }
            return "";
        }
        private static string Text(SimPick p)
        {
            return p.Code + "|" + p.Target + "|" + p.Value + "|" + p.Mode;
        }
        // The host's answer to an offered pick: OK, DEFER, or a refusal.
        public string Result(FailState s, string code, string target, string res, double now, string phase)
        {
            code = (code ?? "").Trim().ToUpperInvariant();
            target = (target ?? "").Trim().ToUpperInvariant();
            res = (res ?? "").Trim().ToUpperInvariant();
            int at = -1;
            for (int i = 0; i < Pending.Count; i++)
                if (Pending[i].Offered && Pending[i].Code == code && Pending[i].Target == target)
                {
                    at = i;
                    break;
                }
            if (at < 0) return "NONE";
            if (res.StartsWith("DEFER", StringComparison.Ordinal)) return "KEPT";
            if (!res.StartsWith("OK", StringComparison.Ordinal))
            {
                Pending.RemoveAt(at);
                LastWhy = "REFUSED " + res;
                return "DROPPED";
            }
            Confirm(s, at, now, phase);
            return "CONFIRMED";
        }
        // Books a latched pick and may chain a backup failure off it.
        private void Confirm(FailState s, int i, double now, string phase)
        {
            // Removes the pick and books it in LastFire, Fired and the phase counters; it may also
            // queue one backup.
            var p = Pending[i];
            Pending.RemoveAt(i);
            string code = p.Code, tg = p.Target;
            int lv = Clamp(s.Difficulty);
            LastGap = now - LastFire;
            int n;
            // Backbone fires count toward Picked, Fired and LastFire only; they touch no phase
            // budget, caps or Recent, and never chain.
            if (IsBb(p))
            {
                LastWasDouble = false;
                Picked++;
                LastFire = now;
                string bk = p.Code + "|" + p.Target;
                Fired[bk] = Fired.TryGetValue(bk, out n) ? n + 1 : 1;
                return;
            }
            // A non-scenario fire inside the spacing floor opens a double, which blocks the next
            // until a spaced fire clears it.
            LastWasDouble = !IsScen(p) && LastGap < SpacingOf(lv, p);
            if (!IsScen(p)) DblOpen = LastWasDouble;
            Picked++;
            LastFire = now;
            PickedPh[Ph]++;
            Recent.Add(code);
            while (Recent.Count > VarietyMem) Recent.RemoveAt(0);
            string key = code + "|" + tg;
            Fired[key] = Fired.TryGetValue(key, out n) ? n + 1 : 1;
            string pk = PhKey(phase) + "|" + key;
            FiredPh[pk] = FiredPh.TryGetValue(pk, out n) ? n + 1 : 1;
            // At Brutal with variety on, a backup chains only while fewer than two non-backbone
            // picks are pending; scenario picks and an empty room never chain.
            bool chainOk = lv < Brutal || !VarietyOn || SpicePending() < BrutalBacklog;
            if (IsScen(p) || Room(s) <= 0 || !chainOk || Draw(s) >= ChainP[lv]) return;
            var backs = new List<string>();
            foreach (var b in Backups(code))
            {
                int at = b.IndexOf('@');
                if (Flyable(b.Substring(0, at))) backs.Add(b);
            }
            if (backs.Count == 0) return;
            var pool = backs;
            // Brutal prefers never-fired backups, then ones absent from Recent; if none qualify
            // the pool is empty and nothing chains.
            if (lv >= Brutal && VarietyOn)
            {
                pool = backs.FindAll(x => FiresOf(x.Substring(0, x.IndexOf('@'))) == 0);
                if (pool.Count == 0) pool = backs.FindAll(x => RecentW(x.Substring(0, x.IndexOf('@'))) == 1.0);
            }
            while (pool.Count > 0)
            {
                string b = Pick(pool.ToArray(), Draw(s));
                pool.Remove(b);
                int at = b.IndexOf('@');
                string bc = b.Substring(0, at);
                string btg, bvl, bmd;
                // Below Brutal the first backup drawn decides: failing to resolve ends the chain.
                // Brutal keeps trying the others, and also requires feasibility.
                if (!Resolve(s, bc, b.Substring(at + 1), tg, phase, out btg, out bvl, out bmd))
                {
                    if (lv < Brutal || !VarietyOn) return;
                }
                else if (lv < Brutal || !VarietyOn || Feasible(s, bc, btg, lv, now))
                {
                    // The backup falls due ChainLo–ChainHi seconds after the current supervisor
                    // clock, or after now before the clock has started.
                    Add(bc, btg, bvl, bmd, (vNow >= 0 ? vNow : now) + ChainLo[lv] + Draw(s) * (ChainHi[lv] - ChainLo[lv]),
                            "CHAIN " + code);
                    return;
                }
            }
        }
        // Unlatched random failures for free play, on their own seed.
        public string Rand(FailState s, string prog, string codes, double scale, double dt, string phase)
        {
            // Free play runs only when the flight is not latched, on its own seed and counter, so
            // it never moves Draws.
            if (s.Latched || dt <= 0 || scale <= 0) return "";
            prog = (prog ?? "").Trim().ToUpperInvariant();
            phase = (phase ?? "").Trim().ToUpperInvariant();
            var fly = new HashSet<string>();
            foreach (var c in (codes ?? "").Split(';'))
            {
                string t = c.Trim().ToUpperInvariant();
                if (t.Length > 0) fly.Add(t);
            }
            string code, tg;
            if (randE <= 0) randE = -Math.Log(1 - U(randSeed, randDraws++));
            // The same accumulator scheme as Tick, scaled by the caller, with dt capped at 5 s and
            // no level rules or feasibility checks.
            randAcc += HazardNow(s, prog, fly, phase, -1, out code, out tg, 0, 0) * scale * Math.Min(dt, 5);
            if (randAcc < randE) return "";
            randAcc = 0;
            randE = -Math.Log(1 - U(randSeed, randDraws++));
            HazardNow(s, prog, fly, phase, U(randSeed, randDraws++), out code, out tg, 0, 0);
            if (code.Length == 0) return "";
            string vl = Pick(Values(code), U(randSeed, randDraws++));
            string m = ModesOf(code);
            // "PT" codes draw the mode evenly; others take their first declared letter.
            string md = m == "PT" ? (U(randSeed, randDraws++) < 0.5 ? "P" : "T") : m.Substring(0, 1);
            return code + "|" + tg + "|" + vl + "|" + md;
        }
        public void RandSeed(long seed)
        {
            // Restarts the free-play stream so the same seed replays the same failures.
            randSeed = seed;
            randDraws = 0;
            randAcc = 0;
            randE = -1;
        }
        private static string D(double v)
        {
            // Round-trip format with the invariant culture, so Restore reads back the exact
            // double.
            return v.ToString("R", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Writes the schedule under "ss." keys, joining lists with ';' and fields with '|'.
        /// Callout edges, OcLabel, LastWasDouble and the free-play stream are not written.
        /// </summary>
        public void Record(Dictionary<string, string> d)
        {
            var ci = CultureInfo.InvariantCulture;
            d["ss.draws"] = Draws.ToString(ci);
            d["ss.picked"] = Picked.ToString(ci);
            d["ss.pp"] = PickedPh[0].ToString(ci) + ";" + PickedPh[1].ToString(ci) + ";" + PickedPh[2].ToString(ci);
            var rep = new StringBuilder();
            foreach (var kv in Fired)
            {
                if (rep.Length > 0) rep.Append(';');
                rep.Append(kv.Key).Append('|').Append(kv.Value.ToString(ci));
            }
            d["ss.rep"] = rep.ToString();
            var rph = new StringBuilder();
            foreach (var kv in FiredPh)
            {
                if (rph.Length > 0) rph.Append(';');
                rph.Append(kv.Key).Append('|').Append(kv.Value.ToString(ci));
            }
            d["ss.rph"] = rph.ToString();
            var rnd = new StringBuilder();
            foreach (var kv in PhRound)
            {
                if (rnd.Length > 0) rnd.Append(';');
                rnd.Append(kv.Key).Append('|').Append(kv.Value.ToString(ci));
            }
            d["ss.rnd"] = rnd.ToString();
            d["ss.vc"] = D(vr0) + ";" + D(vA) + ";" + D(vK) + ";" + D(vNow) + ";" + D(vReal) + ";" + D(vrPrev) + ";" + D(vrDec);
            d["ss.sa"] = D(SlotAt);
            d["ss.force"] = Force.ToString(ci);
            d["ss.bb"] = Bb.ToString(ci);
            d["ss.pt"] = D(PhaseT[0]) + ";" + D(PhaseT[1]) + ";" + D(PhaseT[2]);
            d["ss.last"] = D(LastFire);
            d["ss.acc"] = D(Acc);
            d["ss.e"] = D(E);
            d["ss.dbl"] = DblOpen ? "1" : "0";
            d["ss.rv"] = RevSeen.ToString(ci);
            d["ss.sc"] = string.Join(";", new List<string>(Started).ToArray());
            var picks = new StringBuilder();
            foreach (var p in Pending)
            {
                if (picks.Length > 0) picks.Append(';');
                // Eleven fields per pick: code, target, value, mode, due, expire, source, offered
                // flag, double state, options and wait.
                picks.Append(p.Code).Append('|').Append(p.Target).Append('|').Append(p.Value).Append('|')
                        .Append(p.Mode).Append('|').Append(D(p.Due)).Append('|').Append(D(p.Expire)).Append('|')
                        .Append(p.Src).Append('|').Append(p.Offered ? "1" : "0").Append('|')
                        .Append(p.Dbl.ToString(ci)).Append('|').Append(p.Opt.ToString(ci)).Append('|').Append(p.Wait);
            }
            d["ss.picks"] = picks.ToString();
        }
        private static double Pd(Dictionary<string, string> d, string k, double dflt)
        {
            string v;
            double r;
            if (!d.TryGetValue(k, out v) || !double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out r))
                return dflt;
            return r;
        }
        public void Restore(Dictionary<string, string> d)
        {
            // Starts from Reset, so any key left out keeps its reset default.
            Reset();
            if (d == null) return;
            var ci = CultureInfo.InvariantCulture;
            Draws = (long)Pd(d, "ss.draws", 0);
            Picked = (int)Pd(d, "ss.picked", 0);
            string v;
            int n;
            if (d.TryGetValue("ss.rep", out v) && v.Length > 0)
                foreach (var x in v.Split(';'))
                {
                    var f = x.Split('|');
                    // Entries with a non-positive count or the wrong field count are skipped.
                    if (f.Length == 3 && int.TryParse(f[2], NumberStyles.Integer, ci, out n) && n > 0)
                        Fired[f[0] + "|" + f[1]] = n;
                }
            if (d.TryGetValue("ss.rph", out v) && v.Length > 0)
                foreach (var x in v.Split(';'))
                {
                    var f = x.Split('|');
                    if (f.Length == 4 && int.TryParse(f[3], NumberStyles.Integer, ci, out n) && n > 0)
                        FiredPh[f[0] + "|" + f[1] + "|" + f[2]] = n;
                }
            if (d.TryGetValue("ss.rnd", out v) && v.Length > 0)
                foreach (var x in v.Split(';'))
                {
                    var f = x.Split('|');
                    if (f.Length == 2 && int.TryParse(f[1], NumberStyles.Integer, ci, out n) && n > 0)
                        PhRound[f[0]] = n;
                }
            if (d.TryGetValue("ss.vc", out v))
            {
                var f = v.Split(';');
                double prev = -1, dec = 0;
                // Accepts the clock with five or seven fields; with five, the previous velocity
                // and the smoothed decrease stay at -1 and 0.
                if (f.Length == 7)
                {
                    double.TryParse(f[5], NumberStyles.Float, ci, out prev);
                    double.TryParse(f[6], NumberStyles.Float, ci, out dec);
                }
                double a0, a1, a2, a3, a4;
                if ((f.Length == 5 || f.Length == 7)
                        && double.TryParse(f[0], NumberStyles.Float, ci, out a0)
                        && double.TryParse(f[1], NumberStyles.Float, ci, out a1)
                        && double.TryParse(f[2], NumberStyles.Float, ci, out a2)
                        && double.TryParse(f[3], NumberStyles.Float, ci, out a3)
                        && double.TryParse(f[4], NumberStyles.Float, ci, out a4))
                {
                    vr0 = a0;
                    vA = a1;
                    vK = a2;
                    vNow = a3;
                    vReal = a4;
                    vrPrev = prev;
                    vrDec = dec;
                }
            }
            Force = (int)Pd(d, "ss.force", -1);
            Bb = (int)Pd(d, "ss.bb", 0);
            if (d.TryGetValue("ss.pp", out v))
            {
                var f = v.Split(';');
                for (int i = 0; i < 3 && i < f.Length; i++)
                    if (int.TryParse(f[i], NumberStyles.Integer, ci, out n) && n >= 0) PickedPh[i] = n;
            }
            if (d.TryGetValue("ss.pt", out v))
            {
                var f = v.Split(';');
                double t;
                for (int i = 0; i < 3 && i < f.Length; i++)
                    if (double.TryParse(f[i], NumberStyles.Float, ci, out t) && t >= 0) PhaseT[i] = t;
            }
            LastFire = Pd(d, "ss.last", -1e9);
            Acc = Pd(d, "ss.acc", 0);
            SlotAt = Pd(d, "ss.sa", -1);
            E = Pd(d, "ss.e", -1);
            DblOpen = Pd(d, "ss.dbl", 0) != 0;
            RevSeen = (int)Pd(d, "ss.rv", 0);
            if (d.TryGetValue("ss.sc", out v) && v.Length > 0)
                foreach (var x in v.Split(';'))
                    if (x.Length > 0) Started.Add(x);
            if (!d.TryGetValue("ss.picks", out v) || string.IsNullOrEmpty(v)) return;
            foreach (var x in v.Split(';'))
            {
                var f = x.Split('|');
                // Picks with 8, 9 or 11 fields are accepted; unknown codes, bad times and anything
                // past 32 pending picks are skipped.
                if (f.Length != 8 && f.Length != 9 && f.Length != 11) continue;
                double due, exp;
                if (FailState.Find(f[0]) == null || Pending.Count >= 32
                        || !double.TryParse(f[4], NumberStyles.Float, ci, out due)
                        || !double.TryParse(f[5], NumberStyles.Float, ci, out exp))
                    continue;
                // Any Dbl text other than "1" or "2" restores as 0, so the double draw is taken
                // again.
                int dbl = f.Length >= 9 ? (f[8] == "1" ? 1 : f[8] == "2" ? 2 : 0) : 0;
                int opt = 0;
                string wait = "";
                if (f.Length == 11)
                {
                    int.TryParse(f[9], NumberStyles.Integer, ci, out opt);
                    wait = f[10];
                }
                Pending.Add(new SimPick { Code = f[0], Target = f[1], Value = f[2], Mode = f[3], Due = due,
                        Expire = exp, Src = f[6], Offered = f[7] == "1", Dbl = dbl, Opt = opt, Wait = wait });
            }
        }

        /// <summary>
        /// Flat copy of one failure for Check and LandUnits: code, target, mode, value, latch time,
        /// and whether it is healing.
        /// </summary>
        private struct F
        {
            public string C;
            public string T;
            public string M;
            public string V;
            public double At;
            public bool Fixing;
        }
    }
}
