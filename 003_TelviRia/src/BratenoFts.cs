/*
 * Integrates a powered flight forward in time and turns the end state into a margin number, doing
 * the work in small resumable units. FtsJob holds position, velocity, two propellant masses and
 * time, and advances them with fourth-order Runge-Kutta under J2 gravity, tabulated drag and
 * thrust. Thrust points along a linear steering vector or along a droop command, and p.Cycle
 * refreshes the steering after each step. RtJob first integrates a planar pitch model to build a
 * two-coefficient line, then calls p.Cycle repeatedly until the predicted final mass settles.
 * GpcKick is static shared state that yields a half-sine pulse damped by dynamic pressure. Callers
 * call Unit repeatedly until it returns true.
 */
using System;
using System.Collections.Generic;
using kOS;
using kOS.Safe;
using kOS.Safe.Encapsulation;
using kOS.Safe.Utilities;
using kOS.Module;
using kOS.Suffixed;
using UnityEngine;

namespace TelviRia
{
/// <summary>
/// State machine in st: 0 means initial guidance passes, 1 means stepping, 2 means finished, with
/// the reason kept in why.
/// </summary>
public class FtsJob
    {
        public bool tr;
        public List<FtsPt> pts=new List<FtsPt>();
        /// <summary>
        /// Recorded only when tr is set; o is copied with ToArray so later edits to the window do
        /// not change stored points.
        /// </summary>
        void Pt() { if (!tr) return; pts.Add(new FtsPt{ t=t, r=r, v=v, et=et, om=om, lamc=p.lamc, lamdc=p.lamdc, tlamc=p.tlamc, iy=p.IYD, o=o.ToArray() }); }
        public FtsConsts C;
        public string md;
        public int e;
        /// <summary>
        /// Total mass is always taken as mc-om+et; the run ends once et falls to res.
        /// </summary>
        public double K, mc, res, f1, vex;
        /// <summary>
        /// Negative values mean unset: ts is a stop time and hstep overrides the default step
        /// length.
        /// </summary>
        public double ts=-1, hstep=-1;
        public double t, t0;
        /// <summary>
        /// NaN makes Margin fall back to C.DRP_MIN_ALT as the altitude floor.
        /// </summary>
        public double hfloor=double.NaN;
        public double et, om;
        public Vec3 r, v;
        public Peg p;
        /// <summary>
        /// Either empty or a half-open window [o[0], o[1]); Step may pull o[1] back to end it
        /// early.
        /// </summary>
        public List<double> o=new List<double>();
        public int kc, st, n;
        /// <summary>
        /// Starts huge so the first descending sample replaces it.
        /// </summary>
        public double hmin=1e12;
        public bool down;
        public string why="";
        Vec3 cmd=Vec3.Zero;
        /// <summary>
        /// Steering values saved on the first Init pass and restored after the repeated cycles
        /// there, so trial cycles do not leave their values behind.
        /// </summary>
        Vec3 keepLamc, keepLamdc; double keepTlamc;
        bool cmdOn;
        /// <summary>
        /// Burn time from the previous Pred result, reused as the next starting guess; starts at
        /// zero.
        /// </summary>
        double T1NEW;
        double THR_ATT=double.NaN, t_on=-1, t_prev=-1;
        bool S_MIN_ALT, S_DRP_EARLY, S_CDROOP;
        /// <summary>
        /// Builds the Peg target and copies the inputs; nonsensical engine count, throttle, thrust
        /// or exhaust speed set st=2 at once, so the first Unit call returns true.
        /// </summary>
        public FtsJob(FtsConsts c, string mode, TalSite tl, int ne, double Kp, double tt,
                      Vec3 rr, Vec3 vv, double ett, double mcore, double reserve, Vec3 iy,
                      Vec3 lamc, Vec3 lamdc, double tlamc, double[] dump, double f1kn, double vexm)
        {
            C=c; md=mode; e=ne; K=Kp; t=tt; t0=tt; r=rr; v=vv; et=ett; mc=mcore; res=reserve; f1=f1kn; vex=vexm;
            if (dump!=null) { o.Add(dump[0]); o.Add(dump[1]); }
            double a = mode=="ATO" ? C.ATO_VDMAG : C.VDMAG;
            p = new Peg(C.R+C.MECO_H, C.GAMD, a, iy, mcore, C.MU);
            if (mode=="TAL") p.SetTal(tl);
            p.lamc=lamc; p.lamdc=lamdc; p.tlamc=tlamc; p.S_GDRDY=true;
            if (e<1 || K<=0 || f1<=0 || vex<=0) { st=2; why="bad"; }
            THR_ATT=C.DRP_THRESH_ATT;
        }
        /// <summary>
        /// False when there is no window; the 1e-9 shifts keep the edges stable when t lands
        /// exactly on them.
        /// </summary>
        public bool On(double tt) { return o.Count>0 && o[0]-1e-9<=tt && tt<o[1]-1e-9; }
        /// <summary>
        /// Returns {thrust, flow, thrust with window extra, flow with window extra}; thrust is
        /// capped so that thrust/M never exceeds C.AL before the extras are added.
        /// </summary>
        double[] Thr(double M, bool oon)
        {
            double fn = K/100.0*C.PL_TO_KSP*f1*e;
            if (fn/M > C.AL) fn = C.AL*M;
            double T = fn/vex;
            if (oon) return new double[]{ fn, T, fn+C.ARD_FOMS, T+C.ARD_MDO };
            return new double[]{ fn, T, fn, T };
        }
        /// <summary>
        /// CDM is flattened {mach, cd} pairs, clamped at both ends and linear between them; with
        /// {0.5,0.2,1.0,0.4} and mach 0.75, j=2 gives 0.2+0.2*0.25/0.5=0.3.
        /// </summary>
        double Cd(double mach)
        {
            double[] m=C.CDM;
            if (mach<=m[0]) return m[1];
            for (int j=2; j<m.Length; j+=2)
                if (mach<=m[j]) return m[j-1]+(m[j+1]-m[j-1])*(mach-m[j-2])/(m[j]-m[j-2]);
            return m[m.Length-1];
        }
        /// <summary>
        /// Zero above ARD_ATM_TOP; log density and sound speed are tabulated per 1000 units above
        /// ARD_AIR_H0 and interpolated, and below H0 the first entries are used.
        /// </summary>
        Vec3 Drag(Vec3 rr, Vec3 vv, double M)
        {
            double alt=rr.Mag-C.R;
            if (alt>=C.ARD_ATM_TOP) return Vec3.Zero;
            double d=Math.Exp(C.LNRHO[0]), sos=C.AS[0];
            double q=(alt-C.ARD_AIR_H0)/1000.0;
            if (q>0) {
                // k is clamped so k+1 stays in range; for q=2.4, k=2 and w=0.4, and past the table
                // end w grows beyond 1 and extrapolates.
                int k=(int)Math.Min(Math.Floor(q),C.LNRHO.Length-2); double w=q-k;
                d=Math.Exp(C.LNRHO[k]+w*(C.LNRHO[k+1]-C.LNRHO[k]));
                sos=C.AS[k]+w*(C.AS[k+1]-C.AS[k]);
            }
            // Air-relative velocity v - w×r for rotation about Z at rate ARD_W.
            Vec3 vr=new Vec3(vv.X+C.ARD_W*rr.Y, vv.Y-C.ARD_W*rr.X, vv.Z);
            double vn=vr.Mag; if (vn<1e-6) return Vec3.Zero;
            return -0.5*d*vn*C.ARD_AREF*Cd(vn/sos)/1000.0/M*vr;
        }
        /// <summary>
        /// Point-mass gravity plus the J2 zonal term, with Z as the pole axis.
        /// </summary>
        Vec3 Grav(Vec3 rr)
        {
            double r2=Vec3.Dot(rr,rr), r1=Math.Sqrt(r2), mu=-C.MU/(r2*r1);
            double z2=5*rr.Z*rr.Z/r2, k=-1.5*C.J2*C.MU*C.R_J2*C.R_J2/(r2*r2*r1);
            return new Vec3(mu*rr.X+k*rr.X*(1-z2), mu*rr.Y+k*rr.Y*(1-z2), mu*rr.Z+k*rr.Z*(3-z2));
        }
        /// <summary>
        /// Derivatives for one RK4 stage; mass comes from the stage state, direction is cmd while
        /// the droop command is on, and acc (thrust plus drag, no gravity) is returned for the
        /// sensed velocity.
        /// </summary>
        void F(double tt, Vec3 rr, Vec3 vv, double ett, double omm, bool oon, Vec3 lam, Vec3 lamd, double TL,
               out Vec3 dr, out Vec3 dv, out double det, out double dom, out Vec3 acc)
        {
            double M=mc-omm+ett;
            Vec3 gen=cmd;
            if (!cmdOn || cmd.Mag==0) gen=(lam+(tt-TL)*lamd).Normalized;
            // Here fn is an acceleration, so Tn=fn*M/vex turns it back into flow, and det=-Tn
            // drains et.
            double fn = Math.Min(K/100.0*C.PL_TO_KSP*f1*e/M, C.AL);
            double Tn = fn*M/vex;
            dom=0;
            if (oon) { dom=C.ARD_MDO; fn+=C.ARD_FOMS/M; }
            acc=fn*gen+Drag(rr,vv,M);
            dr=vv; dv=Grav(rr)+acc; det=-Tn;
        }
        /// <summary>
        /// Feeds p.Cycle the sensed velocity change, current mass, effective exhaust speed
        /// th[2]/th[3] and a scaled acceleration.
        /// </summary>
        void Cyc(Vec3 dvs)
        {
            double M=mc-om+et;
            var th=Thr(M, On(t));
            p.Cycle(t, r, v, dvs, M, th[2]/th[3], C.FT_FACTOR*th[2]/M);
        }
        /// <summary>
        /// Runs at least 2 and at most 8 cycles, stopping early once p.SCONV; after restoring the
        /// saved steering, it adopts p's solution only if converged and burnout mass M*exp(-vgo/ve)
        /// stays above MASS_MIN.
        /// </summary>
        void Init()
        {
            if (kc==0) { keepLamc=p.lamc; keepLamdc=p.lamdc; keepTlamc=p.tlamc; p.S_INIT=true; }
            Cyc(Vec3.Zero);
            kc++;
            if (kc<8 && (kc<2 || !p.SCONV)) return;
            p.lamc=keepLamc; p.lamdc=keepLamdc; p.tlamc=keepTlamc;
            double M=mc-om+et; var th=Thr(M, On(t));
            if (p.SCONV && M*Math.Exp(-p.vgo.Mag/(th[2]/th[3]))>p.MASS_MIN)
                { p.lamc=p.lam; p.lamdc=p.lamd; p.tlamc=p.TLAM; }
            if (e==1) Droop(On(t));
            Pt();
            st=1;
        }
        /// <summary>
        /// Chooses dt, integrates one RK4 step and checks the end conditions in priority order.
        /// </summary>
        void Step()
        {
            bool oon = On(t);
            // Near cutoff the window end is moved to now, which ends the extra thrust.
            if (oon && p.TGO<C.TAL_OMS_TGO_OFF) { o[1]=t; oon=false; }
            // Steering is frozen for all four stages so the step uses one consistent direction.
            Vec3 lamc=p.lamc, lamdc=p.lamdc; double tlamc=p.tlamc;
            Vec3 r0=r, v0=v; double et0=et, om0=om;
            var th=Thr(mc-om+et, oon);
            double dt=C.ARD_DT;
            if (hstep>0) dt=hstep;
            if (ts>=0) dt=Math.Min(dt, ts-t);
            // If guidance cutoff falls inside the step, the step ends exactly at TGO.
            bool cut = p.TGO<=dt;
            if (cut) dt=Math.Max(p.TGO,0);
            // Time until et reaches res at the current flow; for et-res=100 and th[1]=5 this gives
            // 20, and a shorter step then takes precedence over cutoff.
            double tr=(et-res)/th[1];
            bool lo = tr<=dt;
            if (lo) { dt=Math.Max(tr,0); cut=false; }
            // A window edge inside the step shortens dt to that edge so the thrust change happens
            // on a step boundary; cutoff and reserve are then not reached this step.
            if (o.Count>0) foreach (double ev in new[]{o[0],o[1]})
                if (t+1e-6<ev && ev<t+dt-1e-6) { dt=ev-t; cut=false; lo=false; }
            Vec3 dres=Vec3.Zero;
            if (dt>0)
            {
                double h=dt/2; Vec3 k1r,k2r,k3r,k4r,k1v,k2v,k3v,k4v,acc1,acc2,acc3,acc4; double k1e,k2e,k3e,k4e,k1o,k2o,k3o,k4o;
                F(t, r0, v0, et0, om0, oon, lamc, lamdc, tlamc, out k1r,out k1v,out k1e,out k1o,out acc1);
                F(t+h, r0+h*k1r, v0+h*k1v, et0+h*k1e, om0+h*k1o, oon, lamc,lamdc,tlamc, out k2r,out k2v,out k2e,out k2o,out acc2);
                F(t+h, r0+h*k2r, v0+h*k2v, et0+h*k2e, om0+h*k2o, oon, lamc,lamdc,tlamc, out k3r,out k3v,out k3e,out k3o,out acc3);
                F(t+dt, r0+dt*k3r, v0+dt*k3v, et0+dt*k3e, om0+dt*k3o, oon, lamc,lamdc,tlamc, out k4r,out k4v,out k4e,out k4o,out acc4);
                double c=dt/6;
                r=r0+c*(k1r+2*k2r+2*k3r+k4r);
                v=v0+c*(k1v+2*k2v+2*k3v+k4v);
                et=et0+c*(k1e+2*k2e+2*k3e+k4e);
                om=om0+c*(k1o+2*k2o+2*k3o+k4o);
                // Integrated non-gravity acceleration, passed to Cyc as the sensed velocity
                // change.
                dres=c*(acc1+2*acc2+2*acc3+acc4);
            }
            t+=dt;
            double alt=r.Mag-C.R;
            // down latches once radial velocity turns negative; hmin tracks the lowest altitude
            // after that.
            if (Vec3.Dot(r,v)<0) down=true;
            if (down) hmin=Math.Min(hmin,alt);
            // On a stop, one more cycle and point are recorded so the final state is kept; the
            // other reasons end without them.
            if (cut) why="cut";
            else if (lo || et<=res+1e-9) why="res";
            else if (down && alt<C.ARD_H_LOW) why="low";
            else if (t-t0>C.ARD_T_MAX) why="time";
            else if (ts>=0 && t>=ts-1e-9) { Cyc(dres); Pt(); why="stop"; }
            if (why!="") { st=2; return; }
            Cyc(dres);
            if (e==1) Droop(On(t));
            Pt();
        }
        /// <summary>
        /// Newton iteration on burn time TNEW, clamped to [TMMIN, TMMAX], until velocity miss is
        /// within DRP_VMISS; returns {predicted altitude, TNEW}, with -1e12 if no solution is
        /// found.
        /// </summary>
        double[] Pred(double M, double TV_VERT, double TV_HORIZ, double GACC, double MDT, double VGDIY, double TMMAX,
                      double VGDIX, double VGDIZ, double RINIT, double TNEW, double GE, double ALT_GD,
                      out bool found, out bool inr)
        {
            found=false; inr=true;
            // No net downward acceleration means the current altitude is the answer and out of
            // range.
            if (GACC<=0) { found=true; inr=false; return new double[]{ALT_GD, 0}; }
            double TMMIN=Math.Max(0, Math.Min((M-TV_VERT/GACC)/MDT, TMMAX-10));
            double XPR = GACC-2*VGDIZ*TV_HORIZ/(RINIT*MDT)-2*TV_HORIZ*TV_HORIZ/(RINIT*MDT*MDT);
            double Dr1 = TV_HORIZ*TV_HORIZ*M/(RINIT*Math.Pow(MDT,3));
            double DQ = 2*VGDIZ*TV_HORIZ*M/(RINIT*MDT*MDT)+2*Dr1;
            double Thr=(DQ+Dr1)/2, lUM=1, GAMMAT=0;
            for (int j=0; j<C.DRP_PASS_MAX; j++)
            {
                TNEW=Math.Max(TMMIN, Math.Min(TNEW, TMMAX));
                // lUM is the mass fraction left after burning TNEW at MDT, and GAMMAT its log.
                lUM=1-MDT*TNEW/M; GAMMAT=Math.Log(lUM);
                double T=XPR*TNEW-lUM*GAMMAT*(DQ-Dr1*GAMMAT);
                double Vmiss=VGDIX-TV_VERT/MDT*GAMMAT-T;
                if (Math.Abs(Vmiss)<=C.DRP_VMISS) { found=true; break; }
                double VERT=VGDIZ-TV_HORIZ/MDT*GAMMAT, Hmiss=GE-VERT*VERT/RINIT-VGDIY*VGDIY/RINIT;
                double DVDT=TV_VERT/(M*lUM)-Hmiss, TNEW2=TNEW-Vmiss/DVDT;
                // Pinned at a bound while Newton points past it: at the lower bound this reports
                // out of range, and at the upper bound it accepts TMMAX.
                if (TNEW==TMMIN && TNEW2<TMMIN) { inr=false; found=true; break; }
                if (TNEW==TMMAX && TNEW2>TMMAX) { found=true; break; }
                TNEW=TNEW2;
            }
            if (!found) return new double[]{-1e12, TNEW};
            lUM=1-MDT*TNEW/M; GAMMAT=Math.Log(lUM);
            double TGO2=TNEW-MDT*TNEW*TNEW/(2*M)-M/(2*MDT);
            double DUM=GAMMAT*GAMMAT*Dr1*TGO2-2*GAMMAT*Thr*TGO2+Thr*TNEW+TNEW*TNEW/2*(XPR-MDT*Thr/M);
            return new double[]{ ALT_GD+VGDIX*TNEW+TV_VERT*TNEW/MDT+(M/MDT-TNEW)*(TV_VERT/MDT)*GAMMAT-DUM, TNEW };
        }
        /// <summary>
        /// Called only when e==1. Builds a local frame (z radial, y normal to lamc and z, x
        /// downrange), predicts the altitude reached while burning at THR_ATT, engages when that
        /// falls below HCUTO and trims THR_ATT up or down inside a deadband; once S_MIN_ALT is set
        /// the command stays off.
        /// </summary>
        void Droop(bool oon)
        {
            // Time since the previous call, or C.DTGD on the first call.
            double dtgd; if (t_prev<0) dtgd=C.DTGD; else dtgd=t-t_prev; t_prev=t;
            if (S_MIN_ALT) { cmdOn=false; return; }
            double HCUTO=C.DRP_MIN_ALT;
            double M=mc-om+et, d=r.Mag;
            Vec3 zh=r.Normalized;
            Vec3 yh=Vec3.Cross(p.lamc,zh).Normalized, xh=Vec3.Cross(zh,yh);
            Vec3 lamh=(p.lamc+(t-p.tlamc)*p.lamdc).Normalized;
            double ang=90-TelviRia.K.Acos(Math.Max(-1.0,Math.Min(1.0,Vec3.Dot(lamh,zh))));
            double VERTVel=Vec3.Dot(v,zh), cH=Vec3.Dot(v,yh), cP=Vec3.Dot(v,xh);
            double GE=C.MU/(d*d);
            double GZ=GE-(cH*cH+cP*cP)/d;
            // Previous burn time less elapsed time, the start guess for Pred.
            double DT=T1NEW-dtgd;
            var th=Thr(M, oon);
            double fn=th[2], Tt=th[3];
            if (!S_CDROOP) THR_ATT=C.DRP_THRESH_ATT;
            else if (oon && DT>0) { double fh=Math.Min(1, (o[1]-t)/DT); fn=th[2]*fh+th[0]*(1-fh); Tt=fn/(th[2]/th[3]*fh+vex*(1-fh)); }
            // Equals (et-res)/Tt, the burn time until reserve, which caps Pred's search.
            double VGOE=(M-(mc-om+res))/Tt;
            double[] pr=Pred(M, fn*TelviRia.K.Sin(THR_ATT), fn*TelviRia.K.Cos(THR_ATT), GZ, Tt, cH, VGOE, VERTVel, cP, d, DT, GE, d-C.R,
                             out bool found, out bool inr);
            double ALPRED=pr[0];
            if (found) {
                T1NEW=pr[1];
                S_MIN_ALT = S_CDROOP && (T1NEW<=0 || (!p.low_tw && p.SCONV && ang<THR_ATT && ALPRED>HCUTO+C.DRP_ALT_PEG_LOSS*T1NEW));
                S_CDROOP = !S_MIN_ALT && ((inr && ALPRED<HCUTO) || S_CDROOP) && (e<C.DRP_NSSME || (e<3 && C.DRP_ENA!=0));
            } else S_CDROOP=false;
            if (S_CDROOP) {
                if (t_on<0) t_on=t;
                if (ALPRED<HCUTO) THR_ATT+=C.DRP_ATT_INCR;
                else if (ALPRED>HCUTO+C.DRP_ALT_DBND*C.DRP_ATT_INCR*Math.PI/180) THR_ATT-=C.DRP_ATT_INCR;
                THR_ATT=Math.Max(C.DRP_THR_MIN, Math.Min(THR_ATT, C.DRP_THR_MAX));
                // THR_ATT is held at the maximum until a prediction first clears HCUTO, then
                // latches to the minimum and trimming takes over.
                if (!S_DRP_EARLY) { THR_ATT=C.DRP_THR_MAX; if (ALPRED>HCUTO) { S_DRP_EARLY=true; THR_ATT=C.DRP_THR_MIN; } }
                if (S_DRP_EARLY) { cmd=(TelviRia.K.Sin(THR_ATT)*zh+TelviRia.K.Cos(THR_ATT)*xh).Normalized; cmdOn=true; }
            } else cmdOn=false;
        }
        public bool Unit()
        {
            n++;
            if (st==0) Init();
            else if (st==1) Step();
            return st==2;
        }
        /// <summary>
        /// need starts as -|vgo|; after a cutoff it becomes the delta-v left above reserve, e.g.
        /// vex=3000, m=1000, fuel=200 gives 3000*ln(1.25)≈669.
        /// </summary>
        public double Margin()
        {
            double m =mc-om+et;
            double fuel=et-res;
            double need= -p.vgo.Mag;
            if (why=="cut")
            {
                need=0;
                if (fuel>0 && fuel<m) need=vex*Math.Log(m/(m-fuel));
            }
            if (md=="PRESS") return need;
            double h0 = double.IsNaN(hfloor)? C.DRP_MIN_ALT : hfloor;
            // Height above the floor divided by 10, replaced by the lowest point once descending.
            double hm = (r.Mag-C.R-h0)/10.0;
            if (down) hm=Math.Min(hm, (hmin-h0)/10.0);
            if (md=="TAL") return Math.Min(need+C.ARD_TAL_VGO_TOL, hm);
            // A positive C.OMS_DV_NOW replaces the default budget.
            double tot=C.ARD_OMS_DV; if (C.OMS_DV_NOW>0) tot=C.OMS_DV_NOW;
            return Math.Min(tot-AtoNeed(r,v), hm);
        }
        /// <summary>
        /// Finds apoapsis and periapsis from energy and angular momentum; an unbound path keeps ra
        /// huge. If apoapsis is short of the target radius, a prograde burn raises it first. Then
        /// it adds the vis-viva burn at apoapsis toward periapsis rm, plus a fixed deorbit term.
        /// </summary>
        double AtoNeed(Vec3 rr, Vec3 vv)
        {
            double mu=C.MU, radius=rr.Mag, h=Vec3.Cross(rr,vv).Mag, ke=Vec3.Dot(vv,vv)/2-mu/radius;
            double ra=1e30, rp=h*h/mu/2;
            if (ke<0) { double a=-mu/(2*ke), ecc=Math.Sqrt(Math.Max(0,1-h*h/(mu*a))); ra=a*(1+ecc); rp=a*(1-ecc); }
            double r2=C.R+C.ATO_H;
            double dvPre=0;
            // vc is the horizontal speed h/radius; vf is the vis-viva speed at this radius on an
            // orbit reaching r2.
            if (ra<r2) { double vc=h/radius, vf=vc;
                if (radius<=r2) vf=Math.Sqrt(mu*(2/radius-2/(r2+radius)));
                dvPre=Math.Max(0, vf-vc); ra=r2; rp=Math.Min(radius, r2); }
            double rm=Math.Min(r2,ra);
            return dvPre + Math.Abs(Math.Sqrt(mu*(2/ra-2/(ra+rm)))-Math.Sqrt(mu*(2/ra-2/(ra+rp))))
                   + C.ATO_DV_DEORBIT;
        }
    }

/// <summary>
/// Constructor sets the start direction ufd and target mass MBO, then either reuses a cached line
/// or prepares the pitch integration (st=0). Unit finishes that integration, then cycles p until
/// the final mass estimate settles or the pass limit is hit.
/// </summary>
public class RtJob
{
        FtsConsts C;
        public Peg p;
        public double t;
        public double M, vex, atr, dt, MF, MBO;
        public Vec3 r, v, ufd;
        public bool ok;
        public int nc;
        public string why="";
        public double[] line=new double[2];
        public int st, n;
        /// <summary>
        /// Pitch-model state: speed, flight path angle in radians, height, downrange, mass, pitch
        /// and time, with constant thrust f and flow md.
        /// </summary>
        double vel, gm, hh, xx, ms, th, tt, f, md;
        /// <summary>
        /// The dot product is clamped to [-1,1] so rounding cannot give NaN from Acos.
        /// </summary>
        static double Vang(Vec3 a, Vec3 b) { return Math.Acos(Math.Min(Math.Max(Vec3.Dot(a.Normalized,b.Normalized),-1),1))*K.R2D; }
        double DtPitch()
        {
            double th, te; RtlsPpd.Slew(C.RTLS_THETA_PPD0-(C.RTLS_ALPHA_PPD-C.RTLS_THRUST_OFF), C.RTLS_PPD_RATE, C.RTLS_DTHETA_RATE, out th, out te);
            return te+C.RTLS_T_SETTLE;
        }
        public RtJob(FtsConsts c, double sn_mc, double sn_res, double f1, double vexm, Vec3 rs, int ne,
                     double Pt, Vec3 Pr, Vec3 Pv, double Pet, double Pom, Vec3 Piy,
                     double[] cachedLine, double cachedMbo)
        {
            C=c;
            double Krtls = C.KMAX_ABORT;
            double mcore = sn_mc-Pom;
            M = mcore+Pet;
            r=Pr; v=Pv; t=Pt;
            double wd=C.ARD_W*K.R2D;
            // Velocity relative to the rotating frame, v - w×r.
            Vec3 perpW=Pv-Vec3.Cross(new Vec3(0,0,C.ARD_W),Pr);
            Vec3 rU=Pr.Normalized;
            Vec3 aa=(perpW - Vec3.Dot(perpW,rU)*rU).Normalized;
            double vmag=perpW.Mag;
            // Piecewise linear in relative speed, switching at RTLS_V_SWTCH, then bounded by the
            // min and max angles.
            double ang = vmag< C.RTLS_V_SWTCH? C.RTLS_THETA_0+C.RTLS_THETA_1*vmag+C.RTLS_THETA_4*Vec3.Dot(rU,perpW) : C.RTLS_THETA_2+C.RTLS_THETA_3*vmag;
            ang=K.Mid(C.RTLS_THETA_MIN, ang, C.RTLS_THETA_MAX);
            ufd=(K.Cos(ang)*aa+K.Sin(ang)*rU).Normalized;
            {
                Vec3 w = K.Cos(C.RTLS_THETA_FB)*aa+K.Sin(C.RTLS_THETA_FB)*rU;
                Vec3 up=w.Normalized;
                double tLo = vmag<C.RTLS_V_DUMP_SW ?C.RTLS_DUMP_T_LO : C.RTLS_DUMP_T;
                vex=vexm;
                double atrLoc = f1/vex;
                double FNminSlice=C.KMIN/100.0*C.PL_TO_KSP*atrLoc*ne;
                MBO = mcore-tLo+sn_res+ FNminSlice*(DtPitch()+C.RTLS_DT_PPD_MARGIN);
                st=1;
                // A cached line is reused only when MBO matches within 1e-6, which skips
                // integration by starting at st=1.
                if (cachedLine!=null && Math.Abs(cachedMbo-MBO)<= 1e-6) line=cachedLine;
                else {
                    st=0; vel=750; gm=C.RTLS_GAMD*K.D2R; hh=C.RTLS_H_PPD; xx=0; ms=MBO; th=C.RTLS_THETA_PPD0; tt=0;
                    f=FNminSlice*vex; md=FNminSlice;
                }
                p=new Peg(C.R+C.MECO_H, C.GAMD, C.VDMAG, Piy, mcore, C.MU);
                p.Rtls=new RtlsData { Ef=rs, W=wd, A=line, RTMAG=rs.Mag, iy_save=Vec3.Cross(RotZ(rs, wd*Pt), Pr).Normalized,
                    K=Krtls, K_CMD=Krtls, STHROT=false, MBO=MBO, KMIN=C.KMIN,
                    KMAX=Krtls, DELK_MAX=C.RTLS_DELK_MAX, KMISS=C.RTLS_KMISS, RNG_TURN_PRED=C.RTLS_RNG_TURN_PRED,
                    MDOT=Krtls/100.0*C.PL_TO_KSP*atrLoc*ne };
                p.RDMAG=C.R+C.RTLS_H_PPD; p.GAMD=C.RTLS_GAMD; p.MASS_MIN=0; p.S_INIT=true; p.S_GDRDY=false; p.SCONV=false;
                atr=C.FT_FACTOR*(Krtls/100.0*C.PL_TO_KSP*f1*ne)/M;
                // Time to swing from ufd to the fallback direction at the rate limit, plus a
                // settle term.
                dt=Vang(ufd,up)/C.RTLS_DTHETA_LIM+C.RTLS_DTHETA_LIM/C.RTLS_DTHETA_RATE;
            }
        }
    static Vec3 RotZ(Vec3 u, double th) { return new Vec3(K.Cos(th)*u.X-K.Sin(th)*u.Y, K.Sin(th)*u.X+K.Cos(th)*u.Y, u.Z); }
    /// <summary>
    /// Resumes from tt and takes at most ARD_RT_NPPD steps of at most 0.02, spreading a long
    /// integration over calls; true once tt reaches te.
    /// </summary>
    bool LpStep()
    {
        double te=DtPitch(), th0, te0;
        double start=C.RTLS_THETA_PPD0-(C.RTLS_ALPHA_PPD-C.RTLS_THRUST_OFF);
        RtlsPpd.Slew(start, C.RTLS_PPD_RATE, C.RTLS_DTHETA_RATE, out th0, out te0);
        for (int i=0; tt<te-1e-9 && i<C.ARD_RT_NPPD; i++)
        {
            double h=Math.Min(0.02, te-tt);
            // Gravity less the centrifugal term, used in the flight path angle rate.
            double ra=C.R+hh, vv=C.MU/(ra*ra)-vel*vel/ra;
            double vel2=vel+(f/ms*K.Cos(th)-C.MU/(ra*ra)*K.Sin(gm*K.R2D))*h;
            double gm2=gm+(f/ms*K.Sin(th)-vv*K.Cos(gm*K.R2D))/vel*h;
            hh+=vel*K.Sin(gm*K.R2D)*h;
            xx+=vel*K.Cos(gm*K.R2D)*h*C.R/ra;
            vel=vel2; gm=gm2; ms-=md*h;
            th=C.RTLS_THETA_PPD0-RtlsPpd.SlewAt(th0, te0, start, C.RTLS_DTHETA_RATE, tt+h);
            tt+=h;
        }
        return tt>=te-1e-9;
    }
    /// <summary>
    /// Turns speed, angle and downrange misses at the end of the integration into the line
    /// coefficients {a1, b1}.
    /// </summary>
    double[] LpLine()
    {
        const double vc=750; double[] A=C.RTLS_A_MECO;
        double DVMISS=vel-vc;
        double DRMISS=gm*K.R2D-C.RTLS_GAMD;
        double DSMISS=xx;
        double te = DtPitch();
        double DT_GAMD = (C.RTLS_GAMD+DRMISS)*K.D2R;
        double denom=1+A[1]*te;
        double a1=(A[0]-A[1]*(DSMISS-vc*te)-A[2]*DT_GAMD-DVMISS)/denom;
        double b1=A[1]/denom;
        return new double[]{a1,b1};
    }
    public bool Unit()
    {
        n++;
        if (st==0) { if (LpStep()) { line=LpLine(); p.Rtls.A=line; st=1; } return false; }
        if (st==2) return true;
        // Position is advanced by dt at constant velocity before each cycle.
        p.Cycle(t+dt, r+dt*v, v, Vec3.Zero, M, vex, vex*atr/(vex-dt*atr));
        nc++;
        // A close condition resets guidance so the next pass starts fresh.
        if (p.Rtls.close) { p.S_INIT=true; p.SCONV=false; }
        else if (p.SCONV && p.npass>0 && p.LAMDMAG>=0 && !double.IsNaN(p.TLAM) && p.lam.Mag>0)
        {
            // Final mass by the rocket equation over vgo plus turn losses, minus a bias.
            double mf = M*Math.Exp(-(p.vgo.Mag+atr*dt)/vex) - C.RTLS_M_BIAS;
            Vec3 u = (p.lam + (t+dt-p.TLAM)*p.lamd).Normalized;
            dt = Vang(ufd,u)/C.RTLS_DTHETA_LIM + C.RTLS_DTHETA_LIM/C.RTLS_DTHETA_RATE;
            // Convergence needs two consecutive valid estimates within ARD_RT_TOL.
            bool ch = ok && Math.Abs(mf-MF)<C.ARD_RT_TOL;
            MF=mf; ok=true;
            if (ch) { st=2; why="conv"; return true; }
        }
        if (nc>=C.ARD_RT_NMAX) { st=2; why="nmax"; }
        return st==2;
    }
    /// <summary>
    /// -1 until at least one estimate exists.
    /// </summary>
    public double Margin() { return ok? MF-MBO : -1; }
}

public static class GpcKick
{
        public const double AmpMax=0.22, DurMin=1, DurMax=3, QRef=12;
        public static bool On;
        public static int Axis;
        public static double Sign=1, T0, Dur;
        /// <summary>
        /// Any value other than 0 or 1 names ROLL.
        /// </summary>
        public static string AxisName(int a) { return a==1 ?"YAW" : a==0 ?"PITCH" : "ROLL"; }
        public static int AxisOf(string s) { s=(s??"").Trim().ToUpperInvariant();
            if (s=="PITCH") return 0; if (s=="YAW") return 1; if (s=="ROLL") return 2; return -1; }
        public static string Start(string axis, double sign, double dur, double now) {
            int a=AxisOf(axis);
            if (a<0) return "REFUSE: BAD AXIS "+axis;
            // Infinite sign is accepted and becomes ±1; duration is clamped to [1,3].
            if (double.IsNaN(sign) || double.IsNaN(dur) || double.IsInfinity(dur)) return "REFUSE: BAD NUMBER";
            Axis=a; Sign=sign<0?-1:1; Dur=Math.Max(DurMin, Math.Min(DurMax, dur)); T0=now; On=true; return "OK"; }
        public static double Level(double now, double qKpa) {
            if (!On) return 0;
            double f=(now-T0)/Dur;
            // The pulse switches off only when Level is called after its duration.
            if (f>=1) { On=false; return 0; }
            if (f<0) return 0;
            double q=(double.IsNaN(qKpa) || qKpa<0)?0:qKpa;
            // Half sine over Dur, divided by 1+q/12; at f=0.5 and q=12 this gives Sign*0.11.
            return Sign*AmpMax*Math.Sin(Math.PI*f)/(1+q/QRef); }
        public static void Cancel() { On=false; }
}
}
