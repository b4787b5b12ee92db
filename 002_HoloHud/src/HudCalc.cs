/*
 * Computes a head-up display's layout from values held in a script environment and returns only
 * the draw changes as HudOps lists. Setup and SetupG copy launch-time constants, sprite records
 * and slot handles into fields and set Ready and ReadyG; State, Render and GTick refuse to run
 * until those flags are true. Each of the three starts with Load, which snapshots the per-frame
 * values into s0 and the named mirror fields, works on the mirrors, and ends with Store, which
 * writes back only what differs from the snapshot. State turns at least 13 sampled inputs into
 * airspeed, altitude-source and touchdown latches; Render draws the horizon, ladder, runway, tapes
 * and readouts; GTick draws the guidance glyphs from the hdgRec lexicon. The drawing helpers
 * compare against each slot's cached content and margins and append an op only on change.
 */
using System;
using System.Collections.Generic;
using kOS.Safe.Encapsulation;
using UnityEngine;
using Hm = HoloHud.Hm;

namespace HoloHud
{
    // The terms the HUD computes, on C#. Setup reads the launch-immutable values once at
    // HUDSETUP, SetupG the guidance glyphs once at HUDGSETUP; State runs once per sampled
    // frame, Render and GTick once per rendered frame and return the draw operations.
    public class HudCalc
    {
        /// <summary>
        /// Every G, S, L and LS call in the class goes through E, so Setup, State, Render and GTick
        /// all work on the same environment.
        /// </summary>
        public HudEnv E;
        /// <summary>
        /// Load and State read every vector through vin; Store compares a vector field against vin
        /// of its snapshot and writes vout of it only when a component differs.
        /// </summary>
        private readonly Func<Structure, Vector3d> vin;
        private readonly Func<Vector3d, Structure> vout;

        public HudCalc(HudEnv e, Func<Structure, Vector3d> vi, Func<Vector3d, Structure> vo)
        { E = e; vin = vi; vout = vo; }

        private double GD(string n) { return Hm.D(E.G(n)); }
        private bool GB(string n) { return Hm.B(E.G(n)); }

        private HRec GR(string n) { return new HRec(E.G(n)); }
        private HSlot GS(string n) { return new HSlot(E.G(n)); }
        /// <summary>
        /// Wraps each element of a LIST value in an HSlot, keeping list order, which becomes the
        /// slot order the drawing loops index from 0. A non-list value throws with its name, which
        /// aborts Setup or SetupG before its ready flag is set.
        /// </summary>
        private HSlot[] Pool(string n)
        {
            ListValue L = E.G(n) as ListValue;
            if (L == null) throw new Exception(n + " is not a LIST");
            HSlot[] o = new HSlot[L.Count];
            for (int i = 0; i < L.Count; i++) o[i] = new HSlot(L[i]);
            return o;
        }
        /// <summary>
        /// Same as Pool for sprite records; what only labels the error, since the value is passed
        /// in already fetched.
        /// </summary>
        private HRec[] Recs(Structure s, string what)
        {
            ListValue L = s as ListValue;
            if (L == null) throw new Exception(what + " is not a LIST");
            HRec[] o = new HRec[L.Count];
            for (int i = 0; i < L.Count; i++) o[i] = new HRec(L[i]);
            return o;
        }

        // ---- Setup: the launch-immutable values (HUDSETUP once) -> mirrors + tables
        public bool Ready;

        public HudOps Ops;

        /// <summary>
        /// Mirrors of the launch-time numbers. Only Setup assigns them, so a change to the
        /// environment value after HUDSETUP has no effect until Setup runs again.
        /// </summary>
        private double H_STEP, H_FPX, H_U0, H_V0, H_VS, H_FL, H_FT, H_FR, H_FB, H_LAD_FB;
        private double H_FDV, H_LAD_ALONG, H_LAD_UP, H_LAD_FS, H_HZ_GAP, H_HZ_SEGS, H_HZ_SEG, H_VC, H_HALF, H_XS;
        private double H_XA, H_TAPE_KT, H_TAPE_FT, H_PER_KT, H_PER_FT, H_BOX_KX, H_BOX_AX, H_BOX_Y, H_DECL, H_SB_B0;
        private double H_SB_B1, H_SB_YB, H_SB_TIP, H_SB_FULL, H_XM, H_YC, H_AIM_R, H_AIM_MIN, H_ZNEAR, H_OVL;
        private double H_CLIP, H_HSTROKE, H_VV_HW, H_VV_TOP, H_VV_GAP, H_RHO0, H_KT, H_FTM, H_MONO, H_BORE_DX;
        private double H_BORE_DY, HD_OFF_X, HD_OFF_Y, HD_TXT_DY, HD_FLOW_PX, HD_RUNG_N, HD_TAPE_N, HD_RWY_N, HD_RADALT_FT, HD_WOW_M;
        private double HD_WOW_S, HD_BOUNCE_M, HD_ALT_OFS_FT, HD_LAD_DEL_EL, HD_LAD_DEL_RL, hdWinX, hdWinY, hdLadWin, hdRadX;
        private double atmToKpa;

        /// <summary>
        /// HD_CLEAR is the content that marks a blank image slot: hdHide writes clearS and compares
        /// slot content with HD_CLEAR, so the string and the Structure must come from one value, as
        /// Setup ensures.
        /// </summary>
        private string HD_CLEAR, H_COL, hdB0, hdB1;
        private Structure clearS;      // HD_CLEAR as its Structure
        private double[][] glassHP;    // the glass edge planes [a, b, c]
        private double[] segL;         // runway segment lengths [per strip]
        /// <summary>
        /// hdSnapIx indexes hzTab with period 180, and rpTab and rnTab with period 360. rwyTab
        /// holds one table for each segL entry, and Setup checks that their counts match.
        /// </summary>
        private HRec[] hzTab, rpTab, rnTab; HRec[][] rwyTab;

        private HRec SP_BORE, SP_FPM, SP_AIM, SP_TICK, SP_BOX, SP_SBSCALE, SP_SBDN, SP_SBUP;
        private HSlot[] pHz, pRung, pRnum, pRwy, pAim, pKtick, pAtick, pKnum, pAnum;
        private HSlot sBore, sFpm, sKbox, sAbox, sSbScale, sSbAct, sSbCmd, tKdig, tAdig, tArad, tCtl;

        /// <summary>
        /// Reads every launch-time value in a fixed order. Any failing read, cast or size check
        /// throws, and Ready becomes true only after all of them pass. atm is kept as atmToKpa for
        /// the airspeed formula in State.
        /// </summary>
        public void Setup(double atm)
        {
            Ready = false;             // a Setup that throws leaves Ready false
            atmToKpa = atm;
            H_STEP = GD("H_STEP"); H_FPX = GD("H_FPX"); H_U0 = GD("H_U0"); H_V0 = GD("H_V0"); H_VS = GD("H_VS");
            H_FL = GD("H_FL"); H_FT = GD("H_FT"); H_FR = GD("H_FR"); H_FB = GD("H_FB"); H_LAD_FB = GD("H_LAD_FB");
            H_FDV = GD("H_FDV"); H_LAD_ALONG = GD("H_LAD_ALONG"); H_LAD_UP = GD("H_LAD_UP"); H_LAD_FS = GD("H_LAD_FS");
            H_HZ_GAP = GD("H_HZ_GAP"); H_HZ_SEGS = GD("H_HZ_SEGS"); H_HZ_SEG = GD("H_HZ_SEG"); H_VC = GD("H_VC");
            H_HALF = GD("H_HALF"); H_XS = GD("H_XS"); H_XA = GD("H_XA"); H_TAPE_KT = GD("H_TAPE_KT");
            H_TAPE_FT = GD("H_TAPE_FT"); H_PER_KT = GD("H_PER_KT"); H_PER_FT = GD("H_PER_FT"); H_BOX_KX = GD("H_BOX_KX");
            H_BOX_AX = GD("H_BOX_AX"); H_BOX_Y = GD("H_BOX_Y"); H_DECL = GD("H_DECL"); H_SB_B0 = GD("H_SB_B0");
            H_SB_B1 = GD("H_SB_B1"); H_SB_YB = GD("H_SB_YB"); H_SB_TIP = GD("H_SB_TIP"); H_SB_FULL = GD("H_SB_FULL");
            H_XM = GD("H_XM"); H_YC = GD("H_YC"); H_AIM_R = GD("H_AIM_R"); H_AIM_MIN = GD("H_AIM_MIN"); H_ZNEAR = GD("H_ZNEAR");
            H_OVL = GD("H_OVL"); H_CLIP = GD("H_CLIP"); H_HSTROKE = GD("H_HSTROKE"); H_VV_HW = GD("H_VV_HW");
            H_VV_TOP = GD("H_VV_TOP"); H_VV_GAP = GD("H_VV_GAP"); H_RHO0 = GD("H_RHO0"); H_KT = GD("H_KT"); H_FTM = GD("H_FTM");
            H_MONO = GD("H_MONO"); H_BORE_DX = GD("H_BORE_DX"); H_BORE_DY = GD("H_BORE_DY");

            HD_OFF_X = GD("HD_OFF_X"); HD_OFF_Y = GD("HD_OFF_Y"); HD_TXT_DY = GD("HD_TXT_DY"); HD_FLOW_PX = GD("HD_FLOW_PX");
            HD_RUNG_N = GD("HD_RUNG_N"); HD_TAPE_N = GD("HD_TAPE_N"); HD_RWY_N = GD("HD_RWY_N"); HD_RADALT_FT = GD("HD_RADALT_FT");
            HD_WOW_M = GD("HD_WOW_M"); HD_WOW_S = GD("HD_WOW_S"); HD_BOUNCE_M = GD("HD_BOUNCE_M"); HD_ALT_OFS_FT = GD("HD_ALT_OFS_FT");
            HD_LAD_DEL_EL = GD("HD_LAD_DEL_EL"); HD_LAD_DEL_RL = GD("HD_LAD_DEL_RL");
            hdWinX = GD("hdWinX"); hdWinY = GD("hdWinY"); hdLadWin = GD("hdLadWin"); hdRadX = GD("hdRadX");
            clearS = E.G("HD_CLEAR");
            HD_CLEAR = clearS.ToString();
            H_COL = E.G("H_COL").ToString();
            hdB0 = E.G("hdB0").ToString(); hdB1 = E.G("hdB1").ToString();

            // Each glass plane is three numbers a, b, c; hdBlitGlass and hdChain treat a screen
            // point (u, v) as inside when a*u + b*v reaches c, hdChain with the extra H_CLIP
            // margin.
            ListValue gL = E.G("hdGlassHP") as ListValue;
            glassHP = new double[gL.Count][];
            for (int i = 0; i < gL.Count; i++) { ListValue v = (ListValue)gL[i]; glassHP[i] = new double[] { Hm.D(v[0]), Hm.D(v[1]), Hm.D(v[2]) }; }
            // segL and rwyTab run in parallel: hdChain takes the first segL entry the clipped
            // length can hold and draws from the rwyTab table at the same index.
            ListValue sgL = (ListValue)E.G("hdSegL");
            segL = new double[sgL.Count];
            for (int i = 0; i < sgL.Count; i++) segL[i] = Hm.D(sgL[i]);

            hzTab = Recs(E.G("hdHzTab"), "hdHzTab");
            rpTab = Recs(E.G("hdRpTab"), "hdRpTab");
            rnTab = Recs(E.G("hdRnTab"), "hdRnTab");
            ListValue rwL = (ListValue)E.G("hdRwyTab");
            rwyTab = new HRec[rwL.Count][];
            for (int i = 0; i < rwL.Count; i++) rwyTab[i] = Recs(rwL[i], "hdRwyTab");

            SP_BORE = GR("SP_BORE"); SP_FPM = GR("SP_FPM"); SP_AIM = GR("SP_AIM"); SP_TICK = GR("SP_TICK");
            SP_BOX = GR("SP_BOX"); SP_SBSCALE = GR("SP_SBSCALE"); SP_SBDN = GR("SP_SBDN"); SP_SBUP = GR("SP_SBUP");
            pHz = Pool("pHz"); pRung = Pool("pRung"); pRnum = Pool("pRnum"); pRwy = Pool("pRwy");
            pAim = Pool("pAim"); pKtick = Pool("pKtick"); pAtick = Pool("pAtick"); pKnum = Pool("pKnum"); pAnum = Pool("pAnum");
            sBore = GS("sBore"); sFpm = GS("sFpm"); sKbox = GS("sKbox"); sAbox = GS("sAbox");
            sSbScale = GS("sSbScale"); sSbAct = GS("sSbAct"); sSbCmd = GS("sSbCmd");
            tKdig = GS("tKdig"); tAdig = GS("tAdig"); tArad = GS("tArad"); tCtl = GS("tCtl");
            // the pools must hold what the loops index by the constants
            if (pHz.Length < 2 * H_HZ_SEGS || pRung.Length < HD_RUNG_N || pRnum.Length < HD_RUNG_N || pRwy.Length < HD_RWY_N
             || pAim.Length < 2 || pKtick.Length < HD_TAPE_N || pKnum.Length < HD_TAPE_N
             || pAtick.Length < HD_TAPE_N || pAnum.Length < HD_TAPE_N) throw new Exception("a slot pool is short");
            // hdSnapIx results index hzTab and rpTab directly, so each needs at least one entry;
            // the runway tables must match segL one to one because hdChain indexes both with the
            // same pick.
            if (hzTab.Length < 1 || rpTab.Length < 1 || rwyTab.Length != segL.Length) throw new Exception("a sprite table is short");
            // When hdNoDecl is true, Render's decl and gnd are always false and the tapes always
            // show, whatever sHft is; any exception while reading it keeps it false.
            try { hdNoDecl = GB("hdNoDecl"); } catch (Exception) { hdNoDecl = false; }  // default: off
            Ready = true;
        }

        // ---- Setup: the guidance glyphs (HUDGSETUP once) -> mirrors + tables ----
        public bool ReadyG;

        private double HDG_TRI_DX_DEG, HDG_DECEL_X_DEG, HDG_DECEL_TOP_DEG, HDG_DECEL_H_DEG, HDG_DECEL_FULL, HDG_CUE_OFF_FT;
        private double hgFdV, HDG_QA_FULL, HDG_QA_LIM;
        private double hgDiaDeg, hgDiaG, hgNzDx, hgNzDy;
        private double hgGsiX, hgGsiFull, hgGsiFine, hgGsiHi, hgGsiLo;
        private double hgPhX, hgPhY, hgZoomX, hgYtop, hgDmDy;

        // yaw pointer tuning
        private double HDG_YAW_K, HDG_YAW_MIN, HDG_YAW_MAX, HDG_YAW_STEP;

        // speed readout mode and value, read each Render
        private double hdSpdMode, hdSpdV;

        /// <summary>
        /// triTab is indexed with period 360. When it is empty, GTick places the fixed gTriL and
        /// gTriR sprites instead.
        /// </summary>
        private HRec[] triTab;
        private HRec gFd, gDia, gGsi, gTriL, gTriR, gDcScale, gDcPl, gDcPr;
        private HRec gFdSq;                                                // plain pip (null when the sprite build lacks it)
        private HRec gQaScale;                                             // QA scale (null when the sprite build lacks it)
        private HSlot sgQaS, sgQaT, sgQaA;                                 // QA box
        private HSlot tgQa;                                           // QA readout above the QA scale
        private HSlot sgFd, sgDia, sgGsi, sgDcS, sgDcT, sgDcA;        // the six gauge slots
        private HSlot tgNz, tgPh, tgZoom, tgMsg, tgDm;                // the five text slots
        private HSlot[] pgTri;
        private HRec[] yawTab;
        private HSlot sgYaw;

        private bool hdNoDecl;

        /// <summary>
        /// GTick checks both Ready and ReadyG, so this runs once Setup has succeeded. It reads the
        /// guidance constants, the sprites in the hgSp lexicon by key and the slot handles. Only
        /// fd_sq and qa_scale are looked up behind a ContainsKey test; the other keys are read
        /// without one.
        /// </summary>
        public void SetupG()                                    // HUDGSETUP(); after Setup()
        {
            ReadyG = false;
            HDG_TRI_DX_DEG = GD("HDG_TRI_DX_DEG"); HDG_DECEL_X_DEG = GD("HDG_DECEL_X_DEG");
            HDG_DECEL_TOP_DEG = GD("HDG_DECEL_TOP_DEG"); HDG_DECEL_H_DEG = GD("HDG_DECEL_H_DEG");
            HDG_DECEL_FULL = GD("HDG_DECEL_FULL"); HDG_CUE_OFF_FT = GD("HDG_CUE_OFF_FT");

            hgFdV = GD("hg_fdV"); hgDiaDeg = GD("hgDiaDeg"); hgDiaG = GD("hgDiaG"); hgNzDx = GD("hg_nzDx"); hgNzDy = GD("hg_nzDy");
            hgGsiX = GD("hgGsiX"); hgGsiFull = GD("hgGsiFull"); hgGsiFine = GD("hgGsiFine"); hgGsiHi = GD("hgGsiHi"); hgGsiLo = GD("hgGsiLo");
            hgPhX = GD("hg_phX"); hgPhY = GD("hg_phY"); hgZoomX = GD("hgZoomX"); hgYtop = GD("hgYtop"); hgDmDy = GD("hg_dmDy");

            triTab = Recs(E.G("hgTriTab"), "hgTriTab");
            Lexicon sp = E.G("hgSp") as Lexicon;
            if (sp == null) throw new Exception("hgSp is not a LEXICON");
            // Builds an HRec from the hgSp entry stored under the key n.
            Func<string, HRec> pk = n => new HRec((Structure)sp[new StringValue(n)]);
            gFd = pk("fd"); gDia = pk("diamond"); gGsi = pk("gsi"); gTriL = pk("flare_tri_l"); gTriR = pk("flare_tri_r");
            gDcScale = pk("decel_scale"); gDcPl = pk("decel_ptr_l"); gDcPr = pk("decel_ptr_r");
            gFdSq = sp.ContainsKey(new StringValue("fd_sq")) ? pk("fd_sq") : null;       // defensive: a stale sprite build lacks it, the plain path still works
            gQaScale = sp.ContainsKey(new StringValue("qa_scale")) ? pk("qa_scale") : null;   // absent when the sprite build is stale
            HDG_QA_FULL = GD("HDG_QA_FULL"); HDG_QA_LIM = GD("HDG_QA_LIM");

            sgQaS = GS("sgQaS"); sgQaT = GS("sgQaT"); sgQaA = GS("sgQaA");
            tgQa = GS("tgQa");
            sgFd = GS("sgFd"); sgDia = GS("sgDia"); sgGsi = GS("sgGsi");
            sgDcS = GS("sgDcS"); sgDcT = GS("sgDcT"); sgDcA = GS("sgDcA");
            tgNz = GS("tgNz"); tgPh = GS("tgPh"); tgZoom = GS("tgZoom"); tgMsg = GS("tgMsg"); tgDm = GS("tgDm");
            pgTri = Pool("pgTri");
            // GTick places two triangles for each of the keys flare and ogs, using pool slots 0 to
            // 3, hence the minimum of four.
            if (pgTri.Length < 4) throw new Exception("pgTri is short");

            HDG_YAW_K = GD("HDG_YAW_K"); HDG_YAW_MIN = GD("HDG_YAW_MIN");
            HDG_YAW_MAX = GD("HDG_YAW_MAX"); HDG_YAW_STEP = GD("HDG_YAW_STEP");
            // yawTab may be empty; hdgYaw then hides the yaw slot.
            yawTab = Recs(E.G("hgYawTab"), "hgYawTab");
            sgYaw = GS("sgYaw");
            ReadyG = true;
        }

        // ---- Mirrors: Load reads the per-frame globals once, Store writes back only what changed
        private readonly Dictionary<string, Structure> s0 = new Dictionary<string, Structure>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Must run before anything reads the mirror fields, because it overwrites all of them from
        /// the environment. Changes made to them before Load are lost, and changes made after it
        /// reach the environment only through Store.
        /// </summary>
        private void Load()
        {
            s0.Clear();
            foreach (string k in NumG) s0[k] = E.G(k);
            foreach (string k in BoolG) s0[k] = E.G(k);
            foreach (string k in VecG) s0[k] = E.G(k);
            s0["hdLadKey"] = E.G("hdLadKey");
            s0["hdAltTag"] = E.G("hdAltTag"); s0["hdAltMode"] = E.G("hdAltMode");
            sKeas = Hm.D(s0["sKeas"]); sKgs = Hm.D(s0["sKgs"]); sHft = Hm.D(s0["sHft"]); sHdisp = Hm.D(s0["sHdisp"]);
            hdWowT = Hm.D(s0["hdWowT"]); hdWongT = Hm.D(s0["hdWongT"]);
            gVVu = Hm.D(s0["gVVu"]); gVVv = Hm.D(s0["gVVv"]);
            pU = Hm.D(s0["pU"]); pV = Hm.D(s0["pV"]); fFootU = Hm.D(s0["fFootU"]); fFootV = Hm.D(s0["fFootV"]);
            fUx = Hm.D(s0["fUx"]); fUy = Hm.D(s0["fUy"]); fNx = Hm.D(s0["fNx"]); fNy = Hm.D(s0["fNy"]);
            gAu = Hm.D(s0["gAu"]); gAv = Hm.D(s0["gAv"]); gBu = Hm.D(s0["gBu"]); gBv = Hm.D(s0["gBv"]);
            hdRungHi = Hm.D(s0["hdRungHi"]); hdSeg = Hm.D(s0["hdSeg"]); hdSegHi = Hm.D(s0["hdSegHi"]);
            hdTapeKK = Hm.D(s0["hdTapeKK"]); hdTapeKA = Hm.D(s0["hdTapeKA"]);
            hdAltOfs = Hm.D(s0["hdAltOfs"]); hdAltT = Hm.D(s0["hdAltT"]);
            hdAltRad0 = Hm.B(s0["hdAltRad0"]);
            bSnap = Hm.B(s0["bSnap"]); bHasV = Hm.B(s0["bHasV"]);
            sRad = Hm.B(s0["sRad"]);
            hdWow = Hm.B(s0["hdWow"]); hdWong = Hm.B(s0["hdWong"]);
            pOK = Hm.B(s0["pOK"]); gRa = Hm.B(s0["gRa"]); gRb = Hm.B(s0["gRb"]); hdHzOn = Hm.B(s0["hdHzOn"]);
            hdRwyVis = Hm.B(s0["hdRwyVis"]); hdBoxOn = Hm.B(s0["hdBoxOn"]); hdStaticOn = Hm.B(s0["hdStaticOn"]);
            hdBoreOn = Hm.B(s0["hdBoreOn"]); hdConfOn = Hm.B(s0["hdConfOn"]);
            bFwd = vin(s0["bFwd"]); bUp = vin(s0["bUp"]); bRight = vin(s0["bRight"]); bU = vin(s0["bU"]); bEye = vin(s0["bEye"]);
            bVhat = vin(s0["bVhat"]);
            hdLadKey = s0["hdLadKey"].ToString(); hdAltTag = s0["hdAltTag"].ToString(); hdAltMode = s0["hdAltMode"].ToString();
        }
        // Render's named mirrors
        private double sKeas, sKgs, sHft, sHdisp, hdWowT, hdWongT, gVVu, gVVv;
        private double pU, pV, fFootU, fFootV, fUx, fUy, fNx, fNy, gAu, gAv, gBu, gBv;
        private double hdRungHi, hdSeg, hdSegHi, hdTapeKK, hdTapeKA, hdAltOfs, hdAltT;
        private bool bSnap, bHasV, sRad, hdWow, hdWong, pOK, gRa, gRb, hdHzOn, hdRwyVis, hdBoxOn, hdStaticOn, hdBoreOn, hdConfOn, hdAltRad0;
        private Vector3d bFwd, bUp, bRight, bU, bEye, bVhat;
        private string hdLadKey, hdAltTag, hdAltMode;

        // the azimuth-referenced horizon line
        private bool hdAzOn, hdAzRoll, hdAzUOk;
        private Vector3d hdAzN;
        private double hdGapU, hdGapV, hdAzUy;
        /// <summary>
        /// A pitch below -90, such as the starting -99, sends hdAzLine down the hdAzN path instead
        /// of hdFrame; hdAzUx = 1 gives a unit direction before hdAzUSet first runs.
        /// </summary>
        private double hdAzPit = -99d, hdAzUx = 1d;

        /// <summary>
        /// GTick sets rec from hdgRec before any Get helper runs; the helpers read only this field.
        /// </summary>
        private Lexicon rec;

        /// <summary>
        /// Every name here needs a field assignment in Load and a case in NumOf, or Store throws
        /// when it reaches the name.
        /// </summary>
        private static readonly string[] NumG = new string[] { "sKeas", "sKgs", "sHft", "sHdisp", "hdWowT", "hdWongT", "gVVu", "gVVv",
            "pU", "pV", "fFootU", "fFootV", "fUx", "fUy", "fNx", "fNy", "gAu", "gAv", "gBu", "gBv", "hdRungHi", "hdSeg", "hdSegHi",
            "hdTapeKK", "hdTapeKA", "hdAltOfs", "hdAltT" };
        /// <summary>
        /// Same rule as NumG: a Load assignment and a BoolOf case per name.
        /// </summary>
        private static readonly string[] BoolG = new string[] { "bSnap", "bHasV", "sRad", "hdWow", "hdWong", "pOK", "gRa", "gRb", "hdHzOn",
            "hdRwyVis", "hdBoxOn", "hdStaticOn", "hdBoreOn", "hdConfOn", "hdAltRad0" };
        private static readonly string[] VecG = new string[] { "bFwd", "bUp", "bRight", "bU", "bEye", "bVhat" };

        /// <summary>
        /// Maps each NumG name to its mirror field so Store can loop over names. The default case
        /// throws with the name.
        /// </summary>
        private double NumOf(string n)
        {
            switch (n)
            {
                case "sKeas": return sKeas;
                case "sKgs": return sKgs;
                case "sHft": return sHft;
                case "sHdisp": return sHdisp;
                case "hdWowT": return hdWowT;
                case "hdWongT": return hdWongT;
                case "gVVu": return gVVu;
                case "gVVv": return gVVv;
                case "pU": return pU;
                case "pV": return pV;
                case "fFootU": return fFootU;
                case "fFootV": return fFootV;
                case "fUx": return fUx;
                case "fUy": return fUy;
                case "fNx": return fNx;
                case "fNy": return fNy;
                case "gAu": return gAu;
                case "gAv": return gAv;
                case "gBu": return gBu;
                case "gBv": return gBv;
                case "hdRungHi": return hdRungHi;
                case "hdSeg": return hdSeg;
                case "hdSegHi": return hdSegHi;
                case "hdTapeKK": return hdTapeKK;
                case "hdTapeKA": return hdTapeKA;
                case "hdAltOfs": return hdAltOfs;
                case "hdAltT": return hdAltT;
                default: throw new Exception(n);
            }
        }
        private bool BoolOf(string n)
        {
            switch (n)
            {
                case "bSnap": return bSnap;
                case "bHasV": return bHasV;
                case "sRad": return sRad;
                case "hdWow": return hdWow;
                case "hdWong": return hdWong;
                case "pOK": return pOK;
                case "gRa": return gRa;
                case "gRb": return gRb;
                case "hdHzOn": return hdHzOn;
                case "hdRwyVis": return hdRwyVis;
                case "hdBoxOn": return hdBoxOn;
                case "hdStaticOn": return hdStaticOn;
                case "hdBoreOn": return hdBoreOn;
                case "hdConfOn": return hdConfOn;
                case "hdAltRad0": return hdAltRad0;
                default: throw new Exception(n);
            }
        }
        private Vector3d VecOf(string n)
        {
            switch (n)
            {
                case "bFwd": return bFwd;
                case "bUp": return bUp;
                case "bRight": return bRight;
                case "bU": return bU;
                case "bEye": return bEye;
                case "bVhat": return bVhat;
                default: throw new Exception(n);
            }
        }
        // keeps an integer global an integer when the value is whole
        public static Structure Num(double v, Structure old)
        {
            // Only an old ScalarIntValue with a whole new value under 2e9 in size, which fits an
            // int, stays integer. For example, 3 over an int 7 gives int 3, 3.5 over an int 7
            // gives a double, and 3 over a double 7.0 stays a double.
            if (old is ScalarIntValue && v == Math.Floor(v) && Math.Abs(v) < 2e9) return ScalarValue.Create((int)v);
            return ScalarValue.Create(v);
        }
        /// <summary>
        /// Writes back in NumG, BoolG and VecG order and then the three strings, each only when it
        /// differs from the snapshot. A NaN or infinite number throws when its name is reached, so
        /// the names after it are not written that call. Vectors count as changed on any exact
        /// component difference.
        /// </summary>
        private void Store()
        {
            foreach (string k in NumG)
            {
                double v = NumOf(k);
                if (double.IsNaN(v) || double.IsInfinity(v)) throw new Exception(k + " not finite");
                if (v != Hm.D(s0[k])) E.S(k, Num(v, s0[k]));
            }
            foreach (string k in BoolG)
            {
                bool v = BoolOf(k);
                if (v != Hm.B(s0[k])) E.S(k, v ? BooleanValue.True : BooleanValue.False);
            }
            foreach (string k in VecG)
            {
                Vector3d v = VecOf(k), was = vin(s0[k]);
                if (v.x != was.x || v.y != was.y || v.z != was.z) E.S(k, vout(v));
            }
            // Strings are compared with the snapshot's ToString by ordinal equality, so a change
            // of letter case alone is also written.
            if (hdLadKey != s0["hdLadKey"].ToString()) E.S("hdLadKey", new StringValue(hdLadKey));
            if (hdAltTag != s0["hdAltTag"].ToString()) E.S("hdAltTag", new StringValue(hdAltTag));
            if (hdAltMode != s0["hdAltMode"].ToString()) E.S("hdAltMode", new StringValue(hdAltMode));
        }

        // -------- State: once per sampled frame --------
        // Altitude source pick; a source change blends in through a decaying offset.
        private void hdAltPick(double hr, double hb, double hasl, double now, bool asc)
        {
            // The mode follows sRad only while hdAltAsc is set, and only on a change: sRad turning
            // true selects RDR, turning false selects BARO. hdAltRad0 keeps the last flag, so the
            // switch happens on the edge and not every frame.
            if (asc)
            {
                if (sRad != hdAltRad0) hdAltMode = sRad ? "RDR" : "BARO";
                hdAltRad0 = sRad;
            }
            string tag = "";
            // Tag W needs mode RWY and hb below HD_RWY_FT after dividing by H_FTM; tag R needs
            // mode RDR and either ascent or radar in range. Any other case leaves the tag empty,
            // which hdAltRaw maps to hasl.
            if (Hm.SEq(hdAltMode, "RWY") && hb / H_FTM < GD("HD_RWY_FT")) tag = "W";
            else if (Hm.SEq(hdAltMode, "RDR") && (asc || sRad)) tag = "R";
            double raw = hdAltRaw(tag, hr, hb, hasl);
            // While hdAltT is negative the offset is neither decayed nor blended; after the first
            // call hdAltT holds the last sample time.
            if (hdAltT >= 0)
            {
                // Decays the offset exponentially with time constant HD_ALT_TAU: after one
                // HD_ALT_TAU an offset of 100 falls to about 36.8. Math.Max counts a clock that
                // steps back as no elapsed time.
                hdAltOfs *= Math.Pow(Math.E, -Math.Max(now - hdAltT, 0) / GD("HD_ALT_TAU"));
                // On a source change, the old source's raw value minus the new one is added, so
                // raw + offset equals the old reading at the switch and then eases toward the new
                // source. Example: old 1000, new 980 and zero offset give offset 20 and a display
                // of 1000.
                if (!Hm.SEq(tag, hdAltTag)) hdAltOfs = hdAltOfs + hdAltRaw(hdAltTag, hr, hb, hasl) - raw;
                // Offsets under 0.01 snap to zero, so the decay stops instead of trailing forever.
                if (Math.Abs(hdAltOfs) < 0.01) hdAltOfs = 0;
            }
            hdAltTag = tag;
            hdAltT = now;
            sHdisp = raw + hdAltOfs;
        }
        private double hdAltRaw(string tg, double hr, double hb, double hasl)
        {
            // Picks hr for R, the runway blend for W and hasl otherwise, then divides by H_FTM and
            // adds HD_ALT_OFS_FT, the same conversion State applies for sHft.
            double m = Hm.SEq(tg, "R") ? hr : Hm.SEq(tg, "W") ? hdRwyW(hr, hb) : hasl;
            return m / H_FTM + HD_ALT_OFS_FT;
        }
        // runway-height blend: barometric above the high radar limit, toward radar below it
        private double hdRwyW(double hr, double hb)
        {
            double hi = GD("HD_RWY_RA_HI_FT");
            // The weight ramps from 0 at HD_RWY_RA_HI_FT to the full HD_RWY_RA_W at
            // HD_RWY_RA_LO_FT and is clamped outside that band. Example: hi 200, lo 50 and
            // hr/H_FTM of 125 give 0.5 * HD_RWY_RA_W. The result moves hb that fraction of the way
            // toward hr.
            double w = GD("HD_RWY_RA_W") * Math.Max(0, Math.Min(1, (hi - hr / H_FTM) / (hi - GD("HD_RWY_RA_LO_FT"))));
            return hb + w * (hr - hb);
        }
        /// <summary>
        /// inp[0] sets bSnap. inp[1..4] replace bFwd, bUp, bRight and bEye only when bSnap is true,
        /// otherwise the previous values stay. inp[5] is bU and inp[6] the velocity. inp[7] feeds
        /// sKeas, inp[8] sKgs and inp[9] the time. inp[10..12] are lists reduced to their minimum.
        /// </summary>
        public void State(ListValue inp)
        {
            if (!Ready) throw new Exception("HUDSETUP first");
            if (inp.Count < 13) throw new Exception("HUDSTATE: 13 values");
            Load();
            double elev = GD("hdElev");
            SET_bSnap(Hm.B(inp[0]));
            if (bSnap)
            {
                bEye = vin(inp[4]); bFwd = vin(inp[1]); bUp = vin(inp[2]); bRight = vin(inp[3]);
            }
            bU = vin(inp[5]);
            Vector3d vel = vin(inp[6]);
            // At magnitude 5 or less, bVhat keeps its previous value and bHasV false makes Render
            // skip the flight path marker.
            bHasV = vel.magnitude > 5;
            if (bHasV) bVhat = vel.normalized;
            // Square root of 2q over H_RHO0, with q the input scaled by atmToKpa and 1000 and
            // clamped at zero. Example: q = 6125 and H_RHO0 = 1.225 give sqrt(10000) = 100 before
            // H_KT. A negative input gives 0.
            sKeas = Math.Sqrt(2 * Math.Max(Hm.D(inp[7]) * atmToKpa * 1000, 0) / H_RHO0) * H_KT;
            sKgs = Hm.D(inp[8]) * H_KT;
            double now = Hm.D(inp[9]);
            ListValue aslL = (ListValue)inp[10], radL = (ListValue)inp[11], gearL = (ListValue)inp[12];
            // The minimum starts at 1e9, so an empty list leaves hb huge. hasl keeps the value
            // before hdElev is subtracted.
            double hb = 1e9;
            foreach (Structure v in aslL) hb = Math.Min(hb, Hm.D(v));
            double hasl = hb;
            hb -= elev;
            double hr = hb;
            bool asc = GB("hdAltAsc");
            // Radar heights are scanned only within HD_RADALT_FT + 1000 of the elevation, while
            // hdWow is latched, or in ascent. Otherwise hr equals hb, which is then above the
            // radar limit, so sRad is false whenever the scan is skipped. An empty radar list
            // gives hr 1e9.
            if (hb < (HD_RADALT_FT + 1000) * H_FTM || hdWow || asc)
            {
                hr = 1e9;
                foreach (Structure v in radL) hr = Math.Min(hr, Hm.D(v));
            }
            sRad = hr < HD_RADALT_FT * H_FTM;
            sHft = (sRad ? hr : hb) / H_FTM + HD_ALT_OFS_FT;
            hdAltPick(hr, hb, hasl, now, asc);
            // hr must stay under HD_WOW_M for HD_WOW_S of time before hdWow latches; hdWowT holds
            // the start, with -1 meaning not counting. Leaving the band restarts the count, but
            // hdWow and hdWong clear only above HD_BOUNCE_M, so a small bounce keeps the latch.
            if (hr < HD_WOW_M)
            {
                if (hdWowT < 0) hdWowT = now;
                if (now - hdWowT >= HD_WOW_S) hdWow = true;
            }
            else
            {
                hdWowT = -1;
                if (hr > HD_BOUNCE_M) { hdWow = false; hdWong = false; }
            }
            // hdWong uses the gear list's minimum with the same threshold and hold time, and
            // counts only while hdWow is set and hdWong is not. An empty gear list never sets it.
            if (hdWow && !hdWong && gearL.Count > 0)
            {
                double hg = 1e9;
                foreach (Structure v in gearL) hg = Math.Min(hg, Hm.D(v));
                if (hg < HD_WOW_M)
                {
                    if (hdWongT < 0) hdWongT = now;
                    if (now - hdWongT >= HD_WOW_S) hdWong = true;
                }
                else hdWongT = -1;
            }
            Store();
        }
        private void SET_bSnap(bool v) { bSnap = v; }

        // -------- projection and frames --------
        private void hdProj(Vector3d d)
        {
            // Pinhole projection: the direction must lie ahead (z above 1e-6), or pOK is false and
            // pU, pV keep their old values. Example: with H_FPX 1000, a direction 0.1 along bRight
            // and 1 along bFwd lands at H_U0 + 100. pV subtracts, so directions along bUp give
            // smaller pV.
            double z = Vector3d.Dot(d, bFwd);
            if (z <= 1e-6) { pOK = false; return; }
            pOK = true;
            pU = H_U0 + H_FPX * Vector3d.Dot(d, bRight) / z;
            pV = H_VS - H_FPX * Vector3d.Dot(d, bUp) / z;
        }
        // the screen direction of a line at elevation elv through the pivot: fU along, fN across, fFoot the pivot's foot
        private bool hdFrame(double elv, Vector3d hf, Vector3d rh, double pivU, double pivV)
        {
            // Projects two directions at elevation elv, offset both ways along rh by Hm.Sin(4),
            // and takes the unit step between them as fU. The pivot is projected onto that line to
            // give fFoot, and fN is (fUy, -fUx). It fails when either point is behind the viewer
            // or both land within 0.001 of each other.
            double ce = Hm.Cos(elv), se = Hm.Sin(elv);
            hdProj(Hm.Mul(hf, Hm.Cos(4) * ce) + Hm.Mul(bU, se) - Hm.Mul(rh, Hm.Sin(4)));
            if (!pOK) return false;
            double u0 = pU, v0 = pV;
            hdProj(Hm.Mul(hf, Hm.Cos(4) * ce) + Hm.Mul(bU, se) + Hm.Mul(rh, Hm.Sin(4)));
            if (!pOK) return false;
            double du = pU - u0, dv = pV - v0, len = Math.Sqrt(du * du + dv * dv);
            if (len < 0.001) return false;
            fUx = du / len; fUy = dv / len;
            double t = (pivU - u0) * fUx + (pivV - v0) * fUy;
            fFootU = u0 + fUx * t; fFootV = v0 + fUy * t;
            fNx = fUy; fNy = -fUx;
            return true;
        }
        // true when rising elevation moves against the rung's normal on screen
        private bool hdLadMirror(double elv, Vector3d hf)
        {
            // Steps the elevation by 1 and reports whether the projected point moves against fN.
            // It reads fNx and fNy, so it must follow hdFrame, and the caller then reverses fU and
            // fN.
            hdProj(Hm.Mul(hf, Hm.Cos(4) * Hm.Cos(elv)) + Hm.Mul(bU, Hm.Sin(elv)));
            if (!pOK) return false;
            double u0 = pU, v0 = pV;
            hdProj(Hm.Mul(hf, Hm.Cos(4) * Hm.Cos(elv + 1)) + Hm.Mul(bU, Hm.Sin(elv + 1)));
            if (!pOK) return false;
            return (pU - u0) * fNx + (pV - v0) * fNy < 0;
        }
        private int hdSnapIx(double th, double period)
        {
            // Snaps th to a multiple of H_STEP and adds 3600 so negative angles stay positive
            // under Hm.Mod by period; the result counted in steps indexes a sprite table. A table
            // used with a given period needs an entry for each step in it.
            double snapped = Hm.Mod(Hm.Round(th / H_STEP) * H_STEP + 3600, period);
            return (int)Hm.Round(snapped / H_STEP);
        }

        // -------- slots: [2] content, [3..4] margins, [5] size, [6] align, [7] valign, [8..9] anchor, [10] text drop --------
        private string SlotStr(HSlot sl, int i) { return E.L(sl.L, i).ToString(); }
        private double SlotD(HSlot sl, int i) { return Hm.D(E.L(sl.L, i)); }
        /// <summary>
        /// Passes through Num, so a slot field that holds an integer stays an integer when the new
        /// value is whole.
        /// </summary>
        private void SlotSet(HSlot sl, int i, double v) { E.LS(sl.L, i, Num(v, E.L(sl.L, i))); }

        private void hdHide(HSlot sl)
        {
            // Returns at once when the slot already shows HD_CLEAR, so hiding a hidden slot adds
            // no op. Otherwise it appends the slot's W and clearS to Ops.Img and records the new
            // content, which later calls compare against.
            if (Hm.SEq(SlotStr(sl, 2), HD_CLEAR)) return;
            Ops.Img.Add(sl.W); Ops.Img.Add(clearS);
            E.LS(sl.L, 2, clearS);
        }
        private void hdHideT(HSlot sl)
        {
            // Text counterpart of hdHide: the empty string is the blank state, and the op goes to
            // Ops.Txt.
            if (Hm.SEq(SlotStr(sl, 2), "")) return;
            Ops.Txt.Add(sl.W); Ops.Txt.Add(new StringValue(""));
            E.LS(sl.L, 2, new StringValue(""));
        }
        private void hdHideFrom(HSlot[] pool, double k0)
        {
            // The cast truncates k0, so a fractional start index rounds toward zero.
            for (int i = (int)k0; i < pool.Length; i++) hdHide(pool[i]);
        }
        private void hdHideTFrom(HSlot[] pool, double k0)
        {
            for (int i = (int)k0; i < pool.Length; i++) hdHideT(pool[i]);
        }
        private void hdHideRange(HSlot[] pool, double k0, double k1)
        {
            // Stops at the smaller of k1 and the pool size, so a high-water mark above the pool
            // length cannot index past it.
            double end = Math.Min(k1, pool.Length);
            for (int i = (int)k0; i < end; i++) hdHide(pool[i]);
        }
        private void hdHideTRange(HSlot[] pool, double k0, double k1)
        {
            double end = Math.Min(k1, pool.Length);
            for (int i = (int)k0; i < end; i++) hdHideT(pool[i]);
        }
        private void hdPlace(HSlot sl, HRec sp, double x, double y)
        {
            // The image op goes out only when the slot's content differs from the sprite path, and
            // the size op only inside that branch when the cached size also differs.
            if (!Hm.SEq(SlotStr(sl, 2), sp.Path.ToString()))
            {
                Ops.Img.Add(sl.W); Ops.Img.Add(sp.Path);
                E.LS(sl.L, 2, sp.Path);
                if (SlotD(sl, 5) != sp.Size)
                {
                    ScalarValue size = ScalarValue.Create(sp.Size);
                    Ops.Size.Add(sl.W); Ops.Size.Add(size);
                    E.LS(sl.L, 5, size);
                }
            }
            // Margins go out when x or y differ from the cached [3] and [4]. The sent values
            // subtract the window origin and the slot's Flow times HD_FLOW_PX and are clamped at
            // zero, while the cache keeps the raw x and y. Example: x 120 with hdWinX 100 sends
            // 20, and x 90 sends 0.
            if (x != SlotD(sl, 3) || y != SlotD(sl, 4))
            {
                Ops.Mar.Add(sl.W);
                Ops.Mar.Add(ScalarValue.Create(Math.Max(0, x - hdWinX)));
                Ops.Mar.Add(ScalarValue.Create(Math.Max(0, y - sl.Flow * HD_FLOW_PX - hdWinY)));
                SlotSet(sl, 3, x); SlotSet(sl, 4, y);
            }
        }
        private bool hdBlit(HSlot sl, HRec sp, double x, double y)
        {
            // Rounds the anchor-corrected position to whole pixels with Math.Floor of value + 0.5:
            // x 100.3 with Ax 8 gives 92. The slot is hidden when u + sp.L is below H_FL, u + sp.R
            // above H_FR, v + sp.T below H_FT or v + sp.B above H_FB. The result tells callers
            // whether it was drawn.
            double u = Math.Floor(x - sp.Ax + 0.5), v = Math.Floor(y - sp.Ay + 0.5);
            if (u + sp.L < H_FL || u + sp.R > H_FR || v + sp.T < H_FT || v + sp.B > H_FB) { hdHide(sl); return false; }
            hdPlace(sl, sp, u, v);
            return true;
        }
        private bool hdBlitLad(HSlot sl, HRec sp, double x, double y)
        {
            double u = Math.Floor(x - sp.Ax + 0.5), v = Math.Floor(y - sp.Ay + 0.5);
            // Same test as hdBlit, but the bottom limit is H_LAD_FB, which the horizon and rungs
            // use.
            if (u + sp.L < H_FL || u + sp.R > H_FR || v + sp.T < H_FT || v + sp.B > H_LAD_FB) { hdHide(sl); return false; }
            hdPlace(sl, sp, u, v);
            return true;
        }
        // placed only when all four corners lie inside the glass planes
        private bool hdBlitGlass(HSlot sl, HRec sp, double x, double y)
        {
            // All four combinations of u + sp.L or sp.R with v + sp.T or sp.B must satisfy a*u +
            // b*v >= c for every plane; one failing combination hides the slot.
            double u = Math.Floor(x - sp.Ax + 0.5), v = Math.Floor(y - sp.Ay + 0.5);
            double l = u + sp.L, t = v + sp.T, r = u + sp.R, b = v + sp.B;
            bool inside = true;
            foreach (double[] pl in glassHP)
            {
                double pa = pl[0], pb = pl[1], pc = pl[2];
                if (pa * l + pb * t < pc || pa * r + pb * t < pc || pa * l + pb * b < pc || pa * r + pb * b < pc) inside = false;
            }
            if (!inside) { hdHide(sl); return false; }
            hdPlace(sl, sp, u, v);
            return true;
        }
        private void hdBlitNT(HSlot sl, HRec sp, double x, double y)
        {
            // No bounds test here: hdChain has already clipped the strip against the glass planes
            // before placing pieces with it.
            hdPlace(sl, sp, Math.Floor(x - sp.Ax + 0.5), Math.Floor(y - sp.Ay + 0.5));
        }
        private void hdText(HSlot sl, string s, double x, double y)
        {
            // Text that matches the cached content at the same rounded anchor ([8], [9]) returns
            // with no op; matching empty text returns whatever the position.
            if (Hm.SEq(s, SlotStr(sl, 2)))
            {
                if (s == "") return;
                if (Hm.Round(x) == SlotD(sl, 8) && Hm.Round(y) == SlotD(sl, 9)) return;
            }
            // Width is estimated as length times H_MONO times the size in [5]. Align [6] 0 centres
            // and 2 right-aligns; valign [7] 1 lifts the box by 0.75 of the size instead of 0.5.
            // Example: 4 characters, H_MONO 0.6 and size 20 give width 48, so a centred anchor at
            // 200 starts at 176.
            double fs = SlotD(sl, 5), w = s.Length * H_MONO * fs, x0 = x, align = SlotD(sl, 6);
            if (align == 0) x0 = x - w / 2; else if (align == 2) x0 = x - w;
            double y0 = y - fs * 0.5;
            if (SlotD(sl, 7) == 1) y0 = y - fs * 0.75;
            // Empty text or a box outside the frame hides the slot, which also empties the cached
            // text, so the next visible call resends it.
            if (s == "" || x0 < H_FL || x0 + w > H_FR || y0 < H_FT || y0 + fs > H_FB) { hdHideT(sl); return; }
            if (!Hm.SEq(s, SlotStr(sl, 2)))
            {
                Ops.Txt.Add(sl.W);
                // The sent text carries the H_COL colour tag and the hdB0/hdB1 wrappers, but the
                // cache stores the bare s, which is what later comparisons use.
                Ops.Txt.Add(new StringValue("<color=" + H_COL + ">" + hdB0 + s + hdB1 + "</color>"));
                E.LS(sl.L, 2, new StringValue(s));
            }
            // Margins align a fixed box of 8 times the size, not the text width, and drop by [10]:
            // size 10 centred at x 200 gives mu 160. HD_OFF_X, HD_OFF_Y and HD_TXT_DY shift only
            // the sent margin, not the cached one.
            double box = 8 * fs, mu = x;
            if (align == 0) mu = x - box / 2; else if (align == 2) mu = x - box;
            double mv = y - SlotD(sl, 10);
            mu = Hm.Round(mu); mv = Hm.Round(mv);
            if (mu != SlotD(sl, 3) || mv != SlotD(sl, 4))
            {
                Ops.Mar.Add(sl.W);
                Ops.Mar.Add(ScalarValue.Create(Math.Max(0, mu + HD_OFF_X - hdWinX)));
                Ops.Mar.Add(ScalarValue.Create(Math.Max(0, mv + HD_OFF_Y - HD_TXT_DY - sl.Flow * HD_FLOW_PX - hdWinY)));
                SlotSet(sl, 3, mu); SlotSet(sl, 4, mv);
            }
            SlotSet(sl, 8, Hm.Round(x)); SlotSet(sl, 9, Hm.Round(y));
        }

        // -------- horizon and pitch ladder --------
        private void hdAzUSet() { hdAzUx = fUx; hdAzUy = fUy; hdAzUOk = true; }
        // rungs follow the horizon line's screen direction
        private void hdAzRung()
        {
            // Replaces the rung direction from hdFrame with the stored horizon direction, reversed
            // when needed so it stays within a right angle of the frame's own direction. Until
            // hdAzLine stores a direction during this draw it does nothing.
            if (!hdAzUOk) return;
            double sg = fUx * hdAzUx + fUy * hdAzUy >= 0 ? 1 : -1;
            fUx = sg * hdAzUx; fUy = sg * hdAzUy;
            fNx = fUy; fNy = -fUx;
        }
        private void hdAzGap(double au, double av)
        {
            // t places the foot of (H_U0, H_V0) on the line through (au, av). Without roll, the
            // gap centre moves toward where the line crosses u = H_U0, by at most half of
            // H_HZ_SEGS * H_HZ_SEG either way. Near-vertical lines skip that shift because it
            // divides by fUx.
            double t = (H_U0 - au) * fUx + (H_V0 - av) * fUy;
            if (!hdAzRoll && Math.Abs(fUx) > 1e-6)
            {
                double half = H_HZ_SEGS * H_HZ_SEG / 2;
                t += Math.Max(-half, Math.Min(half, (H_U0 - au) / fUx - t));
            }
            hdGapU = au + fUx * t; hdGapV = av + fUy * t;
        }
        /// <summary>
        /// Draws H_HZ_SEGS segments on each side of a gap of H_HZ_GAP about the gap centre, segment
        /// j at (j + 0.5) * H_HZ_SEG beyond the gap: gap 20 and segment 10 give 25, 35 and so on. A
        /// pitch of -90 or above uses hdFrame on hf; otherwise hdAzN's bRight and bUp parts give
        /// the direction. Failure hides the pool.
        /// </summary>
        private void hdAzLine(double pivU, double pivV, Vector3d hf, Vector3d rh)
        {
            hdAzUOk = false;
            if (hdAzPit >= -90 && hf.magnitude > 1e-6)
            {
                if (hdFrame(Math.Min(90, hdAzPit), hf, rh, pivU, pivV))
                {
                    hdAzUSet();
                    // Period 180 is used because a line reversed end to end looks the same, so one
                    // sprite serves both directions.
                    HRec sp = hzTab[hdSnapIx(Hm.Atan2(-fUy, fUx), 180)];
                    hdAzGap(fFootU, fFootV);
                    int k = 0;
                    foreach (double side in new double[] { -1, 1 })
                        for (int j = 0; j < H_HZ_SEGS; j++)
                        {
                            double t = side * (H_HZ_GAP + (j + 0.5) * H_HZ_SEG);
                            hdBlitLad(pHz[k], sp, hdGapU + fUx * t, hdGapV + fUy * t);
                            k++;
                        }
                    hdHzOn = true;
                    return;
                }
                if (hdHzOn) { hdHideFrom(pHz, 0); hdHzOn = false; }
                return;
            }
            double nu = Vector3d.Dot(hdAzN, bRight), nv = -Vector3d.Dot(hdAzN, bUp), len = Math.Sqrt(nu * nu + nv * nv);
            if (len < 1e-6)
            {
                if (hdHzOn) { hdHideFrom(pHz, 0); hdHzOn = false; }
                return;
            }
            fUx = nu / len; fUy = nv / len;
            hdAzUSet();
            HRec seg = hzTab[hdSnapIx(Hm.Atan2(-fUy, fUx), 180)];
            hdAzGap(pivU, pivV);
            int n = 0;
            foreach (double side in new double[] { -1, 1 })
                for (int j = 0; j < H_HZ_SEGS; j++)
                {
                    double t = side * (H_HZ_GAP + (j + 0.5) * H_HZ_SEG);
                    hdBlitLad(pHz[n], seg, hdGapU + fUx * t, hdGapV + fUy * t);
                    n++;
                }
            hdHzOn = true;
        }
        /// <summary>
        /// Draws the horizon and rungs about a pivot, and skips all work when the quantized key
        /// matches hdLadKey. hf is bFwd with its bU part removed, or in azimuth mode the cross
        /// product of hdAzN and bU.
        /// </summary>
        private void hdLadder(double pivU, double pivV, bool withRungs)
        {
            string azKey = "";
            Vector3d hf = bFwd - Hm.Mul(bU, Vector3d.Dot(bFwd, bU));
            if (hdAzOn)
            {
                hf = Vector3d.Cross(hdAzN, bU);
                // Azimuth mode adds hdAzN's screen angle and elevation, the view's pitch about hf,
                // hdAzPit and the roll flag to the key, so a change in any of them forces a
                // redraw.
                azKey = ",az" + Hm.Num(Hm.Round(Hm.Atan2(Vector3d.Dot(hdAzN, bUp), Vector3d.Dot(hdAzN, bRight)) / HD_LAD_DEL_RL))
                    + "," + Hm.Num(Hm.Round(Hm.Asin(Math.Max(-1, Math.Min(1, Vector3d.Dot(bFwd, hdAzN)))) / HD_LAD_DEL_EL))
                    + "," + Hm.Num(Hm.Round(Hm.Atan2(Vector3d.Dot(bFwd, bU), Vector3d.Dot(bFwd, hf)) / HD_LAD_DEL_EL))
                    + "," + Hm.Num(Hm.Round(hdAzPit / HD_LAD_DEL_EL))
                    + "," + (hdAzRoll ? BooleanValue.True : BooleanValue.False).ToString();
            }
            // A forward direction along bU leaves no horizontal reference. The ladder is cleared,
            // and in azimuth mode hdAzLine gets zero vectors, which send it down the hdAzN path.
            if (hf.magnitude < 1e-6)
            {
                hdLadderOff();
                if (hdAzOn) hdAzLine(pivU, pivV, hf, hf);
                return;
            }
            hf = hf.normalized;
            Vector3d rh = Vector3d.Cross(bU, hf).normalized;
            // Turns rh so its dot product with bRight is not negative, pointing it to the viewer's
            // right.
            if (Vector3d.Dot(rh, bRight) < 0) rh = new Vector3d(0, 0, 0) - rh;
            double elv = Hm.Asin(Math.Max(-1, Math.Min(1, Vector3d.Dot(bFwd, bU))));
            // Elevation is quantized by HD_LAD_DEL_EL, roll by HD_LAD_DEL_RL and the pivot to
            // rounded pixels, so movement within one step draws nothing new. hdLadderOff empties
            // hdLadKey so the next call always draws.
            string key = Hm.Num(Hm.Round(elv / HD_LAD_DEL_EL))
                + "," + Hm.Num(Hm.Round(Hm.Atan2(Vector3d.Dot(rh, bUp), Vector3d.Dot(rh, bRight)) / HD_LAD_DEL_RL))
                + "," + Hm.Num(Hm.Round(pivU)) + "," + Hm.Num(Hm.Round(pivV))
                + "," + (withRungs ? BooleanValue.True : BooleanValue.False).ToString() + azKey;
            if (Hm.SEq(key, hdLadKey)) return;   // nothing moved since the last draw
            hdLadKey = key;
            if (hdAzOn) hdAzLine(pivU, pivV, hf, rh);
            bool hzDrawn = hdAzOn;
            // The plain horizon is drawn only within hdLadWin of level, at the pivot's foot, with
            // no gap shift.
            if (!hdAzOn && Math.Abs(elv) <= hdLadWin && hdFrame(0, hf, rh, pivU, pivV))
            {
                HRec seg = hzTab[hdSnapIx(Hm.Atan2(-fUy, fUx), 180)];
                int k = 0;
                foreach (double side in new double[] { -1, 1 })
                    for (int j = 0; j < H_HZ_SEGS; j++)
                    {
                        double t = side * (H_HZ_GAP + (j + 0.5) * H_HZ_SEG);
                        hdBlitLad(pHz[k], seg, fFootU + fUx * t, fFootV + fUy * t);
                        k++;
                    }
                hzDrawn = true;
                hdHzOn = true;
            }
            if (!hzDrawn && hdHzOn) { hdHideFrom(pHz, 0); hdHzOn = false; }
            // Without rungs, only slots below last draw's high-water mark hdRungHi are hidden, and
            // the mark resets to zero.
            if (!withRungs)
            {
                hdHideRange(pRung, 0, hdRungHi);
                hdHideTRange(pRnum, 0, hdRungHi);
                hdRungHi = 0;
                return;
            }
            // Without azimuth mode the rung window is the elevation plus or minus hdLadWin,
            // bounded by -85 and 85; in azimuth mode the window is centred on the pitch about hf.
            double mid = elv, lo = -85, hi = 85;
            if (hdAzOn)
            {
                mid = Hm.Atan2(Vector3d.Dot(bFwd, bU), Vector3d.Dot(bFwd, hf));
                lo = mid - hdLadWin; hi = mid + hdLadWin;
            }
            double top = Math.Min(hi, mid + hdLadWin);
            int n = 0;
            // Rungs start at the first multiple of 5 in the window: mid 12 and window 20 start at
            // -5 and run to 30, with 0 skipped. The loop also stops after HD_RUNG_N rungs.
            for (double p = Math.Max(lo, Math.Ceiling((mid - hdLadWin) / 5) * 5); !(p > top) && n < HD_RUNG_N; p += 5)
            {
                double y = p;
                if (y > 180) y -= 360; else if (y <= -180) y += 360;
                // Zero is the horizon line itself, so it gets no rung; a rung whose frame fails is
                // skipped without taking a slot.
                if (y == 0 || !hdFrame(y, hf, rh, pivU, pivV)) continue;
                if (hdAzOn) hdAzRung();
                if (hdLadMirror(y, hf)) { fUx = -fUx; fUy = -fUy; fNx = -fNx; fNy = -fNy; }
                int ix = hdSnapIx(Hm.Atan2(-fUy, fUx), 360);
                // Positive values use rpTab and negative ones rnTab, both indexed with period 360.
                HRec rung = y > 0 ? rpTab[ix] : rnTab[ix];
                if (hdBlitLad(pRung[n], rung, fFootU, fFootV))
                {
                    // The numeral sits H_LAD_ALONG along and H_LAD_UP across from the foot. If its
                    // half-height would pass H_LAD_FB, the rung is hidden with it, but the slot
                    // index n still advances.
                    double nv = fFootV + fUy * H_LAD_ALONG + fNy * H_LAD_UP;
                    if (nv + H_LAD_FS / 2 <= H_LAD_FB)
                        hdText(pRnum[n], Hm.Num(Math.Abs(y)) ?? "", fFootU + fUx * H_LAD_ALONG + fNx * H_LAD_UP, nv);
                    else { hdHide(pRung[n]); hdHideT(pRnum[n]); }
                }
                else hdHideT(pRnum[n]);
                n++;
            }
            // Hides only slots from n up to last draw's count hdRungHi, then records n, so slots
            // that held no rung get no hide ops.
            hdHideRange(pRung, n, hdRungHi);
            hdHideTRange(pRnum, n, hdRungHi);
            hdRungHi = n;
        }
        private void hdLadderOff()
        {
            // Emptying the key makes the next hdLadder call redraw instead of matching a stale
            // key.
            hdLadKey = "";
            if (hdHzOn) { hdHideFrom(pHz, 0); hdHzOn = false; }
            hdHideRange(pRung, 0, hdRungHi);
            hdHideTRange(pRnum, 0, hdRungHi);
            hdRungHi = 0;
        }

        // -------- runway outline --------
        // clips a 3D segment at the near plane and projects its ends into gA/gB
        private bool hdCut(Vector3d da, Vector3d db)
        {
            // Both ends nearer than H_ZNEAR means nothing to draw. Otherwise the near end is moved
            // along the segment onto the plane: za -2, zb 8 and H_ZNEAR 1 give a fraction of 3/10.
            // gRa and gRb record which ends were left unclipped.
            double za = Vector3d.Dot(da, bFwd), zb = Vector3d.Dot(db, bFwd);
            if (za < H_ZNEAR && zb < H_ZNEAR) return false;
            gRa = za >= H_ZNEAR; gRb = zb >= H_ZNEAR;
            Vector3d a = da, b = db;
            if (!gRa) a = da + Hm.Mul(db - da, (H_ZNEAR - za) / (zb - za));
            else if (!gRb) b = db + Hm.Mul(da - db, (H_ZNEAR - zb) / (za - zb));
            hdProj(a);
            if (!pOK) return false;
            gAu = pU; gAv = pV;
            hdProj(b);
            if (!pOK) return false;
            gBu = pU; gBv = pV;
            return true;
        }
        // clips a screen segment to the glass and lays it out of the longest fitting strip sprites
        private void hdChain(double au, double av, double bu, double bv)
        {
            // Clips the range [t0, t1] against each plane moved inward by H_CLIP. s is the start's
            // signed margin and rate its change along the segment; a plane parallel to the segment
            // rejects it when the start is outside. Example: s -5 and rate 20 give t 0.25 as a new
            // lower bound.
            double du = bu - au, dv = bv - av, t0 = 0, t1 = 1;
            bool vis = true;
            for (int i = 0; i < glassHP.Length && vis; i++)
            {
                double[] pl = glassHP[i];
                double s = pl[0] * au + pl[1] * av - (pl[2] + H_CLIP);
                double rate = pl[0] * du + pl[1] * dv;
                if (Math.Abs(rate) < 1e-12) { if (s < 0) vis = false; }
                else
                {
                    double t = -s / rate;
                    if (rate > 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
                    if (t0 > t1) vis = false;
                }
            }
            if (!vis) return;
            double su = au + du * t0, sv = av + dv * t0, lu = du * (t1 - t0), lv = dv * (t1 - t0);
            double len = Math.Sqrt(lu * lu + lv * lv);
            int pick = -1;
            // Takes the first segL entry no longer than the clipped length; a piece shorter than
            // every entry draws nothing.
            for (int i = 0; i < segL.Length && pick < 0; i++) if (len >= segL[i]) pick = i;
            if (pick < 0) return;
            double sl = segL[pick], ux = lu / len, uy = lv / len;
            HRec sp = rwyTab[pick][hdSnapIx(Hm.Atan2(-uy, ux), 180)];
            double cnt = 1;
            // Pieces overlap by H_OVL and spread evenly between the ends. Example: length 250,
            // strip 100 and overlap 10 give 1 + ceil(150 / 90) = 3 pieces, centred at 50, 125 and
            // 200.
            if (len - sl >= 1e-6) cnt = 1 + Math.Ceiling((len - sl) / (sl - H_OVL));
            // hdSeg counts pieces across all edges of one hdRunway call and stops at HD_RWY_N,
            // which Setup checks against the pool size.
            for (double j = 0; j < cnt && hdSeg < HD_RWY_N; j++)
            {
                double at = sl / 2;
                if (cnt > 1) at = sl / 2 + (len - sl) * j / (cnt - 1);
                hdBlitNT(pRwy[(int)hdSeg], sp, su + ux * at, sv + uy * at);
                hdSeg++;
            }
        }
        private void hdLine(Vector3d da, Vector3d db)
        {
            if (!hdCut(da, db)) return;
            double du = gBu - gAu, dv = gBv - gAv, len = Math.Sqrt(du * du + dv * dv);
            if (len >= 1e-9)
            {
                // Unclipped ends are extended by H_HSTROKE along the line, so strokes of adjoining
                // edges meet at the corners; clipped ends are left at the near plane.
                double eu = du / len * H_HSTROKE, ev = dv / len * H_HSTROKE;
                if (gRa) { gAu -= eu; gAv -= ev; }
                if (gRb) { gBu += eu; gBv += ev; }
            }
            hdChain(gAu, gAv, gBu, gBv);
        }
        // the centre line between the aim points, kept clear of their marks
        private void hdCentre(Vector3d dOgs, Vector3d dIgs)
        {
            // Unclipped ends are trimmed by H_AIM_R to clear the aim marks; a remainder of
            // H_AIM_MIN or less draws nothing.
            if (!hdCut(dOgs, dIgs)) return;
            double du = gBu - gAu, dv = gBv - gAv, len = Math.Sqrt(du * du + dv * dv);
            double ca = 0, cb = 0;
            if (gRa) ca = H_AIM_R;
            if (gRb) cb = H_AIM_R;
            if (len - ca - cb <= H_AIM_MIN) return;
            double ux = du / len, uy = dv / len;
            hdChain(gAu + ux * ca, gAv + uy * ca, gBu - ux * cb, gBv - uy * cb);
        }
        // pos: centre, the four corners, the two aim points
        private void hdRunway(ListValue pos)
        {
            // An empty list turns the runway off; otherwise 7 positions are needed. Edges are
            // drawn c1-c2, c1-c3, c2-c4 and c3-c4, so pos[1] and pos[4] must be opposite corners.
            if (pos.Count == 0) { hdRwyOff(); return; }
            if (pos.Count < 7) throw new Exception("HUDRENDER: the runway's 7 positions expected");
            Vector3d ctr = vin(pos[0]) - bEye;
            double dist = ctr.magnitude;
            // Beyond 7000, the runway is skipped when its centre lies further off the forward axis
            // than hdLadWin plus Hm.Atan(3500 / dist).
            if (dist > 7000 && Vector3d.Angle(bFwd, ctr) > hdLadWin + Hm.Atan(3500 / dist)) { hdRwyOff(); return; }
            hdRwyVis = true;
            Vector3d c1 = vin(pos[1]) - bEye, c2 = vin(pos[2]) - bEye, c3 = vin(pos[3]) - bEye, c4 = vin(pos[4]) - bEye;
            Vector3d aim0 = vin(pos[5]) - bEye, aim1 = vin(pos[6]) - bEye;
            // hdSeg restarts at 0 for each draw; afterwards pieces from hdSeg up to last draw's
            // hdSegHi are hidden and the mark is updated.
            hdSeg = 0;
            hdLine(c1, c2); hdLine(c1, c3); hdLine(c2, c4); hdLine(c3, c4);
            hdProj(aim0);
            if (pOK) hdBlitGlass(pAim[0], SP_AIM, pU, pV); else hdHide(pAim[0]);
            hdProj(aim1);
            if (pOK) hdBlitGlass(pAim[1], SP_AIM, pU, pV); else hdHide(pAim[1]);
            hdCentre(aim0, aim1);
            hdHideRange(pRwy, hdSeg, hdSegHi);
            hdSegHi = hdSeg;
        }
        private void hdRwyOff()
        {
            // Does nothing when the runway is already off, so repeated calls add no ops.
            if (!hdRwyVis) return;
            hdHideRange(pRwy, 0, hdSegHi);
            hdSegHi = 0;
            hdHide(pAim[0]); hdHide(pAim[1]);
            hdRwyVis = false;
        }

        // -------- tapes and readouts --------
        private static double hdAltDig(double hft)
        {
            // The rounding step grows with height: 1 up to 50, then 10, 100 above 500 and 200
            // above 1000, so 1234 is shown as a multiple of 200.
            double step = 1;
            if (hft > 1000) step = 200; else if (hft > 500) step = 100; else if (hft > 50) step = 10;
            return Hm.Round(hft / step) * step;
        }
        private string hdSpdLab(double k)
        {
            // Mode 0 prints the value. Other modes print hundreds, a point and the tens digit: 120
            // gives "1.2", matching hdSpdTxt's hdSpdV / 1000 since the tape value is hdSpdV / 10.
            if (hdSpdMode == 0) return Hm.Num(k) ?? "";
            double a = Math.Abs(k);
            return (k < 0 ? "-" : "") + Hm.Num(Math.Floor(a / 100)) + "." + Hm.Num(Hm.Mod(Hm.Round(a / 10), 10));
        }
        private string hdSpdTxt(double keas)
        {
            if (hdSpdMode == 0) return Hm.Num(Hm.Round(keas)) ?? "";
            return Hm.Num(Hm.Round(hdSpdV / 1000, 2)) ?? "";
        }
        private void hdScales(bool tapes, double hdSb, double hdSbc, string hdCtlTxt)
        {
            double vc = H_VC, half = H_HALF;
            // In a non-zero speed mode the tape runs on hdSpdV / 10: hdSpdV 1200 gives tape value
            // 120, label "1.2" and readout 1.2.
            double spd = hdSpdMode != 0 ? hdSpdV / 10 : sKeas;
            double alt = sHdisp;
            if (tapes)
            {
                double span = H_TAPE_KT, per = H_PER_KT;
                int nt = 0, nn = 0;
                // Each tape is rebuilt only when its value scaled by H_PER_KT or H_PER_FT rounds
                // differently from the last build.
                double kk = Hm.Round(spd * per), ka = Hm.Round(alt * H_PER_FT);
                if (kk != hdTapeKK)
                {
                    hdTapeKK = kk;
                    // Steps by 5 from below the lower edge: speed 123 with span 60 runs from 90 to
                    // 155. Values where Hm.Mod(v, 10) is zero get a numeral, the others a tick.
                    for (double v = Math.Floor((spd - span / 2) / 5) * 5, end = Math.Floor(spd + span / 2) + 5; !(v > end); v += 5)
                    {
                        double y = vc + (v - spd) * per;
                        // Values whose screen offset from H_VC exceeds H_HALF are skipped and take
                        // no slot.
                        if (!(Math.Abs(y - vc) <= half)) continue;
                        if (Hm.Mod(v, 10) == 0)
                        {
                            if (nn < HD_TAPE_N) { hdText(pKnum[nn], hdSpdLab(v), H_XS, y); nn++; }
                        }
                        else if (nt < HD_TAPE_N) { hdBlit(pKtick[nt], SP_TICK, H_XS, y); nt++; }
                    }
                    hdHideFrom(pKtick, nt);
                    hdHideTFrom(pKnum, nn);
                }
                if (ka != hdTapeKA)
                {
                    hdTapeKA = ka;
                    double spanA = H_TAPE_FT, perA = H_PER_FT;
                    nt = 0; nn = 0;
                    // Steps by 500 from below the lower edge and skips negative altitudes; values
                    // where Hm.Mod(v, 1000) is zero get a label, the others a tick.
                    for (double v = Math.Floor((alt - spanA / 2) / 500) * 500, end = Math.Floor(alt + spanA / 2) + 500; !(v > end); v += 500)
                    {
                        double y = vc - (v - alt) * perA;
                        if (!(Math.Abs(y - vc) <= half && v >= 0)) continue;
                        if (Hm.Mod(v, 1000) == 0)
                        {
                            double th = Hm.Round(v / 1000);
                            string lab = Hm.Num(th) ?? "";
                            // A K suffix is added only for 1 and multiples of 5 thousand: 1000
                            // gives "1K", 3000 gives "3" and 5000 gives "5K".
                            if (th > 0 && (Hm.Mod(th, 5) == 0 || th == 1)) lab = Hm.Num(th) + "K";
                            if (nn < HD_TAPE_N) { hdText(pAnum[nn], lab, H_XA, y); nn++; }
                        }
                        else if (nt < HD_TAPE_N) { hdBlit(pAtick[nt], SP_TICK, H_XA, y); nt++; }
                    }
                    hdHideFrom(pAtick, nt);
                    hdHideTFrom(pAnum, nn);
                }
                // The two boxes are placed once while the tapes show, and hdBoxOn remembers that
                // across draws.
                if (!hdBoxOn)
                {
                    hdBlit(sKbox, SP_BOX, H_BOX_KX, H_BOX_Y);
                    hdBlit(sAbox, SP_BOX, H_BOX_AX, H_BOX_Y);
                    hdBoxOn = true;
                }
                // With the tapes up, the digital readouts are hidden and the altitude source tag
                // is shown at hdRadX.
                hdHideT(tKdig);
                hdHideT(tAdig);
                if (hdAltTag.Length > 0) hdText(tArad, hdAltTag, hdRadX, H_VC); else hdHideT(tArad);
            }
            else
            {
                hdHideT(tArad);
                // -99999 forces both tapes to rebuild the next time they are shown.
                hdTapeKK = -99999; hdTapeKA = -99999;
                hdHideFrom(pKtick, 0); hdHideFrom(pAtick, 0);
                hdHideTFrom(pKnum, 0); hdHideTFrom(pAnum, 0);
                if (hdBoxOn) { hdHide(sKbox); hdHide(sAbox); hdBoxOn = false; }
                // On the ground latch the speed shows beside the boresight, as ground speed
                // prefixed G once hdWong is set; otherwise both readouts sit beside gVVu, gVVv,
                // which Render sets before calling.
                if (hdWow)
                {
                    string gs = Hm.Num(Hm.Round(spd)) ?? "";
                    if (hdWong) gs = "G" + Hm.Num(Hm.Round(sKgs));
                    hdText(tKdig, gs, H_U0 - H_BORE_DX, H_V0 - H_BORE_DY);
                    hdHideT(tAdig);
                }
                else
                {
                    double dx = H_VV_HW + H_VV_GAP, dy = H_VV_TOP + H_VV_GAP;
                    hdText(tKdig, hdSpdTxt(spd), gVVu - dx, gVVv - dy);
                    string at = Hm.Num(hdAltDig(alt)) ?? "";
                    if (hdAltTag.Length > 0) at = at + " " + hdAltTag;
                    hdText(tAdig, at, gVVu + dx, gVVv - dy);
                }
            }
            // Each pointer moves from H_SB_B0 toward H_SB_B1 by its fraction of H_SB_FULL, clamped
            // to 0..1: half of full lands midway.
            hdBlit(sSbAct, SP_SBDN, H_SB_B0 + (H_SB_B1 - H_SB_B0) * Math.Max(0, Math.Min(1, hdSb / H_SB_FULL)), H_SB_YB - H_SB_TIP);
            hdBlit(sSbCmd, SP_SBUP, H_SB_B0 + (H_SB_B1 - H_SB_B0) * Math.Max(0, Math.Min(1, hdSbc / H_SB_FULL)), H_SB_YB + H_SB_TIP);
            hdText(tCtl, hdCtlTxt, H_XM, H_YC);
        }

        // -------- Render: one refresh's ops --------
        public HudOps Render(ListValue pos)
        {
            // Each call builds a fresh HudOps holding only the changes against the cached slot
            // state, since the cache is updated as the ops are appended.
            if (!Ready) throw new Exception("HUDSETUP first");
            Load();
            Ops = new HudOps();
            bool fdMode = GB("hdFdMode");
            hdAzOn = GB("hdAzOn");
            if (hdAzOn)
            {
                hdAzN = vin(E.G("hdAzN"));
                hdAzPit = GD("hdAzPit");
                hdAzRoll = GB("hdAzRoll");
            }
            double sb = GD("hdSb"), sbc = GD("hdSbc");
            hdSpdMode = GD("hdSpdMode");
            hdSpdV = GD("hdSpdV");
            string ctl = E.G("hdCtlTxt").ToString();
            // The latches declutter only while hdNoDecl is false. Tapes need no declutter and
            // either hdNoDecl or sHft above H_DECL.
            bool decl = hdWow && !hdNoDecl, gnd = hdWong && !hdNoDecl;
            bool tapes = !decl && (hdNoDecl || sHft > H_DECL);
            // Without a flight path marker the pivot and the readout anchor stay at H_U0, H_FDV.
            double fu = H_U0, fv = H_FDV;
            if (bSnap)
            {
                bool fpm = false;
                if (bHasV && !decl && !fdMode)
                {
                    hdProj(bVhat);
                    // The marker is used only when the velocity direction projects inside the
                    // frame.
                    if (pOK && pU >= H_FL && pU <= H_FR && pV >= H_FT && pV <= H_FB) { fpm = true; fu = pU; fv = pV; }
                }
                // The ground latch clears the ladder; decluttered it pivots on the boresight with
                // rungs; otherwise it follows the marker, with rungs when the tapes show or in
                // ascent.
                if (gnd) hdLadderOff();
                else if (decl) hdLadder(H_U0, H_V0, true);
                else hdLadder(fu, fv, tapes || GB("hdAltAsc"));
                hdRunway(pos);
                // hdBoreOn keeps the boresight from being placed again on every draw.
                if (!hdBoreOn) { hdBlit(sBore, SP_BORE, H_U0, H_V0); hdBoreOn = true; }
                if (fpm) hdBlit(sFpm, SP_FPM, fu, fv); else hdHide(sFpm);
                hdConfOn = true;
            }
            else if (hdConfOn)
            {
                // Leaving snap mode tears down the conformal elements once; hdConfOn keeps later
                // draws from repeating it.
                hdLadderOff();
                hdRwyOff();
                hdHide(sBore);
                hdBoreOn = false;
                hdHide(sFpm);
                hdConfOn = false;
            }
            // Set on every draw, marker or not, so hdScales and GTick's diamond anchor read the
            // current position.
            gVVu = fu; gVVv = fv;
            if (!hdStaticOn)
            {
                // The scale sprite record is read again each time the static scale is placed,
                // since hdStaticOn read from the environment can reset it.
                SP_SBSCALE = GR("SP_SBSCALE");
                hdBlit(sSbScale, SP_SBSCALE, H_SB_B0, H_SB_YB);
                hdStaticOn = true;
            }
            hdScales(tapes, sb, sbc, ctl);
            Store();
            return Ops;
        }

        // -------- GTick: the guidance glyphs --------
        private Structure Get(string k, Structure dflt) { var key = new StringValue(k); return rec.ContainsKey(key) ? rec[key] : dflt; }
        /// <summary>
        /// The Get helpers return the default when rec lacks the key, so every hdgRec entry is
        /// optional to them.
        /// </summary>
        private double GetD(string k, double dflt) { var key = new StringValue(k); return rec.ContainsKey(key) ? Hm.D(rec[key]) : dflt; }
        private bool GetB(string k, bool dflt) { var key = new StringValue(k); return rec.ContainsKey(key) ? Hm.B(rec[key]) : dflt; }
        private string GetS(string k, string dflt) { var key = new StringValue(k); return rec.ContainsKey(key) ? rec[key].ToString() : dflt; }
        /// <summary>
        /// H_FPX times Hm.Tan of the offset, the same scale hdProj uses for an offset from the
        /// forward axis.
        /// </summary>
        double hdgPx(double deg) { return H_FPX * Hm.Tan(deg); }
        /// <summary>
        /// Linear between hgGsiLo and hgGsiHi and held outside it: lo 100, hi 500, fine 10, full 50
        /// and height 300 give 30.
        /// </summary>
        double hdgGsiScale(double hft) {                              // range-scale schedule
            if (hft >= hgGsiHi) return hgGsiFull;
            if (hft <= hgGsiLo) return hgGsiFine;
            return hgGsiFine + (hft - hgGsiLo)/(hgGsiHi - hgGsiLo)*(hgGsiFull - hgGsiFine);
        }
        /// <summary>
        /// Projects up and top onto the plane normal to vsf and returns minus their signed angle
        /// about vsf; 0 when either projection is shorter than 1e-3.
        /// </summary>
        static double hdgBankNow(Vector3d vsf, Vector3d up, Vector3d top) {
            Vector3d vN = vsf.normalized, upP = Vector3d.Exclude(vN, up), tpP = Vector3d.Exclude(vN, top);
            if (upP.magnitude < 1.0E-3 || tpP.magnitude < 1.0E-3) return 0;
            double a = Vector3d.Angle(upP, tpP);
            if (Vector3d.Dot(Vector3d.Cross(upP.normalized, tpP.normalized), vN) < 0) a = -a;
            return -a;
        }
        // The yaw pointer beside the diamond: the scaled yaw picks a pool sprite by step,
        // shrunk until it fits inside the frame; past the limit it shows only when lit.
        void hdgYaw(double pu, double pv, bool lit) {
            // Yaw scaled by HDG_YAW_K picks a sprite by HDG_YAW_STEP: yaw 3, K 2 and step 2 give 6
            // and sprite 3, limited to the table size. Below HDG_YAW_MIN nothing shows, and at
            // HDG_YAW_MAX or more it shows only when lit.
            int n = 0; double y = 0;
            if (rec.ContainsKey(new StringValue("yaw")) && yawTab.Length > 0) {
                y = GetD("yaw", 0) * HDG_YAW_K;
                if (Math.Abs(y) >= HDG_YAW_MIN) n = (int)Math.Max(1, Math.Min(yawTab.Length, Hm.Round(Math.Abs(y) / HDG_YAW_STEP)));
                if (Math.Abs(y) >= HDG_YAW_MAX && !lit) n = 0;
            }
            if (n > 0) {
                // The pointer anchors at the diamond's side toward the yaw; room runs to one pixel
                // inside the frame, and wider sprites step down to narrower ones.
                double anchor = y > 0 ? pu + gDia.R - gDia.Ax : pu - gDia.Ax + gDia.L;
                double room = y > 0 ? H_FR - 1 - anchor : anchor - H_FL - 1;
                while (n > 0 && yawTab[n - 1].R - yawTab[n - 1].L > room) n--;
                if (n > 0) {
                    HRec v = yawTab[n - 1];
                    hdBlit(sgYaw, v, y > 0 ? anchor + v.Ax - v.L : anchor - v.R + v.Ax,
                        pv + v.Ay - (v.T + v.B) / 2d);
                    return;
                }
            }
            hdHide(sgYaw);
        }
        /// <summary>
        /// Needs at least 3 vectors; an optional fourth input true (tof) turns off every element
        /// tied to it.
        /// </summary>
        public HudOps GTick(ListValue inp)                              // HUDGTICK(fwd, up, top)
        {
            if (!Ready || !ReadyG) throw new Exception("HUDSETUP / HUDGSETUP first");
            if (inp.Count < 3) throw new Exception("HUDGTICK: 3 values");
            Load();
            Ops = new HudOps();
            rec = E.G("hdgRec") as Lexicon;
            if (rec == null) throw new Exception("hdgRec is not a LEXICON");
            bool lit = GB("hdgLit");
            Vector3d fwd = vin(inp[0]), up = vin(inp[1]), top = vin(inp[2]);
            bool tof = inp.Count > 3 && Hm.B(inp[3]);
            bool vv = GetB("vv", false);
            bool diadone = false;                                 // diamond anchor placed
            double dX = H_U0, dY = hgFdV;                         // diamond anchor: screen center, or the FPM's spot
            // In vv mode the diamond rides the marker only when the marker slot is not blank;
            // otherwise the cue is placed at the centre, and the diamond needs it to be placed. On
            // the ground latch no anchor is set.
            if (!hdWow) {
                if (vv) {                                         // the diamond rides the drawn fpm; no fpm means no diamond
                    if (!Hm.SEq(SlotStr(sFpm, 2), HD_CLEAR)) { diadone = true; dX = gVVu; dY = gVVv; }
                    hdHide(sgFd);
                } else diadone = hdBlit(sgFd, gFdSq != null && GB("hgFdPlain") ? gFdSq : gFd, dX, dY);   // the cue or the plain pip
            } else hdHide(sgFd);
            // The diamond and load readout need a placed anchor and sHft of at least
            // HDG_CUE_OFF_FT.
            bool showRE = diadone && sHft >= HDG_CUE_OFF_FT;
            double diaX, diaY;
            if (showRE) {
                diaX = 0; diaY = 0;
                if (rec.ContainsKey(new StringValue("diaDx"))) {  // a given offset, clamped inside the frame
                    // A given offset is clamped so the diamond stays one pixel inside the frame
                    // around its anchor.
                    diaX = Math.Max(H_FL + 1 + gDia.Ax - gDia.L - dX, Math.Min(H_FR - 1 - gDia.R + gDia.Ax - dX, hdgPx(GetD("diaDx", 0))));
                    diaY = Math.Max(H_FT + 1 + gDia.Ay - gDia.T - dY, Math.Min(H_FB - 1 - gDia.B + gDia.Ay - dY, -hdgPx(GetD("diaDy", 0))));
                }
                else { diaX = hdgPx(hgDiaDeg * (GetD("bankDem", 0) - hdgBankNow(fwd, up, top)));
                    diaY = -hdgPx(hgDiaG * (GetD("nzc", 1) - GetD("nzm", 1))); }
                if (tof || GB("hgDiaOff")) { hdHide(sgDia); hdHide(sgYaw); }   // pilot toggle
                else { hdBlit(sgDia, gDia, dX + diaX, dY + diaY); hdgYaw(dX + diaX, dY + diaY, lit); }
                if (vv) hdHideT(tgNz);
                else hdText(tgNz, Hm.Num(Hm.Round(GetD("nzm", 1), 1)) + "G",
                    dX + hgNzDx, dY + hgNzDy);
            } else { hdHide(sgDia); hdHide(sgYaw); hdHideT(tgNz); }
            int nw = 0;                                           // flare triangle pairs
            if (showRE && vv) {
                // Triangles need fwd's part across up to be longer than 1; a missing key or tof
                // gives -999, which skips it.
                Vector3d fwdTri = Vector3d.Exclude(up, fwd);
                if (fwdTri.magnitude > 1) {
                fwdTri = fwdTri.normalized;
                double triOff = hdgPx(HDG_TRI_DX_DEG);
                Vector3d rhTri = Vector3d.Cross(bU, fwdTri).normalized;
                if (Vector3d.Dot(rhTri, bRight) < 0) rhTri = new Vector3d(0, 0, 0) - rhTri;
                foreach (string key in new string[] { "flare", "ogs" }) {
                    double psi = tof ? -999 : GetD(key, -999);        // off means off
                    if (psi <= -900) continue;
                    hdProj(Hm.Mul(fwdTri, Hm.Cos(psi)) + Hm.Mul(up, Hm.Sin(psi)));
                    if (pOK) {
                        if (triTab.Length > 0) {
                            double lx = pU, ly = pV;
                            // A failed frame falls back to a level direction, so the pair is still
                            // placed about the projected point.
                            if (!hdFrame(psi, fwdTri, rhTri, lx, ly)) { fUx = 1; fUy = 0; }
                            int ti = hdSnapIx(Hm.Atan2(-fUy, fUx), 360), tn = triTab.Length;
                            hdBlit(pgTri[nw], triTab[ti], lx - triOff*fUx, ly - triOff*fUy);
                            // The partner sprite is the entry half the table away, the same glyph
                            // turned half round.
                            hdBlit(pgTri[nw + 1], triTab[(int)Hm.Mod(ti + Hm.Round(tn/2d), tn)], lx + triOff*fUx, ly + triOff*fUy);
                        } else {
                            hdBlit(pgTri[nw], gTriL, dX - triOff, pV);
                            hdBlit(pgTri[nw + 1], gTriR, dX + triOff, pV);
                        }
                        nw += 2;
                    }
                }
                }
            }
            hdHideFrom(pgTri, nw);
            Structure t2;
            // The glide slope indicator is hidden on the ground latch, at or below H_DECL, without
            // herror, or with tof.
            if (hdWow || sHft <= H_DECL || !rec.ContainsKey(t2 = new StringValue("herror")) || tof) hdHide(sgGsi);   // herror may be absent
            else { double e = Math.Max(-1, Math.Min(1, Hm.D(rec[t2]) / H_FTM / hdgGsiScale(sHft)));
                   hdBlit(sgGsi, gGsi, hgGsiX, H_VC - e * H_HALF); }
            if (tof) hdHideT(tgPh);                                            // off means off
            else hdText(tgPh, GetS("phase", ""), hgPhX, hgPhY);
            if (GetB("zoom", false)) hdText(tgZoom, "ZOOM", hgZoomX, H_YC); else hdHideT(tgZoom);  // hold-engaged signpost
            string css = GetS("css", "");
            // The message shows only when lit; the mode announcement drops by hgDmDy when a
            // message text is present.
            if (!Hm.SEq(css, "") && lit) hdText(tgMsg, css, H_U0, hgYtop); else hdHideT(tgMsg);
            string dm = GetS("dm", "");                                         // mode announce, below the message when one shows
            if (!Hm.SEq(dm, "")) hdText(tgDm, dm, H_U0, hgYtop + (!Hm.SEq(css, "") ? hgDmDy : 0)); else hdHideT(tgDm);
            double tgtG = tof ? -1 : GetD("decelTgt", -1);                       // decel pointers + scale
            // Decel pointers need hdWong and a target of at least 0; the scale sits at yA and
            // pointers rise toward yTop by their clamped fraction of HDG_DECEL_FULL.
            bool dOn = hdWong && tgtG >= 0;
            if (dOn) {
                double bx = H_U0 + hdgPx(HDG_DECEL_X_DEG), yTop = H_V0 - hdgPx(HDG_DECEL_TOP_DEG), yA = yTop + hdgPx(HDG_DECEL_H_DEG);
                hdBlit(sgDcS, gDcScale, bx, yA);
                double fT = Math.Max(0, Math.Min(1, tgtG / H_FTM / HDG_DECEL_FULL));
                double fA = Math.Max(0, Math.Min(1, GetD("decelAct", 0) / H_FTM / HDG_DECEL_FULL));
                hdBlit(sgDcT, gDcPl, bx - hdgPx(0.1), yA - (yA - yTop)*fT);
                hdBlit(sgDcA, gDcPr, bx + hdgPx(0.1), yA - (yA - yTop)*fA);
            } else { hdHide(sgDcS); hdHide(sgDcT); hdHide(sgDcA); }
            double qaA = GetD("qaAct", -1);                                       // QA box: the decel geometry, with a numeric readout
            // The QA box reuses the decel geometry and pointer sprites and needs qa_scale. Past
            // HDG_QA_LIM the actual pointer shows only when lit, and the readout sits above the
            // scale.
            if (qaA >= 0 && gQaScale != null) {
                double bx = H_U0 + hdgPx(HDG_DECEL_X_DEG), yTop = H_V0 - hdgPx(HDG_DECEL_TOP_DEG), yA = yTop + hdgPx(HDG_DECEL_H_DEG);
                hdBlit(sgQaS, gQaScale, bx, yA);
                double fC = Math.Max(0, Math.Min(1, GetD("qaCmd", 0) / HDG_QA_FULL));
                double fA = Math.Max(0, Math.Min(1, qaA / HDG_QA_FULL));
                hdBlit(sgQaT, gDcPl, bx - hdgPx(0.1), yA - (yA - yTop)*fC);
                if (qaA > HDG_QA_LIM && !lit) hdHide(sgQaA); else hdBlit(sgQaA, gDcPr, bx + hdgPx(0.1), yA - (yA - yTop)*fA);
                hdText(tgQa, "QA " + Hm.Num(Hm.Round(qaA)), bx, yTop - hdgPx(0.35));
            } else { hdHide(sgQaS); hdHide(sgQaT); hdHide(sgQaA); hdHideT(tgQa); }
            // Writes back the mirrors GTick changed, such as the latches' draw flags, like Render
            // does.
            Store();
            return Ops;
        }
    }
}
