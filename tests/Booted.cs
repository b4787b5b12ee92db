// Boots the example's host in a temporary game folder and runs script lines on its processor.
using System;
using System.IO;
using System.Linq;
using Example;
using kOS.Safe.Encapsulation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    public class Booted : IDisposable
    {
        public readonly Host Host;
        public readonly string Root;
        readonly StringWriter output = new StringWriter();
        readonly Script script;

        public Booted(string craft = "ship.craft")
        {
            Root = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
            Host = new Host(Root).Boot(Path.Combine(AppContext.BaseDirectory, craft));
            script = new Script(Host, output);
        }

        /// <summary>Runs the script text and returns what it printed.</summary>
        public string Run(string text)
        {
            output.GetStringBuilder().Clear();
            script.Run(text);
            return output.ToString().Replace("\r", "");
        }

        public string RunFile(string name) { return Run(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, name))); }

        /// <summary>A CPU global as the script left it.</summary>
        public Structure G(string name) { return Structure.FromPrimitiveWithAssert(Host.Cpu.GetValue("$" + name)); }
        public double D(string name) { return ((ScalarValue)G(name)).GetDoubleValue(); }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
