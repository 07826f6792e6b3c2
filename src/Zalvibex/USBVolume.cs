namespace Zalvibex
{
    /// <summary>
    /// A target USB drive: its physical disk number, the path of its volume, and the status text
    /// the copy engine shows for it.
    /// </summary>
    class USBVolume
    {
        public int DiskNumber;
        public string DrivePath;
        public string Status;
    }

    class DriveManager
    {
        /// <summary>
        /// When true, the engine does not ask Windows to re-read a drive's partitions after a raw
        /// write.
        /// </summary>
        public static bool DisablePartitionUpdate = false;
    }
}
