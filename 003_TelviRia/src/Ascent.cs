/*
 * Finds, for each entry in the search's level list, the point along a traced trajectory where a
 * per-point margin changes sign, and gathers the results as events. ArdSrch.Path builds the point
 * list and K0s picks a start index per entry. Each LvRun then advances one job step per Unit call
 * until it ends, reading and writing the search's shared RTLS line fields. Finish walks the runs
 * in ascending start-index order and adds their unit counts to a running counter stamped on each
 * event.
 */
using System;
using System.Collections.Generic;

namespace TelviRia {

/// <summary>
/// State machine for one level: Unit either creates a job or advances the active one, and the
/// result moves the search to another index, into bisection, or to an end.
/// </summary>
public class LvRun {
  ArdSrch S; ArdLv lv;
  /// <summary>
  /// Margins cached by point index, with msK keeping the order in which they were first set.
  /// </summary>
  List<int> msK=new List<int>(); Dictionary<int,double> ms=new Dictionary<int,double>();
  Dictionary<int,double[]> pe=new Dictionary<int,double[]>();
  ArdJob fj; FtsJob fs;
  string fk; int kk, k0, dir, nb, plo, phi, pit;
  public int units;
  bool rescan, q1;
  double nbm, pb, ma, mb;
  FtsPt Pa, Pb, Pm;
  public bool ended;
  public ArdEv ev;
  public bool rtNew; public double[] rtLine; public double rtMbo;

  public LvRun(ArdSrch s, ArdLv l) { S=s; lv=l; }

  public void Run() {
    k0=S.k0[lv.key]; kk=k0; dir=0; rescan=false; q1=S.qk[lv.key];
    MsClear(); fk="m";
    string a=lv.key;
    // The coarse "pe" bracket search runs only when ARD_COARSE is on and q1 is false, and only for
    // keys listed in ARD_PE_B, for "ATO", or for "ATO_2EO" on the third run.
    if (S.C.ARD_COARSE && !q1 && (S.C.ARD_PE_B.Has(a) || a=="ATO" || (a=="ATO_2EO" && S.nrun==3))) {
      pe=new Dictionary<int,double[]>(); plo=-1; phi=-1; pit=0;
      // Without a configured target, the target is -vex·ln(1+res/(mc−om)) using the mass at the
      // start point k0.
      pb=S.C.ARD_PE_B.Has(a)?S.C.ARD_PE_B.D(a):(-S.sn.vex*Math.Log(1+S.sn.res/(S.sn.mc-S.pts[k0].om)));
      fk="pe";
    }
    while (!ended) Unit();
  }

  void MsClear() { msK=new List<int>(); ms=new Dictionary<int,double>(); }
  void MsSet(int k,double m) { if (!ms.ContainsKey(k)) msK.Add(k); ms[k]=m; }

  void Unit() {
    units++;
    if (fj==null && fs==null) {
      // A bisection midpoint is found by propagating from Pa to halfway between Pa.t and Pb.t; the
      // next Unit calls step that job.
      if (fk=="sa") { fs=S.SaJob(Pa,0.5*(Pa.t+Pb.t)); return; }
      if (fk=="mb") fj=S.LvJob(lv,Pm);
      else fj=S.LvJob(lv,S.pts[kk]);
      if (lv.md!="RTLS") fj.f.hstep=lv.e>=2?S.C.ARD_JDT:S.C.ARD_JDT1;
      if (fj.rtNew) rtNew=true;
      return;
    }
    if (fk=="pe") {
      fj.Unit();
      FtsJob f=fj.f;
      if (f.st==0) return;
      fj=null;
      // A failed or unconverged job gets feasibility -1e9 and flag 0, so PeNext treats it as below
      // target.
      bool ok=f.st==1 && f.p.SCONV;
      double feas=-1e9;
      if (ok) {
        double rem=f.mc-f.om+f.et, def=f.et-f.res, g=0;
        // The log term is added only when 0 < def < rem, which keeps the log argument finite and
        // greater than one.
        if (def>0 && def<rem) g=f.vex*Math.Log(rem/(rem-def));
        feas=g-f.p.vgo.Mag;
      }
      pe[kk]=new double[]{feas, ok?1.0:0.0};
      PeNext(); return;
    }
    if (fs!=null) {
      if (!fs.Unit()) return;
      FtsJob s=fs; fs=null;
      FtsPt last=s.pts[s.pts.Count-1].Copy();
      // The propagated end point starts from Pa's mass, so Pa.om is added to give an offset
      // measured from the snapshot.
      last.om=last.om+Pa.om;
      Pm=last; fk="mb"; return;
    }
    if (!fj.Unit()) return;
    ArdJob j=fj; fj=null;
    // A new RTLS line is copied into the search, and later RTLS jobs from LvJob reuse it.
    if (j.r!=null && j.rtNew && j.r.st!=0) {
      rtLine=j.r.line; rtMbo=j.r.MBO;
      S.rtlHas=true; S.rtlLine=rtLine; S.rtlMbo=rtMbo;
    }
    double m=j.Margin();
    if (fk=="mb") {
      nb++;
      // The endpoint with the same margin sign as the midpoint is replaced, so Pa stays negative
      // and Pb non-negative.
      if (m<0) { Pa=Pm; ma=m; } else { Pb=Pm; mb=m; }
      BisNext();
      return;
    }
    MsSet(kk,m);
    Seek(m);
  }

  /// <summary>
  /// Walks the cached margins. The first margin sets the direction: negative moves to later points
  /// and non-negative to earlier ones. When the sign flips, bisection starts on the adjacent pair.
  /// It returns with fk="m" when the next index has no cached margin.
  /// </summary>
  void Seek(double m) {
    int n=S.pts.Count;
    while (true) {
      int kq=kk;
      if (dir==0 && q1 && m<0) { Never(); return; }
      if (dir==0) { dir=(m<0)?1:-1; }
      if (dir>0) {
        if (m>=0) { if (kq==0) { Open(); return; } BisStart(kq-1,kq); return; }
        if (kq>=n-1) {
          // Only for TAL with k0>0: one pass restarts from index 0 before giving up.
          if (k0>0 && !rescan && lv.md=="TAL") { rescan=true; kk=0; dir=0; }
          else { Never(); return; }
        } else kk=kq+1;
      } else {
        if (m<0) { BisStart(kq,kq+1); return; }
        if (kq==0) { Open(); return; }
        kk=kq-1;
      }
      if (!ms.ContainsKey(kk)) { fk="m"; return; }
      m=ms[kk];
    }
  }

  /// <summary>
  /// Brackets the target b with steps of 1 to 4 points, sized by round(|b−F|/(8·sd)). For example,
  /// b=10, F=2, sd=0.5 gives a step of 2. Once both sides are known it halves the bracket, and it
  /// stops after ARD_PE_IT evaluations or when the bracket is adjacent.
  /// </summary>
  void PeNext() {
    int n=S.pts.Count;
    double b=pb, sd=S.C.ARD_PE_SD.D(lv.key);
    int g=kk;
    while (pit<S.C.ARD_PE_IT) {
      if (!pe.ContainsKey(g)) { kk=g; return; }
      double F=pe[g][0];
      bool ok=pe[g][1]!=0;
      if (!ok || F<b) {
        plo=g;
        if (g>=n-1) { Never(); return; }
        double s=1;
        if (ok) s=Math.Max(1,Math.Min(4,KM.Round((b-F)/(sd*8))));
        g=(int)Math.Min(n-1,g+s);
      } else {
        phi=g;
        if (g==0) { Open(); return; }
        g=(int)Math.Max(0,g-Math.Max(1,Math.Min(4,KM.Round((F-b)/(sd*8)))));
      }
      pit++;
      if (plo>=0 && phi>=0) {
        if (phi-plo==1) break;
        g=(int)Math.Floor((plo+phi)/2.0);
      }
    }
    int lo=plo,hi=phi;
    // Without an adjacent bracket whose low side converged, it falls back to the margin search,
    // starting just below hi.
    if (lo<0 || hi<0 || hi-lo!=1 || pe[lo][1]==0) {
      kk=hi>0?hi-1:Math.Max(0,lo);
      dir=0; MsClear(); fk="m";
      return;
    }
    FtsPt p0=S.pts[lo], p1=S.pts[hi];
    double f0=pe[lo][0], f1=pe[hi][0];
    double frac=(b-f0)/(f1-f0);
    double sn2=0;
    // The configured time bias is divided by the interval length so it adds to frac as a fraction
    // of that interval.
    if (S.C.ARD_PE_TB.Has(lv.key)) sn2=S.C.ARD_PE_TB.D(lv.key)/(p1.t-p0.t);
    lv.tb=p0.t+(frac+sn2)*(p1.t-p0.t);
    lv.vb=p0.v.Mag+(frac+sn2)*(p1.v.Mag-p0.v.Mag);
    k0=lo;
    End("");
  }

  void BisStart(int k1,int k2) {
    Pa=S.pts[k1]; Pb=S.pts[k2];
    ma=ms[k1]; mb=ms[k2];
    nb=0;
    // Starts that lie within ARD_NEAR of the first point use ARD_NBIS_NEAR bisection steps.
    nbm=Pa.t-S.pts[0].t<S.C.ARD_NEAR?S.C.ARD_NBIS_NEAR:S.C.ARD_NBIS;
    BisNext();
  }

  void BisNext() {
    if (nb<nbm && lv.md!="RTLS") { fk="sa"; return; }
    // Linear zero crossing: ma=-2 and mb=6 give fr=0.25, a quarter of the way from Pa to Pb.
    double fr=ma/(ma-mb);
    lv.tb=Pa.t+fr*(Pb.t-Pa.t);
    lv.vb=Pa.v.Mag+fr*(Pb.v.Mag-Pa.v.Mag);
    End("");
  }

  void Open() {
    lv.tb=S.pts[0].t; lv.vb=S.pts[0].v.Mag;
    lv.lat=true; End("open");
  }

  void Never() {
    lv.tb=-1; lv.vb=S.C.ARD_NEVER;
    if (q1) lv.nq=lv.nq+1;
    else if (msK.Count>0) {
      int bk=0; double bm=-1e30;
      // Takes the highest cached margin (the first one on a tie). K0s later uses its speed to
      // choose a start point.
      foreach (int kx in msK) if (ms[kx]>bm) { bm=ms[kx]; bk=kx; }
      lv.bv=S.pts[bk].v.Mag;
      lv.nq=0;
    }
    End("never");
  }

  void End(string nt) {
    lv.note=nt;
    lv.nc=lv.nc+1;
    ev=new ArdEv{ kind="L", key=lv.key, tb=lv.tb, vb=lv.vb, note=nt, k0=k0, npts=S.pts.Count };
    ended=true;
  }
}

public class RkRun {
  public string site;
  public int e, units;
  public double m;

  public void Run(ArdSrch S) {
    TalSite st=S.tls[site];
    ArdLv l=new ArdLv{ key="TAL_RK_"+site, dk="TAL_RK", e=e, md="TAL", site=site, tl=st };
    ArdJob j=S.LvJob(l,S.pts[0]);
    int n=0;
    while (!j.Unit()) n++;
    units=n+1; m=j.Margin();
  }
}

public class ArdSrch {
  public PadC C;
  public ArdSnap sn;
  public KLex seed;
  public int nrun, u0, nref;
  public bool ok2;
  public double[] rtlLine;
  public double rtlMbo;
  public bool rtlHas;

  public List<FtsPt> pts;
  public int pathUnits, u;
  public bool nopath, rank;
  public double tRef;

  public List<ArdLv> lv=new List<ArdLv>();

  public List<string> tlsKeys=new List<string>();
  public Dictionary<string,TalSite> tls=new Dictionary<string,TalSite>();
  public Dictionary<string,int> k0=new Dictionary<string,int>();
  public Dictionary<string,bool> qk=new Dictionary<string,bool>();
  public List<LvRun> runs=new List<LvRun>();
  public List<RkRun> rk=new List<RkRun>();

  public List<ArdEv> ev=new List<ArdEv>();
  public List<string> dn=new List<string>();

  public ArdSrch(PadC c) { C=c; }

  public void Path() {
    FtsJob j=new FtsJob(C.F,sn.md,sn.tl,sn.e,sn.K,sn.t,sn.r,sn.v,sn.et,sn.mc,sn.res,sn.iy,
                        sn.lamc,sn.lamdc,sn.tlamc,sn.o,sn.f1,sn.vex);
    j.tr=true; j.ts=-1;
    tRef=sn.t;
    int n=0;
    // Each Unit call is counted, including the one that finishes the job.
    do { n++; } while (!j.Unit());
    pathUnits=n; pts=j.pts;
    nopath=pts.Count<2;
  }

  /// <summary>
  /// Sets each level's start index, defaulting to n−2. An entry noted "never" uses the point
  /// nearest its recorded speed, but only for TAL while nq &lt; ARD_NEVER_Q. Otherwise the start
  /// comes from the previous speed plus any shift, or from seed.
  /// </summary>
  public void K0s() {
    int n=pts.Count;
    double[] mag=new double[n];
    for (int i=0;i<n;i++) mag[i]=pts[i].v.Mag;
    foreach (ArdLv l in lv) {
      int k=n-2; bool q=false; double vb=-1;
      if (String.Equals(l.note,"never",StringComparison.OrdinalIgnoreCase)) {
        if (l.md=="TAL" && l.bv>=0 && l.nq<C.ARD_NEVER_Q) {
          q=true; k=0;
          for (int j=1;j<n;j++) if (Math.Abs(mag[j]-l.bv)<Math.Abs(mag[k]-l.bv)) k=j;
        }
      } else if (l.vb>=0 && l.vb<C.ARD_NEVER/2.0) {
        vb=l.vb;
        if (sn.sh!=null && sn.sh.Has(l.dk)) vb+=sn.sh.D(l.dk);
      } else if (seed.Has(l.dk)) vb=seed.D(l.dk);
      if (vb>=0) {
        k=n-1;
        // The start is the last point before speed first reaches vb. For speeds 100,200,300,400
        // and vb=250, k is 1, and the result is clamped to [0, n−2].
        for (int j=0;j<n;j++) if (mag[j]>=vb) { k=j-1; break; }
        k=Math.Max(0,Math.Min(k,n-2));
      }
      k0[l.key]=k;
      qk[l.key]=q;
    }
  }

  /// <summary>
  /// Selection by ascending k0 that skips entries marked lat and entries with no start index; on a
  /// tie, the lower index goes first.
  /// </summary>
  public List<int> Order() {
    List<int> L=new List<int>();
    HashSet<int> rn=new HashSet<int>();
    while (true) {
      int b=-1, bk=0;
      for (int i=0;i<lv.Count;i++) {
        if (lv[i].lat || rn.Contains(i) || !k0.ContainsKey(lv[i].key)) continue;
        if (b<0 || k0[lv[i].key]<bk) { b=i; bk=k0[lv[i].key]; }
      }
      if (b<0) break;
      rn.Add(b); L.Add(b);
    }
    return L;
  }

  public ArdJob LvJob(ArdLv l, FtsPt P) {
    if (l.md=="RTLS") {
      RtJob r=new RtJob(C.F,sn.mc,sn.res,sn.f1,sn.vex,sn.rs,l.e,P.t,P.r,P.v,P.et,P.om,P.iy,
                        rtlHas?rtlLine:null,rtlMbo);
      return new ArdJob{ r=r, rtNew=r.st==0 };
    }
    double[] o=P.o;
    // For TAL with no window on the point, a two-value window is built: it starts TAL_OMS_DELAY
    // after P.t and lasts TAL_DUMP/ARD_MDO.
    if (o.Length==0 && l.md=="TAL" && C.TAL_DUMP>0)
      o=new double[]{P.t+C.TAL_OMS_DELAY, P.t+C.TAL_OMS_DELAY+C.TAL_DUMP/C.ARD_MDO};
    FtsJob f=new FtsJob(C.F,l.md,l.tl,l.e,C.KMAX_ABORT,P.t,P.r,P.v,P.et,
                        sn.mc-P.om,sn.res,P.iy,P.lamc,P.lamdc,P.tlamc,
                        o.Length==2?o:null,sn.f1,sn.vex);
    f.ts=-1;
    return new ArdJob{ f=f };
  }

  public FtsJob SaJob(FtsPt P, double tm) {
    FtsJob f=new FtsJob(C.F,sn.md,sn.tl,sn.e,sn.K,P.t,P.r,P.v,P.et,
                        sn.mc-P.om,sn.res,P.iy,P.lamc,P.lamdc,P.tlamc,
                        P.o.Length==2?P.o:null,sn.f1,sn.vex);
    f.tr=true; f.ts=tm;
    return f;
  }

  /// <summary>
  /// Unit totals build up in a fixed order: path units, one more, each run in Order(), then each
  /// rank run plus one, and a final step for RKEND.
  /// </summary>
  public void Finish() {
    u=u0+pathUnits;
    if (nopath) return;
    u++;
    foreach (int i in Order()) {
      LvRun r=runs[i];
      dn.Add(lv[i].key); u+=r.units;
      r.ev.u=u; ev.Add(r.ev);
    }
    nref++;
    if (nrun==2) ok2=true;
    rank=C.ARD_RANK_ON && tlsKeys.Count>0 && pts.Count>0;
    if (!rank) return;
    foreach (RkRun x in rk) {
      u+=1+x.units;
      ev.Add(new ArdEv{ kind="RK", site=x.site, m=x.m, e=x.e, u=u });
    }
    u++;
    ev.Add(new ArdEv{ kind="RKEND", u=u });
  }
}
}
