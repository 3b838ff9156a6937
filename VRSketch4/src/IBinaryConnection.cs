namespace VRSketch4
{
    /// <summary>
    /// A byte stream to the Plug (SocketBinaryConnection) or through the cloud, carrying the
    /// JSON commands (each ended by a NUL byte and followed by its 'rawlength' raw bytes).
    /// </summary>
    public interface IBinaryConnection
    {
        /// <summary>Receives into buffer[start..stop); returns the count, or 0 or less once the
        /// connection is closed.</summary>
        int Receive(byte[] buffer, int start, int stop);

        void SendAll(byte[] data);

        void Shutdown();
    }
}
