/*
 * Plain data records, plus ArdJob, which holds an FtsJob or an RtJob and forwards Unit, Margin and
 * St to f whenever f is set, and to r otherwise.
 */
namespace TelviRia
{
 public class ArdLv { public string key, dk, md, site; public int e, nc, nq;
  public TalSite tl; public bool lat; public double tb=-1.0, vb=-1.0, bv=-1.0;
  public string note=""; }
 public class ArdEv { public string kind, key, note, site; public double tb, vb, m;
  public int k0, npts, u, e; }
 // an FTS job or an RT job, never both
 public class ArdJob {
  public FtsJob f; public RtJob r; public bool rtNew;
  /// <summary>
  /// With f null every call goes to r, so r must be set in that case.
  /// </summary>
  public bool Unit() { return f != null ? f.Unit() : r.Unit(); }
  public double Margin() { return f != null ? f.Margin() : r.Margin(); }
  public int St { get { return f != null ? f.st : r.st; } }
 }
 public class ArdSnap {
  public string md; public TalSite tl; public int e; public double K,t,et,mc,res,f1,vex;
  public Vec3 r,v,iy,lamc,lamdc,rs; public double[] o; public KLex sh; public double tlamc; }
}
