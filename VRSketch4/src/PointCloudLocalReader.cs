/*
 * Point cloud reader that serves files from a local directory. Each requested path is joined under
 * the base pathname, ping-only requests return null without reading anything, and pushed data is
 * ignored.
 */
using System.IO;

using BAPointCloudRenderer.CloudController;


namespace VRSketch4
{
    public class PointCloudLocalReader : IPointCloudReader
    {
        string pathname;

        public PointCloudLocalReader(string pathname)
        {
            this.pathname = pathname;
        }

        public byte[] ReadAllBytes(string path, bool ping_only = false)
        {
            if (ping_only)
                return null;
            return File.ReadAllBytes(Path.Combine(pathname, path));
        }

        public void GotData(string basepath, string path, byte[] rawdata)
        {
            return;
        }
    }
}
