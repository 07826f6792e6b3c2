using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalvibex.DiskManager
{
    /// <summary>
    /// Maps the regions of a drive that a smart copy carries: everything before the first
    /// partition; for each FAT16/FAT32 partition its reserved sectors, FATs, root directory and
    /// the clusters its first FAT marks in use; any other partition whole. ReadNext then reads
    /// the mapped regions in order, each piece with its offset on the disk.
    /// </summary>
    class DiskTranslator
    {
        private const int SECTOR_SIZE = 512;
        private const int MAX_READ = 1048576;

        public string PathToDisk;
        public long TotalBytesMapped;
        public string ErrorMessage = "";

        private List<DiskRegion> Regions = new List<DiskRegion>();
        private int RegionIndex;
        private long RegionOffset;
        private IntPtr hDisk = IntPtr.Zero;
        private long FilePosition;

        public DiskTranslator(string PathToDisk)
        {
            this.PathToDisk = PathToDisk;
            if (!Open())
            {
                throw new IOException(ErrorMessage);
            }
            try
            {
                byte[] mbr = ReadBytes(0, SECTOR_SIZE);
                List<PartitionTableEntry> entries = new List<PartitionTableEntry>();
                for (int i = 0; i < 4; i++)
                {
                    PartitionTableEntry pte = ToStruct<PartitionTableEntry>(mbr, 446 + i * 16);
                    if (pte.PartitionType != 0 && pte.BlockCount > 0)
                    {
                        entries.Add(pte);
                    }
                }
                entries.Sort((a, b) => a.StartLBA.CompareTo(b.StartLBA));

                AddRegion(0, entries.Count > 0 ? (long)entries[0].StartLBA * SECTOR_SIZE : SECTOR_SIZE);
                for (int i = 0; i < entries.Count; i++)
                {
                    PartitionType type = entries[i].PartitionType;
                    if (type == PartitionType.FAT16Small || type == PartitionType.FAT16Large || type == PartitionType.FAT16LBA ||
                        type == PartitionType.FAT32 || type == PartitionType.FAT32LBA)
                    {
                        MapFAT(i, entries[i]);
                    }
                    else
                    {
                        AddRegion((long)entries[i].StartLBA * SECTOR_SIZE, (long)entries[i].BlockCount * SECTOR_SIZE);
                    }
                }
            }
            finally
            {
                Close();
            }
        }

        public void ResetPointer()
        {
            Close();
            RegionIndex = 0;
            RegionOffset = 0;
            ErrorMessage = "";
        }

        /// <summary>
        /// Reads the next piece of the mapped regions, at most 1 MiB and never across a region's
        /// end. At the end it answers true with BytesRead 0; on an error, false with ErrorMessage
        /// set.
        /// </summary>
        public bool ReadNext(IntPtr buffer, out int BytesRead, out long Position)
        {
            BytesRead = 0;
            Position = 0;
            if (RegionIndex >= Regions.Count)
            {
                Close();
                return true;
            }
            DiskRegion region = Regions[RegionIndex];
            Position = region.StartOffset + RegionOffset;
            int count = (int)Math.Min(MAX_READ, region.Length - RegionOffset);
            if (hDisk == IntPtr.Zero && !Open())
            {
                return false;
            }
            if (!Read(buffer, Position, count, out BytesRead))
            {
                return false;
            }
            RegionOffset += BytesRead;
            if (RegionOffset == region.Length)
            {
                RegionIndex++;
                RegionOffset = 0;
            }
            return true;
        }

        private void MapFAT(int index, PartitionTableEntry pte)
        {
            long start = (long)pte.StartLBA * SECTOR_SIZE;
            PartitionInfo info = new PartitionInfo();
            info.PartitionIndex = index;
            info.pte = pte;
            info.MainFAT = ToStruct<FAT>(ReadBytes(start, SECTOR_SIZE), 0);
            info.FATType = FATType.FAT16;
            long FATSectors = info.MainFAT.BPB_FATSz16;
            if (pte.PartitionType == PartitionType.FAT32 || pte.PartitionType == PartitionType.FAT32LBA)
            {
                info.FATType = FATType.FAT32;
                info.ExtFAT.BPB_FATSz32 = BitConverter.ToUInt32(info.MainFAT.FATSpecificBytes, 0);
                info.ExtFAT.BPB_RootClus = BitConverter.ToUInt32(info.MainFAT.FATSpecificBytes, 8);
                FATSectors = info.ExtFAT.BPB_FATSz32;
            }

            int BytesPerSector = info.MainFAT.BPB_BytsPerSec;
            info.FATLength = FATSectors * BytesPerSector;
            long RootDirBytes = (info.MainFAT.BPB_RootEntCnt * 32 + BytesPerSector - 1) / BytesPerSector * BytesPerSector;
            long SystemBytes = (long)info.MainFAT.BPB_RsvdSecCnt * BytesPerSector + info.MainFAT.BPB_NumOfFATs * info.FATLength + RootDirBytes;
            AddRegion(start, SystemBytes);

            // The first FAT's entries 0 and 1 are reserved; entry c + 2 belongs to cluster c of the
            // data area, and any value but zero marks it in use.
            long TotalSectors = info.MainFAT.BPB_TotSec16 != 0 ? info.MainFAT.BPB_TotSec16 : info.MainFAT.BPB_TotSec32;
            long ClusterBytes = (long)info.MainFAT.BPB_SecPerClus * BytesPerSector;
            int EntrySize = info.FATType == FATType.FAT32 ? 4 : 2;
            byte[] table = ReadBytes(start + (long)info.MainFAT.BPB_RsvdSecCnt * BytesPerSector, (int)info.FATLength);
            int clusters = (int)Math.Min((TotalSectors * BytesPerSector - SystemBytes) / ClusterBytes, table.Length / EntrySize - 2);
            info.ChunkMap = new BitArray(clusters);
            for (int c = 0; c < clusters; c++)
            {
                uint entry = EntrySize == 4 ? BitConverter.ToUInt32(table, (c + 2) * 4) & 0x0FFFFFFF : BitConverter.ToUInt16(table, (c + 2) * 2);
                info.ChunkMap[c] = entry != 0;
            }
            if (info.FATType == FATType.FAT32 && info.ExtFAT.BPB_RootClus >= 2 && info.ExtFAT.BPB_RootClus - 2 < clusters)
            {
                info.ChunkMap[(int)info.ExtFAT.BPB_RootClus - 2] = true;
            }
            for (int c = 0; c < clusters; c++)
            {
                if (info.ChunkMap[c])
                {
                    AddRegion(start + SystemBytes + c * ClusterBytes, ClusterBytes);
                }
            }
        }

        /// <summary>
        /// Adds a region, joined to the last one where the two meet.
        /// </summary>
        private void AddRegion(long StartOffset, long Length)
        {
            TotalBytesMapped += Length;
            int last = Regions.Count - 1;
            if (last >= 0 && Regions[last].StartOffset + Regions[last].Length == StartOffset)
            {
                DiskRegion joined = Regions[last];
                joined.Length += Length;
                Regions[last] = joined;
                return;
            }
            DiskRegion region = new DiskRegion();
            region.StartOffset = StartOffset;
            region.Length = Length;
            Regions.Add(region);
        }

        private bool Open()
        {
            hDisk = Native.CreateFile(PathToDisk, 0x80000000, /* READ ACCESS */ 1 | 2, IntPtr.Zero, /* OPEN_EXISTING */ 3, 0, IntPtr.Zero);
            if (hDisk.ToInt64() == -1)
            {
                hDisk = IntPtr.Zero;
                int err = Native.GetLastError();
                ErrorMessage = "Unable to open the source drive " + PathToDisk + " - " + Native.GetErrorMessage(err) + " (" + err.ToString() + ")";
                return false;
            }
            FilePosition = 0;
            return true;
        }

        private void Close()
        {
            if (hDisk != IntPtr.Zero)
            {
                Native.CloseHandle(hDisk);
                hDisk = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Reads Count bytes at Offset; a short read is an error too.
        /// </summary>
        private bool Read(IntPtr buffer, long Offset, int Count, out int BytesRead)
        {
            BytesRead = 0;
            if (Native.MoveFilePointer(hDisk, Offset - FilePosition))
            {
                FilePosition = Offset;
                bool result = Native.ReadFile(hDisk, buffer, Count, out BytesRead, 0);
                FilePosition += BytesRead;
                if (result && BytesRead == Count)
                {
                    return true;
                }
            }
            int err = Native.GetLastError();
            ErrorMessage = "Unable to read " + Count.ToString() + " bytes of the source drive at offset " + Offset.ToString() + " - " + Native.GetErrorMessage(err) + " (" + err.ToString() + ")";
            return false;
        }

        private byte[] ReadBytes(long Offset, int Count)
        {
            IntPtr buffer = Marshal.AllocHGlobal(Count);
            try
            {
                int BytesRead;
                if (!Read(buffer, Offset, Count, out BytesRead))
                {
                    throw new IOException(ErrorMessage);
                }
                byte[] data = new byte[Count];
                Marshal.Copy(buffer, data, 0, Count);
                return data;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        private static T ToStruct<T>(byte[] data, int Offset)
        {
            GCHandle pin = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(Marshal.UnsafeAddrOfPinnedArrayElement(data, Offset), typeof(T));
            }
            finally
            {
                pin.Free();
            }
        }
    }
}
