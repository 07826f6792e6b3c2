/*
 * Plain data types for reading a disk's MBR and FAT boot sectors and for recording byte-range
 * edits. FAT mirrors the boot sector byte for byte. PartitionTableEntry mirrors one MBR slot.
 * PartitionInfo gathers both for a single partition, together with the FAT32 fields pulled out of
 * FAT.FATSpecificBytes.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Zalvibex.DiskManager
{
    /// <summary>
    /// A pending write: Length bytes from NewBytes are meant to land at byte StartOffset of the
    /// disk.
    /// </summary>
    public struct DiskMod
    {
        public long StartOffset;
        public int Length;
        public byte[] NewBytes;
    }

    public struct DiskRegion
    {
        public long StartOffset;
        public long Length;
    }

    public struct PartitionInfo
    {
        public int PartitionIndex;

        public PartitionTableEntry pte;

        public FATType FATType;
        public FAT MainFAT;
        public FATSpecificFields ExtFAT;

        public BitArray ChunkMap;

        public long FATLength;

        public long MinSize;
    }

    internal struct DiskAnalysis
    {
        long Cylinders;
        int Heads;
        int SectorsPerTrack;
        int BytesPerSector;
        long DiskSize;
        PartitionInfo[] Partitions;
    }

    /// <summary>
    /// Pack=1 stops padding, so the marshalled layout matches the disk. The common fields sum to
    /// 3+8+2+1+2+1+2+2+1+2+2+2+4+4 = 36 bytes, and the 54-byte tail brings the struct to the first
    /// 90 bytes of the boot sector.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack=1)]
    public struct FAT
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] BS_jmpBoot;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] BS_OEMName; 
        public UInt16 BPB_BytsPerSec; 
        public byte BPB_SecPerClus;
        public UInt16 BPB_RsvdSecCnt;
        public byte BPB_NumOfFATs;
        public UInt16 BPB_RootEntCnt;
        public UInt16 BPB_TotSec16;
        public byte BPB_Media;
        public UInt16 BPB_FATSz16;
        public UInt16 BPB_SecPerTrk;
        public UInt16 BPB_NumHeads;
        public uint BPB_HiddSec; 
        public uint BPB_TotSec32;
    	/// <summary>
    	/// The FAT32 extended fields start at boot-sector offset 36; FATSpecificFields holds two
    	/// values taken from these bytes.
    	/// </summary>
    	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 54)]
        public byte[] FATSpecificBytes;
    };

    /// <summary>
    /// The FAT32 fields of the boot sector that follow the common BPB: the FAT size at byte 0 and
    /// the root directory's first cluster at byte 8 of FATSpecificBytes.
    /// </summary>
    public struct FATSpecificFields
    {
        public uint BPB_FATSz32;
        public uint BPB_RootClus;
    }

    public enum FATType { FAT16, FAT32, Unknown }

    /// <summary>
    /// 0x80 is the MBR boot-indicator value, and 0x00 marks a non-boot entry.
    /// </summary>
    public enum PartitionStatus : byte { Inactive = 0x00, Active = 0x80 }

    /// <summary>
    /// The fields total 1+3+1+3+4+4 = 16 bytes, the size of one MBR partition-table entry. StartLBA
    /// and BlockCount are counted in sectors.
    /// </summary>
    public struct PartitionTableEntry
    {
        public PartitionStatus Status;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] StartCHS;

        public PartitionType PartitionType;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] EndCHS;

        public uint StartLBA;

        public uint BlockCount;
    }

    /// <summary>
    /// The values are the MBR partition type codes. The byte base lets an entry's type byte convert
    /// directly.
    /// </summary>
    public enum PartitionType : byte
    {
        FAT12 = 0x01,

        FAT16Small = 0x04,

        ExtendedPartition = 0x05,

        FAT16Large = 0x06,

        FAT32 = 0x0B,

        FAT32LBA = 0x0C,

        FAT16LBA = 0x0E,

        ExtendedPartitionLBA = 0x0F,

        ExtendedPartitionLinux = 0x85,
    }
}
