// Supervisor and guidance constants.

using TelviRia;


namespace TelviRia
{
/// <summary>
/// Plain holder of supervisor and guidance constants, grouped by prefix; no field has an
/// initializer, so each one reads 0, or null for the arrays, until it is set.
/// </summary>
public class FtsConsts
{
    public double R;
    public double MECO_H, GAMD, VDMAG, ATO_VDMAG;
    public double MU;
    public double J2, R_J2;
    public double PL_TO_KSP, FT_FACTOR;
    public double AL;
    public double TAL_OMS_TGO_OFF;

    /// <summary>
    /// EU is the constant e, fixed at compile time and shared by all instances, unlike every other
    /// member here.
    /// </summary>
    public const double EU = 2.718281828459045;
    public double ARD_DT, ARD_H_LOW, ARD_T_MAX, ARD_TAL_VGO_TOL,
                  ARD_FOMS, ARD_MDO;

    public double ARD_AIR_H0, ARD_ATM_TOP, ARD_AREF, ARD_OMS_DV, ARD_W;

    public double DRP_MIN_ALT;
    public double ATO_H, ATO_DV_DEORBIT, OMS_DV_NOW;
    public double DRP_THR_MAX, DRP_THR_MIN, DRP_THRESH_ATT, DRP_ATT_INCR;
    public double DRP_ALT_DBND, DRP_ALT_PEG_LOSS, DRP_VMISS;
    public double DRP_PASS_MAX, DRP_NSSME, DRP_ENA;

    // -------- RTLS
    public double DTGD, KMAX_ABORT;
    public double RTLS_THETA_0, RTLS_THETA_1, RTLS_THETA_2, RTLS_THETA_3, RTLS_THETA_4;
    public double RTLS_THETA_MIN, RTLS_THETA_MAX, RTLS_V_SWTCH, RTLS_THETA_FB;
    public double RTLS_DUMP_T, RTLS_DUMP_T_LO;
    public double RTLS_V_DUMP_SW, KMIN;
    public double RTLS_DT_PPD_MARGIN, RTLS_GAMD, RTLS_H_PPD, RTLS_DELK_MAX;
    public double RTLS_KMISS, RTLS_RNG_TURN_PRED, RTLS_DTHETA_LIM, RTLS_DTHETA_RATE;
    public double RTLS_M_BIAS;
    public double RTLS_ALPHA_PPD, RTLS_THRUST_OFF, RTLS_PPD_RATE, RTLS_T_SETTLE;
    public double RTLS_THETA_PPD0, RTLS_PHIDOT_MAX;
    /// <summary>
    /// Stays null until assigned, so it must be set before use.
    /// </summary>
    public double[] RTLS_A_MECO;

    public double[] LNRHO, AS, CDM;

    public double ARD_RT_TOL, ARD_RT_NMAX, ARD_RT_NPPD;
}

/// <summary>
/// One sample point, made of scalar times and angles, Vec3 vectors and an extra array o.
/// </summary>
public class FtsPt
{
    public double t, et, om, tlamc;
    public Vec3 r, v, lamc, lamdc, iy;
    public double[] o;
    /// <summary>
    /// MemberwiseClone is shallow, so the copy shares the array o with the original; writing an
    /// element through either one changes both.
    /// </summary>
    public FtsPt Copy() { return (FtsPt)MemberwiseClone(); }
}
}
