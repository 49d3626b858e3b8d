using System.IO;

namespace CaldaVel.EFTAdhoc.Services
{
    /// <summary>
    /// One file of a transfer: an entry of the client's |-separated list, which is the file's path.
    /// </summary>
    public class EFTFileInfo
    {
        public EFTFileInfo(string path)
        {
            // Backslashes become slashes so Windows paths yield just the name on every platform.
            Filename = Path.GetFileName(path.Replace('\\', '/'));
            // A missing file reports size 0.
            Size = File.Exists(path) ? new FileInfo(path).Length : 0;
        }

        public string Filename { get; private set; }

        public long Size { get; private set; }
    }
}
