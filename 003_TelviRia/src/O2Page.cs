using System.Collections.Generic;
using kOS.Safe.Encapsulation;

namespace TelviRia
{
    /// <summary>A text segment of a page row.</summary>
    public class O2Seg
    {
        public int Row, Col;
        public string Txt, Cls;
    }

    /// <summary>A keyable field: a numeric slot, a choice group, or a drop-down.</summary>
    public class O2Fld
    {
        public string Id, Kind, Txt;
        public int Row, Col;
        public bool On, IsChoice, Drop;
        public int N;
        public List<int> Dim = new List<int>();
        public List<KeyValuePair<int, string>> Items = new List<KeyValuePair<int, string>>();
        public List<string> Why = new List<string>();
        public List<string> Words = new List<string>();
    }
}
