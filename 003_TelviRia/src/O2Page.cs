using System;
using System.Collections.Generic;
using System.Text;
using kOS.Safe.Encapsulation;

namespace TelviRia
{
    /// <summary>A text segment of a page row.</summary>
    public class O2Seg
    {
        public int Row, Col;
        public string Txt, Cls;     // Cls: L=text V=value D=dim S=sel(inverse)
    }

    /// <summary>A keyable field: a numeric slot, a choice group, or a drop-down.</summary>
    public class O2Fld                  // interactive span on the grid
    {
        public string Id, Kind, Txt;    // Kind: N=number C=choice A=action
        public int Row, Col;
        public bool On, IsChoice, Drop;
        public int N;
        public List<int> Dim = new List<int>();                // dimmed (unavailable) item indices
        public List<KeyValuePair<int, string>> Items = new List<KeyValuePair<int, string>>(); // col -> text (C)
        public List<string> Why = new List<string>();          // C: per-item reason
        public List<string> Words = new List<string>();        // dropdown rows
    }

  // Data-only model of a rendered page: a kOS terminal is a fixed grid of cells, so the page
  // is a list of text segments at exact cell positions plus the interactive fields on them.
  // ToKos() serialises it to plain kOS structures; Dump() gives a deterministic text form.
  public class O2Page {
    public readonly List<O2Seg> Segs = new List<O2Seg>();
    public readonly List<O2Fld> Flds = new List<O2Fld>();

    // --- builder ---
    public void Seg(int row, int col, string txt, string cls = "L") {
      // Empty text adds no segment, but Num, DropDown and Act still add their field, so a field
      // can exist with nothing painted under it.
      if (txt != "") Segs.Add(new O2Seg { Row = row, Col = col, Txt = txt, Cls = cls });
    }
    public O2Fld Fld(string id, string kind, int row, int col, string txt, bool on) {
      var f = new O2Fld { Id = id, Kind = kind, Row = row, Col = col, Txt = txt, On = on };
      Flds.Add(f); return f;
    }
    public void Num(string id, string kind, int row, int col, string txt, bool on = true) {
      Seg(row, col, txt, on ? "V" : "D");
      Fld(id, kind, row, col, txt, on);
    }
    public void Choice(string id, int k, int row, IList<KeyValuePair<int,string>> items,
                       bool on, IList<int> dim = null, IList<string> why = null) {
      for (int i = 0; i < items.Count; i++) {
        var cls = (i == k) ? "S" : "L";
        // Dimmed or disabled overrides the selected style, so a dimmed current item shows as D,
        // not S.
        if ((dim != null && dim.Contains(i)) || !on) cls = "D";
        Seg(row, items[i].Key, items[i].Value, cls);
      }
      // A k outside the item range, such as -1, paints the items but adds no field, so nothing is
      // selectable on that row.
      if (k >= 0 && k < items.Count) {
        // The field sits at the selected item's column, and its text is that item's text.
        var f = Fld(id, "C", row, items[k].Key, items[k].Value, on);
        f.IsChoice = true; f.N = items.Count;
        if (dim != null) f.Dim.AddRange(dim);
        f.Items.AddRange(items);
        if (why != null) f.Why.AddRange(why);
      }
    }
    public void DropDown(string id, int row, int col, string txt, IList<string> words,
                         bool on = true, IList<int> dim = null) {
      Seg(row, col, txt, on ? "V" : "D");
      // Dropdowns share kind C with choices but set Drop rather than IsChoice, and that is what
      // picks the serialised shape.
      var f = Fld(id, "C", row, col, txt, on);
      f.N = words.Count; f.Drop = true;
      if (dim != null) f.Dim.AddRange(dim);
      f.Words.AddRange(words);
    }
    public void Act(string id, int row, int col, string txt, bool on = true) {
      // An enabled action paints as plain text (L), not as a value (V).
      Seg(row, col, txt, on ? "L" : "D");
      Fld(id, "A", row, col, txt, on);
    }
    // paint/read-only value
    public void Read(int row, int col, string txt, string cls = "V") { Seg(row, col, txt, cls); }
    /// <summary>
    /// Restyles whatever segment was added last, so if the preceding Seg call dropped empty text,
    /// the earlier segment gets the new class. Does nothing when no segments exist.
    /// </summary>
    public void SetLastCls(string cls) { if (Segs.Count > 0) Segs[Segs.Count - 1].Cls = cls; }

    // --- serialisation to a plain KOS Lexicon (no native struct across the boundary) ---
    static StringValue Sv(string s){ return new StringValue(s); }
    static ScalarValue Nv(double x){ return ScalarValue.Create(x); }
    public Lexicon ToKos() {
      var segs = new ListValue();
      foreach (var s in Segs) {
        var l = new ListValue(); l.Add(Nv(s.Row)); l.Add(Nv(s.Col)); l.Add(Sv(s.Txt)); l.Add(Sv(s.Cls));
        segs.Add(l);
      }
      var flds = new ListValue();
      foreach (var f in Flds) {
        var lx = new Lexicon();
        lx[Sv("id")] = Sv(f.Id); lx[Sv("kind")] = Sv(f.Kind);
        lx[Sv("row")] = Nv(f.Row); lx[Sv("col")] = Nv(f.Col);
        lx[Sv("txt")] = Sv(f.Txt); lx[Sv("on")] = f.On ? BooleanValue.True : BooleanValue.False;
        // Number and action fields carry only the six common keys. n, dim and the item lists exist
        // only for choices and dropdowns.
        if (f.IsChoice) {
          lx[Sv("n")] = Nv(f.N);
          var dm = new ListValue(); foreach (var d in f.Dim) dm.Add(Nv(d)); lx[Sv("dim")] = dm;
          var items = new ListValue();
          foreach (var kv in f.Items) { var t = new ListValue(); t.Add(Nv(kv.Key)); t.Add(Sv(kv.Value)); items.Add(t); }
          lx[Sv("items")] = items;
          var why = new ListValue(); foreach (var w in f.Why) why.Add(Sv(w)); lx[Sv("why")] = why;
        } else if (f.Drop) {
          lx[Sv("n")] = Nv(f.N);
          var dm = new ListValue(); foreach (var d in f.Dim) dm.Add(Nv(d)); lx[Sv("dim")] = dm;
          var words = new ListValue(); foreach (var w in f.Words) words.Add(Sv(w)); lx[Sv("words")] = words;
          lx[Sv("drop")] = BooleanValue.True;
        }
        flds.Add(lx);
      }
      var o = new Lexicon();
      o[Sv("seg")] = segs; o[Sv("fld")] = flds;
      return o;
    }

    // Deterministic dump for the CI goldens.
    public string Dump() {
      var b = new StringBuilder();
      // One line per segment in insertion order, so goldens depend on builder call order; e.g. row
      // 2, col 5, "12.3", class V gives "S 2 5 V |12.3|".
      foreach (var s in Segs) b.Append("S ").Append(s.Row).Append(' ').Append(s.Col).Append(' ').Append(s.Cls)
        .Append(" |").Append(s.Txt).Append("|\n");
      foreach (var f in Flds) {
        b.Append("F ").Append(f.Id).Append(' ').Append(f.Kind).Append(' ').Append(f.Row).Append(' ').Append(f.Col)
          .Append(' ').Append(f.On ? 1 : 0).Append(" |").Append(f.Txt).Append('|');
        if (f.IsChoice || f.Drop) {
          b.Append(" n=").Append(f.N).Append(" dim=").Append(string.Join(",", f.Dim.ConvertAll(i => i.ToString()).ToArray()));
          if (f.IsChoice) b.Append(" items=").Append(string.Join(";", f.Items.ConvertAll(kv => kv.Key + ":" + kv.Value).ToArray()))
            .Append(" why=").Append(string.Join(";", f.Why.ToArray()));
          else           b.Append(" words=").Append(string.Join(";", f.Words.ToArray()));
        }
        b.Append('\n');
      }
      return b.ToString();
    }
  }
}
