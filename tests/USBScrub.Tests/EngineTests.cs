/*
 * Runs the copy engine end to end on drive files that Helpers.NewDrives writes into the folder
 * named by USBSCRUB_DRIVES, so that a source or disk number N is checked against Helpers.Drive(N).
 * Each test builds a Job with NewJob, makes an AsyncReadWriteManager and calls StartOperation,
 * then asserts right away, so each call has finished by the time it returns. TotalBytesCompleted
 * holds one entry per target, and -1 marks a target that failed while the others carry on.
 * Per-volume Status text and GetError give the messages the tests match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Zalvibex;

namespace USBScrub.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// Drive sizes are built from this with odd remainders, so the last read of a drive is
        /// shorter than a full MiB.
        /// </summary>
        const int MiB = 1048576;

        /// <summary>
        /// A job with one task and a target for each disk number, keyed "T0", "T1" ... in vols.
        /// </summary>
        static Job NewJob(Task task, Dictionary<string, USBVolume> vols, params int[] disks)
        {
            // The job's only task is at index 0, and the target order follows the disks array.
            Job job = new Job();
            job.AddTask(task);
            for (int i = 0; i < disks.Length; i++)
            {
                Target t = new Target();
                // This VolumeGUID doubles as the key into vols, which is how the tests find each
                // target's Status afterwards.
                t.VolumeGUID = "T" + i;
                job.AddTarget(t);
                // DrivePath stays empty for bit-level work, and only the file-copy test sets it.
                // Disk numbers may repeat or name a drive file that does not exist, and some tests
                // rely on that.
                vols["T" + i] = new USBVolume { DiskNumber = disks[i], DrivePath = "" };
            }
            return job;
        }

        /// <summary>
        /// Any data source other than File makes a SecureWipe task, and File makes a BitLevelCopy.
        /// </summary>
        static Task BitLevel(string source, BitLevelCopyProperties.DataSourceType type = BitLevelCopyProperties.DataSourceType.File)
        {
            return new Task
            {
                TaskType = type == BitLevelCopyProperties.DataSourceType.File ? Job.TaskType.BitLevelCopy : Job.TaskType.SecureWipe,
                Source = source,
                Properties = new BitLevelCopyProperties { DataSource = type },
            };
        }

        [Fact]
        public void BitLevelCopy_DriveToTwoDrivesAndImage_IsIdenticalAndVerified()
        {
            // Drive 0 is the source. Drive 1 is larger, so only its first 3 MiB + 4096 bytes are
            // compared. Drive 2 has the same size and is compared whole.
            Helpers.NewDrives(3 * MiB + 4096, 4 * MiB, 3 * MiB + 4096);
            string image = Path.Combine(Helpers.NewFolder(), "drive.img");
            Task task = BitLevel(@"\\.\PhysicalDrive0");
            task.MakeImageFile = true;
            task.ImageFilePath = image;
            var vols = new Dictionary<string, USBVolume>();
            Job job = NewJob(task, vols, 1, 2);
            job.CopyVerify = true;

            // For bit-level work the fourth argument lists the source paths and the last is 0; the
            // file-copy test passes the file list and their summed length instead.
            var manager = new AsyncReadWriteManager(job, 0, vols, new[] { task.Source }, 0);
            manager.StartOperation(AsyncReadWriteManager.OperationType.BitLevelWrite);

            Assert.Null(manager.GetError());
            Assert.DoesNotContain(-1L, manager.TotalBytesCompleted);
            byte[] source = File.ReadAllBytes(Helpers.Drive(0));
            Assert.Equal(source, File.ReadAllBytes(image));
            // Bytes past the source length on the larger drive keep their old random content, so
            // only the prefix is checked.
            Assert.Equal(source, File.ReadAllBytes(Helpers.Drive(1)).Take(source.Length));
            Assert.Equal(source, File.ReadAllBytes(Helpers.Drive(2)));
            // With CopyVerify set, every target ends with the combined copy-and-verify status.
            Assert.All(vols.Values, v => Assert.Equal("Copy and Verify complete!", v.Status));
        }

        [Fact]
        public void BitLevelCopy_StopsTheImageAtTheByteLimit()
        {
            Helpers.NewDrives(3 * MiB + 4096);
            string image = Path.Combine(Helpers.NewFolder(), "drive.img");
            Task task = BitLevel(@"\\.\PhysicalDrive0");
            task.MakeImageFile = true;
            task.ImageFilePath = image;
            // The source is 3 MiB + 4096 bytes, so the image must be exactly the first 2097152
            // bytes.
            task.MaxBytesToCopy = 2 * MiB;
            // No disks are passed, so the job has no targets and only the image file is written.
            Job job = NewJob(task, new Dictionary<string, USBVolume>());

            var manager = new AsyncReadWriteManager(job, 0, new Dictionary<string, USBVolume>(), new[] { task.Source }, 0);
            manager.StartOperation(AsyncReadWriteManager.OperationType.BitLevelWrite);

            Assert.Null(manager.GetError());
            Assert.Equal(File.ReadAllBytes(Helpers.Drive(0)).Take(2 * MiB), File.ReadAllBytes(image));
        }

        [Fact]
        public void BitLevelCopy_FailsOnlyTheTargetThatCannotBeOpened()
        {
            Helpers.NewDrives(2 * MiB + 512, 2 * MiB + 512);
            Task task = BitLevel(@"\\.\PhysicalDrive0");
            var vols = new Dictionary<string, USBVolume>();
            // Only drives 0 and 1 exist, so the target on disk 7 cannot be opened, while the
            // target on disk 1 must still get a full copy.
            Job job = NewJob(task, vols, 7, 1);

            var manager = new AsyncReadWriteManager(job, 0, vols, new[] { task.Source }, 0);
            manager.StartOperation(AsyncReadWriteManager.OperationType.BitLevelWrite);

            Assert.Equal(-1L, manager.TotalBytesCompleted[0]);
            Assert.StartsWith("Error: Unable to complete copy!", vols["T0"].Status);
            // Both drives have the same size, so a whole-file comparison shows the good target was
            // fully written.
            Assert.Equal(File.ReadAllBytes(Helpers.Drive(0)), File.ReadAllBytes(Helpers.Drive(1)));
        }

        [Fact]
        public void BitLevelCopy_FromAMissingImageFile_ReportsTheErrorAndFailsTheTarget()
        {
            Helpers.NewDrives(2 * MiB);
            // The source is a file path in a new empty folder, so opening it fails before any
            // target is written.
            Task task = BitLevel(Path.Combine(Helpers.NewFolder(), "missing.img"));
            var vols = new Dictionary<string, USBVolume>();
            Job job = NewJob(task, vols, 0);

            var manager = new AsyncReadWriteManager(job, 0, vols, new[] { task.Source }, 0);
            manager.StartOperation(AsyncReadWriteManager.OperationType.BitLevelWrite);

            Assert.StartsWith("Unable to open a source file", manager.GetError());
            Assert.Equal(-1L, manager.TotalBytesCompleted[0]);
        }

        [Fact]
        public void BitLevelCopy_AfterAFailedFirstTarget_VerifiesTheOthersAndTheImage()
        {
            Helpers.NewDrives(2 * MiB + 512, 2 * MiB + 512);
            string image = Path.Combine(Helpers.NewFolder(), "drive.img");
            Task task = BitLevel(@"\\.\PhysicalDrive0");
            task.MakeImageFile = true;
            task.ImageFilePath = image;
            var vols = new Dictionary<string, USBVolume>();
            Job job = NewJob(task, vols, 7, 1);
            job.CopyVerify = true;

            var manager = new AsyncReadWriteManager(job, 0, vols, new[] { task.Source }, 0);
            manager.StartOperation(AsyncReadWriteManager.OperationType.BitLevelWrite);

            // The job started with two targets; a count of 1 shows the one that failed was taken
            // out before verification.
            Assert.Equal(1, job.TargetCount);
            Assert.Equal("Copy and Verify complete!", vols["T1"].Status);
            // The removed target's error must not leave the job's status in an error state once T1
            // and the image have verified.
            Assert.DoesNotContain("Error", job.Status);
            Assert.Equal(File.ReadAllBytes(Helpers.Drive(0)), File.ReadAllBytes(image));
        }

        [Fact]
        public void BitLevelVerify_FailsTheTargetThatDiffers()
        {
            Helpers.NewDrives(2 * MiB + 512);
            // Drive 1 is an exact copy of the source. Drive 2 gets the same bytes with one bit
            // flipped at offset 1048583, inside the second MiB.
            File.Copy(Helpers.Drive(0), Helpers.Drive(1));
            byte[] changed = File.ReadAllBytes(Helpers.Drive(0));
            changed[MiB + 7] ^= 1;
            File.WriteAllBytes(Helpers.Drive(2), changed);
            Task task = BitLevel(@"\\.\PhysicalDrive0");
            var vols = new Dictionary<string, USBVolume>();
            // Target 0 uses disk 1 and target 1 uses disk 2, so only index 1 may fail.
            Job job = NewJob(task, vols, 1, 2);

            var manager = new AsyncReadWriteManager(job, 0, vols, new[] { task.Source }, 0);
            manager.StartOperation(AsyncReadWriteManager.OperationType.BitLevelVerify);

            Assert.NotEqual(-1L, manager.TotalBytesCompleted[0]);
            Assert.Equal(-1L, manager.TotalBytesCompleted[1]);
            Assert.StartsWith("Verification failed!", vols["T1"].Status);
        }

        [Fact]
        public void FileCopy_WritesEachFileToEveryDrive_ThenVerifies()
        {
            string root = Helpers.NewFolder();
            string source = Directory.CreateDirectory(Path.Combine(root, "source")).FullName;
            Random rnd = new Random(5);
            var files = new List<FileInfo>();
            // The sizes cover a tiny file, one with a 3-byte tail past 2 MiB, an empty file and
            // one that is not a multiple of any block size.
            foreach (int size in new[] { 10, 2 * MiB + 3, 0, 70000 })
            {
                byte[] data = new byte[size];
                rnd.NextBytes(data);
                string name = Path.Combine(source, "file" + files.Count + ".bin");
                File.WriteAllBytes(name, data);
                files.Add(new FileInfo(name));
            }
            var vols = new Dictionary<string, USBVolume>();
            // Both targets use disk 0 because a file copy writes under each volume's DrivePath,
            // not to the disk.
            Job job = NewJob(new Task { TaskType = Job.TaskType.FileCopy, Source = source }, vols, 0, 0);
            vols["T0"].DrivePath = Directory.CreateDirectory(Path.Combine(root, "t0")).FullName;
            vols["T1"].DrivePath = Directory.CreateDirectory(Path.Combine(root, "t1")).FullName;

            // The last argument is the total byte count of all files, 2097235 here.
            var manager = new AsyncReadWriteManager(job, 0, vols, files, files.Sum(f => f.Length));
            manager.StartOperation(AsyncReadWriteManager.OperationType.Write);
            // Write and Verify are separate calls, and Verify can be run again on its own later.
            manager.StartOperation(AsyncReadWriteManager.OperationType.Verify);

            Assert.Null(manager.GetError());
            Assert.DoesNotContain(-1L, manager.TotalBytesCompleted);
            foreach (USBVolume v in vols.Values)
            {
                Assert.Equal("Copy and Verify complete!", v.Status);
                foreach (FileInfo f in files)
                {
                    Assert.Equal(File.ReadAllBytes(f.FullName), File.ReadAllBytes(Path.Combine(v.DrivePath, f.Name)));
                }
            }

            // One byte appended to the 70000-byte file on T1 must fail only that target, with a
            // size message.
            File.AppendAllText(Path.Combine(vols["T1"].DrivePath, files[3].Name), "x");
            manager.StartOperation(AsyncReadWriteManager.OperationType.Verify);
            Assert.NotEqual(-1L, manager.TotalBytesCompleted[0]);
            Assert.Equal(-1L, manager.TotalBytesCompleted[1]);
            Assert.Contains("larger than the source", vols["T1"].Status);
        }

        [Fact]
        public void Erase_OverwritesEachDriveToItsGeometry_InThreePasses()
        {
            // The test expects each erase to cover only whole MiBs: 3145728 bytes of the first
            // drive and 2097152 of the second.
            int[] sizes = { 3 * MiB + 5000, 2 * MiB + 700 };
            Helpers.NewDrives(sizes);
            for (int i = 0; i < 2; i++)
            {
                // Filling with 0xAB makes any byte the erase did not touch easy to spot.
                File.WriteAllBytes(Helpers.Drive(i), Enumerable.Repeat((byte)0xAB, sizes[i]).ToArray());
            }
            var vols = new Dictionary<string, USBVolume>();
            // Starting at Zeros, the passes follow the enum order Zeros, Ones, Random, which is
            // three passes.
            Job job = NewJob(BitLevel("", BitLevelCopyProperties.DataSourceType.Zeros), vols, 0, 1);

            var manager = new AsyncReadWriteManager(job, 0, vols, 100.0 / 3);
            manager.StartOperation(AsyncReadWriteManager.OperationType.BitLevelWrite);

            Assert.Null(manager.GetError());
            Assert.Equal(2, job.TargetCount);
            Assert.DoesNotContain(-1L, manager.TotalBytesCompleted);
            for (int i = 0; i < 2; i++)
            {
                byte[] data = File.ReadAllBytes(Helpers.Drive(i));
                int geometry = sizes[i] / MiB * MiB;
                // the last pass writes random bytes; past the geometry the drive is untouched
                for (int mib = 0; mib < geometry; mib += MiB)
                {
                    // A zero or one pass would leave one distinct value per MiB, so more than 200
                    // distinct values shows the random pass ran last.
                    Assert.True(data.Skip(mib).Take(MiB).Distinct().Count() > 200);
                }
                Assert.All(data.Skip(geometry), b => Assert.Equal(0xAB, b));
            }
            Assert.StartsWith("Erasing (", vols["T0"].Status);
            // Substring(9) skips "Erasing (" and TrimEnd removes "%)"; the percentage must be
            // above 66.67.
            Assert.True(decimal.Parse(vols["T0"].Status.Substring(9).TrimEnd('%', ')')) > 200m / 3);
        }

        [Fact]
        public void Erase_StartingAtRandom_RunsOnePass()
        {
            Helpers.NewDrives(2 * MiB + 100);
            var vols = new Dictionary<string, USBVolume>();
            Job job = NewJob(BitLevel("", BitLevelCopyProperties.DataSourceType.Random), vols, 0);

            var manager = new AsyncReadWriteManager(job, 0, vols, 50);
            manager.StartOperation(AsyncReadWriteManager.OperationType.BitLevelWrite);

            // The drive holds 2 MiB + 100 bytes, but only 2097152 bytes count as erased.
            Assert.Equal(2L * MiB, manager.TotalBytesCompleted[0]);
            // With one pass, the value 50 given to the constructor ends at 25.0%.
            Assert.Equal("Erasing (25.0%)", vols["T0"].Status);
        }
    }
}
