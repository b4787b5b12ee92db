// Stand-in for the game's config tree (ConfigNode) and its database of loaded .cfg files
// (GameDatabase): real parsing of the game's text format, since the parts ship .cfg data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public class ConfigNode
{
    public class Value
    {
        public string name, value;
        public Value(string n, string v) { name = n; value = v; }
    }

    public string name = "";
    public readonly List<Value> values = new List<Value>();
    public readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode() { }
    public ConfigNode(string name) { this.name = name; }

    public int CountValues { get { return values.Count; } }
    public int CountNodes { get { return nodes.Count; } }
    public bool HasValue(string n) { return GetValue(n) != null; }
    public bool HasNode(string n) { return GetNode(n) != null; }
    public string GetValue(string n)
    {
        foreach (var v in values) if (v.name == n) return v.value;
        return null;
    }
    public string[] GetValues(string n)
    {
        var l = new List<string>();
        foreach (var v in values) if (v.name == n) l.Add(v.value);
        return l.ToArray();
    }
    public bool TryGetValue(string n, ref string v) { var s = GetValue(n); if (s == null) return false; v = s; return true; }
    public ConfigNode GetNode(string n)
    {
        foreach (var c in nodes) if (c.name == n) return c;
        return null;
    }
    public ConfigNode[] GetNodes(string n)
    {
        var l = new List<ConfigNode>();
        foreach (var c in nodes) if (c.name == n) l.Add(c);
        return l.ToArray();
    }
    public ConfigNode[] GetNodes() { return nodes.ToArray(); }
    public void AddValue(string n, object v) { values.Add(new Value(n, v == null ? "" : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))); }
    public bool SetValue(string n, string v, bool createIfNotFound = false)
    {
        foreach (var x in values) if (x.name == n) { x.value = v; return true; }
        if (createIfNotFound) { AddValue(n, v); return true; }
        return false;
    }
    public ConfigNode AddNode(string n) { var c = new ConfigNode(n); nodes.Add(c); return c; }
    public ConfigNode AddNode(ConfigNode c) { nodes.Add(c); return c; }
    public void RemoveValues(string n) { values.RemoveAll(v => v.name == n); }
    public void RemoveNodes(string n) { nodes.RemoveAll(c => c.name == n); }

    /// <summary>Reads a .cfg or .craft file into a root node whose children are its top-level nodes.</summary>
    public static ConfigNode Load(string path) { return Parse(File.ReadAllText(path)); }

    public static ConfigNode Parse(string text)
    {
        var root = new ConfigNode("root");
        var stack = new Stack<ConfigNode>();
        stack.Push(root);
        string pending = null;
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw;
            int c = line.IndexOf("//", StringComparison.Ordinal);
            if (c >= 0) line = line.Substring(0, c);
            line = line.Trim();
            // a line may hold "NAME {", "{", "}", "key = value", or "NAME { key = value }"
            while (line.Length > 0)
            {
                if (line[0] == '{')
                {
                    var n = new ConfigNode(pending ?? "");
                    stack.Peek().nodes.Add(n);
                    stack.Push(n);
                    pending = null;
                    line = line.Substring(1).Trim();
                    continue;
                }
                if (line[0] == '}')
                {
                    if (stack.Count > 1) stack.Pop();
                    line = line.Substring(1).Trim();
                    continue;
                }
                int b = line.IndexOfAny(new[] { '{', '}' });
                string head = b < 0 ? line : line.Substring(0, b);
                int eq = head.IndexOf('=');
                if (eq >= 0)
                {
                    stack.Peek().values.Add(new Value(head.Substring(0, eq).Trim(), head.Substring(eq + 1).Trim()));
                    pending = null;
                }
                else if (head.Trim().Length > 0) pending = head.Trim();
                line = b < 0 ? "" : line.Substring(b).Trim();
            }
        }
        return root;
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        Write(sb, 0);
        return sb.ToString();
    }
    void Write(StringBuilder sb, int d)
    {
        string ind = new string('\t', d);
        sb.Append(ind).Append(name).Append("\n").Append(ind).Append("{\n");
        foreach (var v in values) sb.Append(ind).Append('\t').Append(v.name).Append(" = ").Append(v.value).Append('\n');
        foreach (var n in nodes) n.Write(sb, d + 1);
        sb.Append(ind).Append("}\n");
    }
}

public class UrlDir
{
    public class UrlConfig
    {
        public string name, url, type;
        public ConfigNode config;
    }
}

public class GameDatabase
{
    public static GameDatabase Instance = new GameDatabase();
    public readonly List<UrlDir.UrlConfig> root = new List<UrlDir.UrlConfig>();
    bool ready;

    /// <summary>Host side: adds every top-level node of a .cfg file.</summary>
    public void AddFile(string path)
    {
        foreach (var n in ConfigNode.Load(path).nodes)
            root.Add(new UrlDir.UrlConfig { name = n.GetValue("name") ?? n.name, type = n.name, url = path, config = n });
        // IsReady turns true after the first file is added, even if more files are still to come.
        // In the game, it answers whether the database has finished loading.
        ready = true;
    }
    public bool IsReady() { return ready; }
    /// <summary>No sound files are loaded by the stand-in: every clip is missing.</summary>
    public UnityEngine.AudioClip GetAudioClip(string url) { return null; }
    public ConfigNode[] GetConfigNodes(string type)
    {
        var l = new List<ConfigNode>();
        foreach (var u in root) if (u.type == type) l.Add(u.config);
        return l.ToArray();
    }
    public UrlDir.UrlConfig[] GetConfigs(string type)
    {
        return root.FindAll(u => u.type == type).ToArray();
    }
}
