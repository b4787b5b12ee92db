using System;
using System.Collections.Generic;
using TelviRia;

namespace TelviRia
{
    /// <summary>One FAM member core. While running it reads only the shared constants in
    /// FamConsts and writes only its own state and trace. No member disturbs a neighbour.
    /// </summary>
    public class FamMember
    {
        private readonly FamConsts c;
        public int Index;

        // PHYSICS(EntrySim):BEGIN
        // ---- the member's own integration state ----
        public double MEMBER_BANK;
        public Vec3 IR; public Vec3 IV;
        public Vec3 PR; public Vec3 PV;
        public double IT, IBK, PT, PA, PVR, PARC,
            IARC, FAM_ARC, BANK_NOW, BANK_PRE, TRACE_K, HINT_RHO;
        public bool IOK, IDONE, HAVEPREV, STARTED;
        public double TAL_FAM_VI = -1; // relative speed at this member's FAM ignition
        public double TERM_ALT, TERM_VEL;
        public string TERM_WHY = "none";
        public long Steps;
        public List<double> TR_V = new List<double>();
        public List<double> TR_D = new List<double>();
        public List<double> TR_S = new List<double>();
        public List<double> TR_A = new List<double>();
        public List<double> TR_ARC = new List<double>();
        public List<double> TR_BK = new List<double>();

        // ==================================================================
        // EntryDynamics - the integrator, equations of motion, terminal test
        // ==================================================================

        private static double Sin(double d){ return Math.Sin(d*Math.PI/180.0); }
        private static double Cos(double d){ return Math.Cos(d*Math.PI/180.0); }
        private static double Tan(double d){ return Math.Tan(d*Math.PI/180.0); }
        private static double Atan2(double y,double x){ return Math.Atan2(y,x)*180.0/Math.PI; }
        private static Vec3 Div(Vec3 a,double s){return new Vec3(a.X/s,a.Y/s,a.Z/s);}
        // Vxcl - b with its component along a removed.
        private static Vec3 Vxcl(Vec3 a,Vec3 b){
            double q=Vec3.Dot(a,a);
            Vec3 p=q<1.401298464324817E-45?Vec3.Zero:Div(a*Vec3.Dot(b,a),q);
            return b-p;
        }

        // logInterp - log-linear interpolation of density over the atmosphere
        // table, with the walk starting at the member's rho hint.
        private double LogInterp(double[][] tab,double x,double hint,out double iout)
        {
            int n=tab.Length;
            // Below the table the first density holds, and at or above the top the density is
            // zero.
            if(x<=tab[0][0]){ iout=0; return tab[0][1]; }
            if(x>=tab[n-1][0]){ iout=n-2; return 0.0; }
            // The walk starts from the clamped hint, so slow altitude changes cost only a step or
            // two.
            double i=Math.Max(0.0,Math.Min(hint,n-2));
            while(i>0 && tab[(int)i][0]>x) i--;
            while(i<n-2 && tab[(int)i+1][0]<x) i++;
            double xlo=tab[(int)i][0], xhi=tab[(int)i+1][0];
            double ylo=tab[(int)i][1], yhi=tab[(int)i+1][1];
            iout=i;
            // A non-positive end has no logarithm, so the whole interval reads as zero density.
            if(ylo<=0.0 || yhi<=0.0) return 0.0;
            double t=(x-xlo)/(xhi-xlo);
            return Math.Pow(c.CE, Math.Log(ylo)+t*(Math.Log(yhi)-Math.Log(ylo)));
        }

        // Gets the density at this member's atmosphere hint, and keeps that hint.
        private double Rho(double altm)
        {
            double o;
            double a=LogInterp(c.RHO,altm,HINT_RHO,out o);
            // The hint is member state: every density lookup moves it, which is why members never
            // share it.
            HINT_RHO=o;
            return a;
        }
        // Static pressure, Pa; zero at and above the atmosphere top.
        private double Pres(double altm)
        { return altm>=c.ATM?0:c.AltPres(Math.Max(altm,0))*c.ATMTOKPA*1000.0; }
        // Hermite curve through the control points, ported from EntryDynamics.hermite.
        // Tangents come from the in/out columns of the key rows.
        // Outside the key range the end values hold.
        public static double Hermite(double[][] keys,double x)
        {
            int n=keys.Length;
            if(x<=keys[0][0]) return keys[0][1];
            if(x>=keys[n-1][0]) return keys[n-1][1];
            for(int i=1;i<n;i++){
                if(keys[i][0]>=x){
                    double h0=keys[i-1][0],y0=keys[i-1][1],h1=keys[i][0],y1=keys[i][1];
                    double h=h1-h0,u=(x-h0)/h;
                    // Column 3 is the out-tangent of the left key and column 2 is the in-tangent
                    // of the right. Both are scaled by h to the unit parameter.
                    double m0=keys[i-1][3]*h,m1=keys[i][2]*h;
                    double u2=u*u,u3=u2*u;
                    // Hermite basis: u=0 gives y0 and u=1 gives y1.
                    return (2*u3-3*u2+1)*y0+(u3-2*u2+u)*m0+(-2*u3+3*u2)*y1+(u3-u2)*m1;
                }
            }
            return keys[n-1][1];
        }
        // Drag pseudo-rho multiplier curve ported from Aerodynamics.
        private double PrRef(){ if(c.PR_REF<0) c.PR_REF=Hermite(c.PSEUDORE,1.0); return c.PR_REF; }
        // prMult - the drag pseudo-rho multiplier at density rho: the Hermite curve of the ratio.
        private double PrMult(double rhov)
        {
            double m=Hermite(c.PSEUDORE,rhov)/PrRef();
            // Above 1, only the PR_SHARE fraction of the excess is kept. For example, m=1.4 with a
            // share of 0.5 gives 1.2.
            return m<=1.0?m:1.0+c.PR_SHARE*(m-1.0);
        }

        // machFrom - Mach number at this altitude from a relative speed and a density.
        private double MachFrom(double altm,double vrel,double rh)
        {
            double p=Pres(altm);
            // Zero pressure or density gives Mach 0 instead of a division by zero.
            return p<=0||rh<=0?0:vrel/Math.Sqrt(c.GAMMA*p/rh);
        }
        // Piecewise-linear AoA program over relative speed, plus ascent ramp if enabled.
        // aoa
        private double AoA(double vrel)
        { return c.AOA_RAMP_ON ? Math.Min(AoANom(vrel),AoARamp(vrel)) : AoANom(vrel); }
        // aoaRamp - the short ramp-speed law below the high AoA speed, the
        // long ramp line above it, capped at the ramp ceiling once reached.
        private double AoARamp(double vrel)
        {
            if(vrel<c.AOA_HIGH_SPEED){
                double f=(vrel-c.AOA_LOW_SPEED)/(c.AOA_HIGH_SPEED-c.AOA_LOW_SPEED);
                return c.AOA_LOW+(c.AOA_RAMP_LO-c.AOA_LOW)*Math.Max(0,Math.Min(1,f));
            }
            if(vrel>=c.AOA_RAMP_V_HI) return c.AOA_RAMP_HI;
            if(vrel<=c.AOA_RAMP_V_LO) return c.AOA_RAMP_LO;
            return c.AOA_RAMP_LO+(c.AOA_RAMP_HI-c.AOA_RAMP_LO)
                *(vrel-c.AOA_RAMP_V_LO)/(c.AOA_RAMP_V_HI-c.AOA_RAMP_V_LO);
        }
        // aoaNom - the nominal AoA program only, ignoring the ascent ramp.
        private double AoANom(double vrel)
        {
            if(vrel>=c.AOA_HIGH_SPEED) return c.AOA_HIGH;
            double r=c.AOA_HIGH_SPEED-c.AOA_LOW_SPEED;
            // A degenerate band falls back to the low AoA.
            if(r<=0) return c.AOA_LOW;
            double f=(vrel-c.AOA_LOW_SPEED)/r;
            if(f<0) f=0; if(f>1) f=1;
            return c.AOA_LOW+(c.AOA_HIGH-c.AOA_LOW)*f;
        }
        // Velocity-domain FAM AoA law, self-referenced to FAM ignition.
        // talAoa - referenced to fam_vi, the relative speed at which this
        // member's FAM ignited, so it needs no offline table.
        private double TalAoA(double vr, double vi)
        {
            // Before ignition (vi<0) or at or above the ignition speed, the law returns TAL_A0.
            if(vi<0 || vr>=vi) return c.TAL_A0;
            double vp1=vi-c.TAL_VALPD1;
            if(vr<vp1) return AoA(vr);
            double vp2=vi-c.TAL_VALPD2;
            double y1=AoA(vp1),s1=0;
            // s1 is the slope of the nominal linear band. Outside that band the nominal law is
            // flat, so the join starts level.
            if(vp1>c.AOA_LOW_SPEED && vp1<c.AOA_HIGH_SPEED)
                s1=(c.AOA_HIGH-c.AOA_LOW)/(c.AOA_HIGH_SPEED-c.AOA_LOW_SPEED);
            double a=vi-vp1,b=vi-vp2,h=vp2-vp1;
            // c2 is chosen so the quadratic from vp1 to vp2 starts at y1 with slope s1 and meets
            // the closing parabola with equal value and slope at vp2. This relies on a = h + b.
            double c2=-(y1-c.TAL_A0+s1*(h+0.5*b))/(h*a);
            if(vr<vp2) return y1+s1*(vr-vp1)+c2*(vr-vp1)*(vr-vp1);
            // The closing parabola is centred on vi, so the law reaches TAL_A0 with zero slope
            // exactly at the ignition speed.
            double sq=-(s1+2*c2*h)/(2*b);
            return c.TAL_A0+sq*(vr-vi)*(vr-vi);
        }
        // memberAoa - the AoA the member's EOM use: the velocity-domain FAM
        // law when TAL is on (referenced to fam_vi, -1 before ignition), else the
        // nominal (ascent-ramped) AoA.
        private double MemberAoA(double vr){
            // Until the trigger fires, -1 is passed, so the TAL law holds TAL_A0.
            return c.TAL?TalAoA(vr,STARTED?TAL_FAM_VI:-1):AoA(vr);
        }
        // Table scan: the index of the first key at or above x.
        private static int Bracket(double[][] keys,double x)
        {
            int n=keys.Length;
            if(x<=keys[0][0]) return 0;
            // The result lies in 0..n. HermAt reads 0 and n as clamps to the end values.
            if(x>=keys[n-1][0]) return n;
            for(int i=1;i<n;i++) if(keys[i][0]>=x) return i;
            return n;
        }
        // hermAt - Hermite cubic through the prepared cursor.
        private static double HermAt(double[][] keys,double x,double i)
        {
            if(i<=0) return keys[0][1];
            int n=keys.Length;
            if(i>=n) return keys[n-1][1];
            // lo is the upper key of the bracket, and lo-1 is the lower.
            int lo=(int)i;
            double h0=keys[lo-1][0],y0=keys[lo-1][1],h1=keys[lo][0],y1=keys[lo][1];
            double h=h1-h0,u=(x-h0)/h;
            double m0=keys[lo-1][3]*h,m1=keys[lo][2]*h;
            double u2=u*u,u3=u2*u;
            return (2*u3-3*u2+1)*y0+(u3-2*u2+u)*m0+(-2*u3+3*u2)*y1+(u3-u2)*m1;
        }
        // polar - lift and drag at aoa and mach from the copied polar tables.
        private void Polar(double aoa,double mach,out double cla,out double cda)
        {
            // AoA is capped at 89 deg for the tangent so the induced-drag term stays finite.
            double a=Math.Max(0,Math.Min(89,aoa));
            double sn=Sin(Math.Max(0,Math.Min(90,aoa)));
            double ai=Bracket(c.LIFT_CURVE,sn),mi=Bracket(c.LIFT_MACH,mach);
            // The parasite tables reuse the lift-curve and lift-Mach cursors, so they must share
            // those tables' key positions.
            double pai=Math.Max(0,Math.Floor(ai-c.PAR_SHIFT));
            double cl=c.K_LIFT*HermAt(c.LIFT_CURVE,sn,ai)*HermAt(c.LIFT_MACH,mach,mi);
            double cp=c.K_PAR*(
                c.PAR_W_WING*HermAt(c.WING_PAR_A,sn,pai)*HermAt(c.WING_PAR_M,mach,mi)
                +c.PAR_W_FUS*HermAt(c.FUS_PAR_A,sn,pai)*HermAt(c.FUS_PAR_M,mach,mi)
                +c.PAR_W_CTL*HermAt(c.CTL_PAR_A,sn,pai)*HermAt(c.CTL_PAR_M,mach,mi));
            cla=cl*c.MASS_K*c.TRIM_FL;
            // Drag is induced drag, cl*tan(aoa), plus the weighted parasite sum.
            cda=(cl*Tan(a)+cp)*c.MASS_K*c.TRIM_FD;
        }
        private double Cda(double aoa,double mach){ double a,b; Polar(aoa,mach,out a,out b); return b; }
        // SBF deployment fraction ported from SpeedbrakeModel: Mach-dependent
        // effect scaled down linearly between the partial and full speeds.
        private double SbFrac(double mach,double spd)
        {
            if(!c.SB_ON || spd>=c.SB_V) return 0;
            // The SB fraction ramps from 0 at SB_V to 1 at SB_V_FULL and below.
            double f=Math.Min(1,(c.SB_V-spd)/(c.SB_V-c.SB_V_FULL));
            double[][] t=c.SB_FRAC;
            double e=t[t.Length-1][1];
            if(mach<=t[0][0]) e=t[0][1];
            else if(mach<t[t.Length-1][0])
            {
                for(int i=1;i<t.Length;i++){
                    if(mach<=t[i][0]){e=t[i-1][1]+(t[i][1]-t[i-1][1])*(mach-t[i-1][0])/(t[i][0]-t[i-1][0]);break;}
                }
            }
            return e*f;
        }
        // CD_FIX ported from Aerodynamics.cd_fix, linearly interpolating the Mach-indexed
        // residual cd-fix factor table.
        private double CdFix(double mach){
            double[][] t=c.CD_FIX;int n=t.Length;
            if(mach<=t[0][0]) return t[0][1];
            if(mach>=t[n-1][0]) return t[n-1][1];
            // The index comes from the first key spacing, so the Mach keys must be evenly spaced.
            int q=(int)Math.Min(Math.Floor((mach-t[0][0])/(t[1][0]-t[0][0])),n-2);
            return t[q][1]+(t[q+1][1]-t[q][1])*(mach-t[q][0])/(t[q+1][0]-t[q][0]);
        }
        // FlapTerm ported from Aerodynamics.flap_term: the kf * f(m) * (x - hinge)
        // flaps-down increment, table interpolated over the Mach numbers it was
        // fit at; zero while the flap is stowed.
        private static double FlapTerm(double x,double kf,
                                       double[][] tab,double mach)
        {
            // An x at or below -90 marks the flap as stowed.
            if(x<=-90 || tab==null) return 0;
            int n=tab.Length;
            double f=tab[n-1][1],h=tab[n-1][2];
            if(mach<=tab[0][0]){f=tab[0][1];h=tab[0][2];}
            else if(mach<tab[n-1][0]){
                for(int i=1;i<n;i++) if(mach<=tab[i][0]){
                    double t=(mach-tab[i-1][0])/(tab[i][0]-tab[i-1][0]);
                    f=tab[i-1][1]+(tab[i][1]-tab[i-1][1])*t;
                    h=tab[i-1][2]+(tab[i][2]-tab[i-1][2])*t;break;}
            }
            return kf*f*(x-h);
        }
        // AERO_FIX ported from Aerodynamics.aero_fix: the high-AoA force-factor
        // correction, blended across mach between the two anchor rows and scaled
        // in aoa past 40 deg; returns {drag factor, lift factor}.
        private double[] AeroFix(double aoa,double mach){
            double[] a=c.AERO_FIX[0],b=c.AERO_FIX[1];
            double f=Math.Min(1,Math.Max(0,(mach-a[0])/(b[0]-a[0])));
            double da=Math.Max(aoa-40.0,0);
            // flaps-down polar retrim, added in the exponent; a stowed flap adds exactly 0.
            double fl=c.FLAP_X>-90?FlapTerm(c.FLAP_X,c.FLAP_KF,c.FLAP_TAB,mach):0.0;
            // The flap term enters only the drag factor's exponent.
            double fac=Math.Pow(Math.E,a[1]+(b[1]-a[1])*f+(a[2]+(b[2]-a[2])*f)*da+fl);
            return new double[]{fac,Math.Pow(Math.E,a[3]+(b[3]-a[3])*f+(a[4]+(b[4]-a[4])*f)*da)};
        }
        // CDA ported from EntryDynamics.cda: the drag coefficient at the member's
        // AoA and Mach, times the high-AoA drag-factor correction aero_fix and the
        // speedbrake factor 1+sb_frac; spd is the relative speed for the SB law.
        private double CdaEntry(double aoa,double mach,double spd)
        {
            double fix=AeroFix(aoa,mach)[0];
            return Cda(aoa,mach)*(1.0+CdFix(mach))*fix*(1.0+SbFrac(mach,spd));
        }
        // Earth-fixed velocity correction and J2 acceleration.
        // omegaCross - the Earth-fix velocity correction w x r about the spin axis.
        private Vec3 OmegaCross(Vec3 rv){ return Vec3.Cross(c.WAXIS*c.WMAG,rv); }
        // j2Accel - the J2 oblateness perturbation acceleration.
        private Vec3 J2Accel(Vec3 rv,double rmag)
        {
            double k=Vec3.Dot(rv,c.WAXIS);
            double p=-1.5*c.J2*c.MU*c.R_J2*c.R_J2/Math.Pow(rmag,5);
            double f=5*k*k/(rmag*rmag);
            return (rv*(1-f)+c.WAXIS*(2*k))*p;
        }
        // Equations of motion. Drag opposes the Earth-relative velocity; lift turns
        // through the bank angle about that velocity.
        // accel - the EDL acceleration in the inertial frame (apst_gravvec).
        private Vec3 Accel(Vec3 rv,Vec3 vv,double bankDeg)
        {
            double rmag=rv.Mag;
            Vec3 g=rv*(-c.MU/(rmag*rmag*rmag));
            if(c.J2_ON) g=g+J2Accel(rv,rmag);
            // Drag and lift act on the Earth-relative velocity, with the rotation w x r removed.
            Vec3 vrv=vv-OmegaCross(rv);
            double vr=vrv.Mag;
            double alt=rmag-c.R;
            // Below 1 m/s or at the atmosphere top and above, only gravity acts.
            if(vr<1.0 || alt>=c.ATM) return g;
            double rh=Rho(alt);
            if(rh<=0) return g;
            double q=0.5*rh*vr*vr;
            Vec3 vhat=Div(vrv,vr);
            double mach=MachFrom(alt,vr,rh);
            double aoa=MemberAoA(vr);
            // The multiplier is fed rho*v, not rho alone.
            double prm=PrMult(rh*vr);
            double cl,cd; Polar(aoa,mach,out cl,out cd);
            double[] af=AeroFix(aoa,mach);
            Vec3 drag=vhat*(-cd*(1.0+CdFix(mach))*af[0]*(1.0+SbFrac(mach,vr))*q*prm);
            Vec3 rhat=Div(rv,rmag);
            // This is the local vertical with its along-velocity part removed. With velocity
            // straight up or down, there is no lift direction and only drag applies.
            Vec3 hraw=rhat-vhat*Vec3.Dot(rhat,vhat);
            if(hraw.Mag<1e-6) return g+drag;
            Vec3 h=hraw.Normalized;
            Vec3 vup=Vec3.Cross(vhat,h);
            double b=bankDeg;
            // Bank 0 lifts along that vertical, and positive bank tilts the lift toward vhat x h.
            Vec3 liftHat=h*Cos(b)+vup*Sin(b);
            return g+drag+liftHat*(cl*af[1]*q);
        }
        // FamBank - the FAM member's per-sample bank angle. The pre-entry bank until
        // the FAM-entry trigger drag level is reached, then the member's own bank,
        // arrested at low altitude and limited by the flare and taem tapers.
        // Rewrites BANK_PRE with the bank before those limiters.
        private double FamBankAt(double altm,double vr)
        {
            double rh;
            if(!STARTED && altm<c.ATM && vr>1.0)
            {
                rh=Rho(altm);
                if(rh>0)
                {
                    double prm=PrMult(rh*vr);
                    // The trigger test uses the pre-ignition AoA, since vi is still -1.
                    double aoa=c.TAL?TalAoA(vr,-1):AoA(vr);
                    double d=CdaEntry(aoa,MachFrom(altm,vr,rh),vr)*0.5*rh*vr*vr*prm;
                    // STARTED latches, so the ignition speed is captured once per run.
                    if(d>=c.GUID_DRAG_INIT) { STARTED=true; if(c.TAL) TAL_FAM_VI=vr; }
                }
            }
            if(!STARTED){ BANK_PRE=c.PREENTRY_BANK; return c.PREENTRY_BANK; }
            double b=MEMBER_BANK;
            if(altm<c.NZ_ARREST_TOP && b>c.NZ_ARREST_KNEE)
            {
                double f=1.0;
                if(altm>c.NZ_ARREST_ALT) f=(c.NZ_ARREST_TOP-altm)/(c.NZ_ARREST_TOP-c.NZ_ARREST_ALT);
                // The blend f is 0 at NZ_ARREST_TOP and 1 at NZ_ARREST_ALT and below. For example,
                // with knee 40, bank 70, slope 0.5 and f=1, the result is 55.
                b=c.NZ_ARREST_KNEE+(b-c.NZ_ARREST_KNEE)*(1.0-f*(1.0-c.NZ_ARREST_SLOPE));
            }
            BANK_PRE=b;
            return BankWithFlare(b,vr);
        }
        // bankWithFlare - the post-filter bank limiters: a fixed flare cap
        // below the flare-band speed, then a linear taper below the taem band,
        // zeroed (for the final test segment) at and below the stop speed.
        private double BankWithFlare(double bankDeg,double vr)
        {
            // Only the magnitude is limited, and the result is always non-negative.
            double sgn=Math.Abs(bankDeg);
            if(c.BANK_FLARE_SPEED>0 && vr<=c.BANK_FLARE_SPEED
                    && sgn>c.BANK_FLARE_MAX)
                sgn=c.BANK_FLARE_MAX+(sgn-c.BANK_FLARE_MAX)*c.BANK_FLARE_SLOPE;
            if(c.BANK_TAEM_SPEED>0 && vr<c.BANK_TAEM_SPEED)
            {
                double band=c.BANK_TAEM_SPEED-c.TAEM_VEL, u=1.0;
                if(band>0) u=(c.BANK_TAEM_SPEED-vr)/band;
                u=Math.Max(0,Math.Min(1,u));
                // The bank scales from full at BANK_TAEM_SPEED down to BANK_TAEM_LIMIT/BANK_MAX of
                // it at TAEM_VEL.
                sgn=sgn*(1.0-u*(1.0-c.BANK_TAEM_LIMIT/c.BANK_MAX));
            }
            if(vr<=c.BANK_STOP_SPEED) sgn=0.0;
            return sgn;
        }
        // traceSample - one sample along the trajectory, into the member's own
        // trace lists.
        private void TraceSample(Vec3 rv,Vec3 vv,bool nominal)
        {
            // After TRACE_MAX samples, further samples are dropped silently.
            if(TR_V.Count>=c.TRACE_MAX) return;
            double rmag=rv.Mag;
            double alt=rmag-c.R;
            Vec3 vrv=vv-OmegaCross(rv);
            double vr=vrv.Mag;
            if(vr<1.0 || alt>=c.ATM) return;
            double rh=Rho(alt);
            if(rh<=0) return;
            double q=0.5*rh*vr*vr;
            double prm=PrMult(rh*vr);
            double aoa=(c.TAL && !nominal)?TalAoA(vr,STARTED?TAL_FAM_VI:-1.0):AoA(vr);
            double d=CdaEntry(aoa,MachFrom(alt,vr,rh),vr)*q*prm;
            TR_V.Add(vr); TR_D.Add(d);
            // This is the radial part of the relative velocity, negative while descending.
            TR_S.Add(Vec3.Dot(vrv,Div(rv,rmag)));
            TR_A.Add(alt); TR_ARC.Add(FAM_ARC); TR_BK.Add(BANK_NOW);
        }
        // beginMember - reset the member's state and set its own bank program.
        // It writes only this member's state.
        public void Begin(Vec3 r0,Vec3 v0)
        {
            // FAM_ORDER maps this member's index to its slot in FAM_BANKS.
            MEMBER_BANK=c.FAM_BANKS[(int)c.FAM_ORDER[Index]];
            STARTED=false; FAM_ARC=0;
            TR_V.Clear(); TR_D.Clear(); TR_S.Clear(); TR_A.Clear(); TR_ARC.Clear(); TR_BK.Clear();
            TRACE_K=0;
            IR=r0; IV=v0; IT=0; IARC=0;
            IBK=MEMBER_BANK;
            IOK=false; IDONE=false; HAVEPREV=false;
        }
        // IntRun - the integrator loop on the member's own state.
        public void IntRun()
        {
            bool famExt = c.FAM_ADD; double tv = c.TAEM_VEL;
            // With the FAM extension on, the terminal speed is FAM_EXT_V.
            if(famExt) tv = c.FAM_EXT_V;
            while(true){
                double rmag=IR.Mag; double alt=rmag-c.R;
                Vec3 vrv=IV-OmegaCross(IR); double vr=vrv.Mag;
                if(alt<=c.TAEM_ALT || (alt<c.ATM && vr<=tv)){
                    if(HAVEPREV){
                        double ph=1.0;
                        // ph is the fraction of the last step at which the limit was crossed. For
                        // example, with PA=10100, alt=9900 and TAEM_ALT=10000, ph is 0.5.
                        if(alt<=c.TAEM_ALT && PA>c.TAEM_ALT) ph=(PA-c.TAEM_ALT)/Math.Max(PA-alt,1e-9);
                        else if(PVR>tv) ph=(PVR-tv)/Math.Max(PVR-vr,1e-9);
                        ph=Math.Max(0,Math.Min(1,ph));
                        // Position, velocity and time are pulled back linearly to the crossing, so
                        // the terminal state sits on the limit and not past it.
                        IR=PR+(IR-PR)*ph; IV=PV+(IV-PV)*ph; IT=PT+(IT-PT)*ph;
                        alt=IR.Mag-c.R; vrv=IV-OmegaCross(IR); vr=vrv.Mag;
                        if(famExt) FAM_ARC=PARC+(IARC-PARC)*ph;
                    }
                    // v34: final trace sample at the terminal state. Skipped when the
                    // last recorded sample is already slower.
                    if(famExt){
                        // This writes a terminal sample when nothing was traced, or when it is
                        // slower than the last sample.
                        if(TR_V.Count==0) TraceSample(IR,IV,true);
                        else if(TR_V[TR_V.Count-1]>vr) TraceSample(IR,IV,true);
                    }
                    TERM_ALT=alt; TERM_VEL=vr;
                    // The 1 m margin absorbs rounding after the pull-back. Any other terminal stop
                    // is the speed limit.
                    if(alt <= c.TAEM_ALT + 1.0) TERM_WHY="taemalt"; else TERM_WHY="taemvel";
                    IOK=true; IDONE=true; return;
                }
                // This is tested after the terminal test, so a step that meets both ends as a
                // terminal success.
                if(alt<0 || IT>2500){
                    TERM_ALT=alt; TERM_VEL=vr;
                    if(alt<0) TERM_WHY="ground"; else TERM_WHY="timeout";
                    IOK=false; IDONE=true; return;
                }
                // The pre-step state is saved here so the terminal test above always has a
                // bracketing pair.
                PR=IR; PV=IV; PT=IT; PA=alt; PVR=vr; HAVEPREV=true;
                PARC=IARC;
                double bk=FamBankAt(alt,vr);
                // Midpoint method: k1 sets the half-step state, and the step uses the midpoint
                // velocity and k2. The bank is held over the whole step.
                Vec3 k1=Accel(IR,IV,bk);
                Vec3 rm=IR+IV*(0.5*c.IDT); Vec3 vm=IV+k1*(0.5*c.IDT);
                Vec3 k2=Accel(rm,vm,bk);
                // With the extension on, the trace records the bank before the flare and taem
                // limiters.
                BANK_NOW=bk; if(famExt) BANK_NOW=BANK_PRE;
                // v36: Earth-Relative arc integrated along the trajectory.
                Vec3 vrvm=IV-OmegaCross(IR);
                double vrp=Vxcl(IR.Normalized,vrvm).Mag;
                // The horizontal relative speed is scaled by R/|r| to surface range. At |r| 2%
                // above R, each increment shrinks by about 2%.
                IARC+=vrp*c.IDT*(c.R/IR.Mag);
                FAM_ARC=IARC;
                IR=IR+vm*c.IDT; IV=IV+k2*c.IDT; IT=IT+c.IDT;
                TRACE_K+=1;
                // v38: below FAM_FINE_V every step is traced; the early descent
                // keeps the coarse stride.
                if(famExt && vr<c.FAM_FINE_V) TRACE_K=c.TRACE_EVERY;
                if(TRACE_K>=c.TRACE_EVERY){ TRACE_K=0; TraceSample(IR,IV,false); }
                Steps++;
            }
        }
        // storeMember - keep the samples at or above the guid_drag_init trigger
        // (Entry Initialization Drag).
        public void Store()
        {
            var v=new List<double>(); var d=new List<double>();
            var s=new List<double>(); var rg=new List<double>();
            var bh=new List<double>(); var ah=new List<double>();
            int n=TR_V.Count; double tot=FAM_ARC;
            for(int i=0;i<n;i++)
            {
                // Samples below the trigger drag are dropped, and the rest keep their trace order.
                if(TR_D[i]<c.GUID_DRAG_INIT) continue;
                v.Add(TR_V[i]); d.Add(TR_D[i]); s.Add(TR_S[i]);
                // Range-to-go is the total arc minus the arc at the sample. For example, a 5000 km
                // total with a sample at 1200 km gives 3800 km.
                rg.Add(tot-TR_ARC[i]); bh.Add(TR_BK[i]); ah.Add(TR_A[i]);
            }
            VS=v.ToArray(); DS=d.ToArray(); SS=s.ToArray();
            RG=rg.ToArray(); BK=bh.ToArray(); ALTS=ah.ToArray();
        }
        // PHYSICS(EntrySim):END

        // ---- per-member results, the main thread's to read after Done ----
        public volatile bool Done;
        public string Error="";
        public double Ms; // this member's own compute time, ms
        public double[] VS, DS, SS, RG, BK, ALTS; // the stored trace
        public FamMember(FamConsts cc,int index){ c=cc; Index=index; HINT_RHO=cc.HINT_RHO; BANK_NOW=cc.FAM_BANK_NOW; }

        // One member, end to end: its own reset, its own arc table,
        // its own trace, its own bank program. Runs wholly on this member's thread.
        public void Run(Vec3 r0,Vec3 v0)
        {
            var sw=System.Diagnostics.Stopwatch.StartNew();
            try
            {
                Begin(r0,v0);   // per-member reset, sets bank program
                IntRun();      // per-member integration: Steps
                Store();       // FAM stored the trace ABOVE guid_drag_init
                // Reject any non-finite value in the published tables.
                foreach(double[] t in new[]{VS,DS,SS,RG,BK,ALTS})
                    foreach(double x in t)
                        if(double.IsNaN(x) || double.IsInfinity(x))
                            throw new ArithmeticException("member "+Index+": not finite");
            }
            catch(Exception e){ Error=e.GetType().Name+": "+e.Message; }
            // The time is recorded even when the run failed.
            Ms=sw.Elapsed.TotalMilliseconds;
            // Done is volatile and written last, so a reader that sees true also sees the results
            // and Error.
            Done=true; // the cross-thread publish, last
        }
    }
}
