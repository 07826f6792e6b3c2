/*
 * Declares the format choices and the records naming a target drive by port, volume GUID, letter
 * or instance ID.
 */
using Zalvibex.API;
using Zalvibex.DiskManager;

namespace Zalvibex
{
    public enum FormatType { FAT, FATFull, FAT32, NTFS }
    
    public struct Target
    {
        public int PortIndex;
        public string VolumeGUID;
        public string DriveLetter;
    }

    public struct DriveTarget
    {
        public string DriveInstanceID;
    }
}
