/*
 * Checks that the disk translator maps only the clusters in use on a FAT partition but the whole
 * of any other partition, and that the async manager copies those regions to two target drives and
 * verifies them. Partition writes an MBR entry into a drive image and can format it with mkfs.fat.
 * AddFile then places files through mtools at the 1 MiB partition offset. Pieces resets the
 * translator and gathers what ReadNext returns, so each test can compare mapped bytes with the
 * image behind Helpers.Drive(0), which the tests pair with \\.\PhysicalDrive0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
using Zalvibex;
using Zalvibex.DiskManager;

namespace USBScrub.Tests
{
    public class SmartCopyTests
    {
        /// <summary>
        /// 1,048,576 bytes is 2048 sectors of 512, so it is both the partition's byte offset and
        /// the ReadNext buffer size.
        /// </summary>
        const int MiB = 1048576;

        /// <summary>
        /// Gives drive file n an MBR with one partition of the given type from sector 2048 to its
        /// end, formatted FAT16 or FAT32 (one sector a cluster) by mkfs.fat when fat is not 0.
        /// </summary>
        static string Partition(int n, byte type, int fat)
        {
            string path = Helpers.Drive(n);
            // Integer division drops a partial last sector: 6 MiB + 12345 bytes gives 12312 whole
            // sectors, minus 2048 leaves 10264.
            long sectors = new FileInfo(path).Length / 512 - 2048;
            // 64 bytes cover the four 16-byte partition entries, then the two signature bytes;
            // written at 446, entries two to four are zeroed.
            byte[] mbr = new byte[66];
            mbr[4] = type;
            // Entry offset 8 holds the starting sector and offset 12 the sector count, each as
            // four bytes in machine order.
            BitConverter.GetBytes(2048).CopyTo(mbr, 8);
            BitConverter.GetBytes((uint)sectors).CopyTo(mbr, 12);
            mbr[64] = 0x55;
            mbr[65] = 0xAA;
            using (FileStream fs = new FileStream(path, FileMode.Open))
            {
                fs.Seek(446, SeekOrigin.Begin);
                fs.Write(mbr, 0, mbr.Length);
            }
            if (fat != 0)
            {
                // mkfs.fat takes its size in 1 KiB blocks, hence sectors / 2.
                Helpers.Run("mkfs.fat", "-F " + fat + " -s 1 --offset 2048 " + path + " " + sectors / 2);
            }
            // The "@@" suffix tells mtools to treat the image as starting 1 MiB in, where the
            // partition begins.
            return path + "@@" + MiB;
        }

        static byte[] AddFile(string fs, string name, int size)
        {
            byte[] data = new byte[size];
            // Seeding by size makes the content repeatable for a given size.
            new Random(size).NextBytes(data);
            string file = Path.Combine(Helpers.NewFolder(), name);
            File.WriteAllBytes(file, data);
            Helpers.Run("mcopy", "-i " + fs + " " + file + " ::" + name);
            return data;
        }

        /// <summary>
        /// Every piece ReadNext gives, with its offset on the disk.
        /// </summary>
        static List<KeyValuePair<long, byte[]>> Pieces(DiskTranslator dt)
        {
            var pieces = new List<KeyValuePair<long, byte[]>>();
            // A one-MiB buffer matches the largest piece the third test allows.
            IntPtr buffer = Marshal.AllocHGlobal(MiB);
            dt.ResetPointer();
            while (true)
            {
                // A false return fails the test with the translator's message; a read of 0 marks
                // the end.
                Assert.True(dt.ReadNext(buffer, out int read, out long position), dt.ErrorMessage);
                if (read == 0)
                {
                    break;
                }
                byte[] data = new byte[read];
                Marshal.Copy(buffer, data, 0, read);
                pieces.Add(new KeyValuePair<long, byte[]>(position, data));
            }
            Marshal.FreeHGlobal(buffer);
            return pieces;
        }

        [Theory]
        [InlineData(16, 0x06, 6)]
        [InlineData(32, 0x0C, 36)]
        public void SmartCopy_CopiesTheMappedRegionsToTwoDrives_AndVerifies(int fat, byte type, int mib)
        {
            // The extra 12345 bytes leave the image ending on a partial sector.
            int size = mib * MiB + 12345;
            // Drive 0 is the source; drives 1 and 2 are the targets.
            Helpers.NewDrives(size, size, size);
            string fs = Partition(0, type, fat);
            var files = new Dictionary<string, byte[]>();
            files["SMALL.BIN"] = AddFile(fs, "SMALL.BIN", 10000);
            files["LARGE.BIN"] = AddFile(fs, "LARGE.BIN", 1500000);
            // Drive 1's bytes before the copy are kept to check that the unmapped tail stays
            // unchanged.
            byte[] target = File.ReadAllBytes(Helpers.Drive(1));

            DiskTranslator dt = new DiskTranslator(@"\\.\PhysicalDrive0");
            var vols = new Dictionary<string, USBVolume>();
            Job job = new Job();
            job.AddTask(new Task { TaskType = Job.TaskType.BitLevelCopy, Source = dt.PathToDisk });
            for (int i = 0; i < 2; i++)
            {
                job.AddTarget(new Target { VolumeGUID = "T" + i });
                // Target "T0" is disk 1 and "T1" is disk 2.
                vols["T" + i] = new USBVolume { DiskNumber = i + 1 };
            }
            var manager = new AsyncReadWriteManager(job, 0, vols, dt);
            manager.StartOperation(AsyncReadWriteManager.OperationType.SmartCopyWrite);
            // Verify runs after the write has filled both targets.
            manager.StartOperation(AsyncReadWriteManager.OperationType.SmartCopyVerify);

            Assert.Null(manager.GetError());
            Assert.DoesNotContain(-1L, manager.TotalBytesCompleted);
            Assert.All(vols.Values, v => Assert.Equal("Copy and Verify finalizing", v.Status));
            // A mapped total below the image size shows that free space was skipped.
            Assert.True(dt.TotalBytesMapped < size);
            for (int i = 1; i <= 2; i++)
            {
                foreach (var file in files)
                {
                    string back = Path.Combine(Helpers.NewFolder(), file.Key);
                    // Files are read back through the target's FAT to prove both targets hold a
                    // usable filesystem.
                    Helpers.Run("mcopy", "-i " + Helpers.Drive(i) + "@@" + MiB + " ::" + file.Key + " " + back);
                    Assert.Equal(file.Value, File.ReadAllBytes(back));
                }
            }
            byte[] copied = File.ReadAllBytes(Helpers.Drive(1));
            foreach (var piece in Pieces(dt))
            {
                // Each mapped piece must land on drive 1 at the same offset it was read from.
                Assert.Equal(piece.Value, copied.Skip((int)piece.Key).Take(piece.Value.Length));
            }
            // the last clusters are free, so the translator skips them
            Assert.Equal(target.Skip(size - 4096), copied.Skip(size - 4096));
        }

        [Fact]
        public void Translator_MapsOnlyTheClustersInUse()
        {
            Helpers.NewDrives(6 * MiB + 12345);
            string fs = Partition(0, 0x0E, 16);
            // Mapped bytes are measured on the empty filesystem first, so the difference counts
            // only the new file.
            long empty = new DiskTranslator(@"\\.\PhysicalDrive0").TotalBytesMapped;
            AddFile(fs, "FILE.BIN", 10000);
            long used = new DiskTranslator(@"\\.\PhysicalDrive0").TotalBytesMapped;
            // With one 512-byte sector per cluster, 10000 bytes need 20 clusters, which is 10240
            // bytes.
            Assert.Equal(20 * 512, used - empty);
        }

        [Fact]
        public void Translator_MapsAnotherPartitionWhole_InPiecesOfAtMostOneMiB()
        {
            Helpers.NewDrives(3 * MiB + 12345);
            // Type 0x83 is left unformatted, so the translator has no FAT to consult and maps it
            // whole.
            Partition(0, 0x83, 0);
            DiskTranslator dt = new DiskTranslator(@"\\.\PhysicalDrive0");
            byte[] disk = File.ReadAllBytes(Helpers.Drive(0));
            // Rounds down to whole sectors: 3 MiB + 12345 gives 3158016 bytes.
            long end = disk.Length / 512 * 512;
            Assert.Equal(end, dt.TotalBytesMapped);

            var pieces = Pieces(dt);
            Assert.All(pieces, p => Assert.True(p.Value.Length <= MiB));
            // The joined pieces reproduce the disk from byte 0, including the MBR area before the
            // partition.
            Assert.Equal(disk.Take((int)end), pieces.SelectMany(p => p.Value));
            // The second piece starts at 1 MiB, so the first covers exactly the area before the
            // partition.
            Assert.Equal(MiB, pieces[1].Key);
        }
    }
}
