using System.Text;

namespace VRSketch4
{
    /// <summary>
    /// A recorded session of the program (a "video" of the head, the hands and the tools, with the
    /// model's moves): a file starting with HEADER, then records of [int tag][int length][data].
    /// NetworkConn drives the one in use from FixedUpdate and from each position update.
    /// </summary>
    public abstract class VideoReaderWriter
    {
        protected static readonly byte[] HEADER = Encoding.ASCII.GetBytes("Session recording\n\x1a");

        public abstract void Open(string filename);
        public abstract void Close();
        public abstract void DoFixedUpdate();

        /// <summary>Called after each position update; a recording writes the positions there,
        /// a playback has nothing to do.</summary>
        public virtual void DoPositionUpdate()
        {
        }
    }
}
