// BRATENO's display coprocessors through the booted host: the trajectory backgrounds drawn over the shipped template.
using System.IO;
using System.Linq;
using Xunit;

namespace Program.Tests
{
    public class DisplayTests
    {
        // a family of three bank members, each a straight line from 7000 m/s down to 700 m/s: speed, drag, -, range, bank
        const string Fam = "version 1\nvessel Test\nwritten 1000.5\naero_ver 3\ntcoast 0\ngeo_t0 0\ntbuild 0\nr0 0\nv0 0\n"
            + "plan_burn_ut 0\nplan_aim 0\nmembers 3\nM 0 20\n7000 10 0 2000000 20\n700 10 0 100000 20\n"
            + "M 1 40\n7000 20 0 1500000 40\n700 20 0 80000 40\nM 2 60\n7000 30 0 1000000 60\n700 30 0 60000 60\n";

        static string Done(Booted b, string h)
        {
            for (int i = 0; i < 600 && b.Run("PRINT " + h + ":DONE.") != "True\n"; i++) System.Threading.Thread.Sleep(20);
            return b.Run("PRINT " + h + ":OK + \" \" + " + h + ":WHY.");
        }

        [Fact]
        public void TrajBgDrawsTheFamilyOverTheShippedTemplate()
        {
            using (var b = new Booted())
            {
                File.WriteAllText(Path.Combine(b.Host.Archive, "fam.txt"), Fam);
                b.Run("SET h TO ADDONS:BRATENO:TJBG(\"fam.txt\", \"traj/side.txt\", \"traj_tpl.bin\").");
                Assert.Equal("True \n", Done(b, "h"));
                // five panels of 7000..762 m/s, their PNGs named in the sidecar, drawn at the template's size
                string side = File.ReadAllText(Path.Combine(b.Host.Archive, "traj", "side.txt"));
                Assert.Contains("png_w 360\npng_h 288\n", side);
                Assert.Contains("P 1 7000.00 5752.40 786.055 2090.255 -1.00 traj_cs/traj1_w1000500_r14.png 20 60 0 50\n", side);
                var pngs = side.Split('\n').Where(l => l.StartsWith("P ")).Select(l => l.Split(' ')[7]).ToList();
                Assert.Equal(5, pngs.Count);
                foreach (var p in pngs)
                    Assert.Equal(0x89, File.ReadAllBytes(Path.Combine(b.Host.Archive, p))[0]);
                // a template outside the archive is refused
                b.Run("SET g TO ADDONS:BRATENO:TJBG(\"fam.txt\", \"traj/side.txt\", \"../traj_tpl.bin\").");
                Assert.Equal("False a path is not under the archive\n", Done(b, "g"));
            }
        }
    }
}
