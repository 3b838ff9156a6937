namespace VRSketch4
{
    /// <summary>
    /// Which connection the download statistics are about: show_main is set while the model comes
    /// from the cloud through the main connection (AcceptedCloudConnection) and cleared when a
    /// local Plug connection replaces it or the connection ends.
    /// </summary>
    public static class DownloadStats
    {
        public static volatile bool show_main;
    }
}
