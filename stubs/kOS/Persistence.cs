// Stand-in for kOS's files (kOS.Safe.Persistence): a file on a volume, opened by a script's
// OPEN, and its content. READALL reads the file on disk; STRING is the content as text.
using System.IO;
using kOS.Safe.Encapsulation;
using kOS.Safe.Encapsulation.Suffixes;

namespace kOS.Safe.Persistence
{
    [kOS.Safe.Utilities.KOSNomenclature("VolumeFile")]
    public class VolumeFile : Structure
    {
        readonly string diskPath;
        public VolumeFile(string path)
        {
            diskPath = path;
            AddSuffix("READALL", new Suffix<FileContent>(() => new FileContent(File.ReadAllText(diskPath))));
        }
    }

    [kOS.Safe.Utilities.KOSNomenclature("FileContent")]
    public class FileContent : Structure
    {
        readonly string text;
        public FileContent(string s)
        {
            text = s;
            AddSuffix("STRING", new Suffix<StringValue>(() => new StringValue(text)));
        }
    }
}
