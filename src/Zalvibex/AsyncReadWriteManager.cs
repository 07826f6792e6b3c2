/*
 * Copies one source to several targets at once and can verify the result. The source may be a list
 * of files, a physical drive, a generated byte pattern, or the mapped regions that a
 * DiskTranslator yields. The calling thread acts as the reader and fills shared buffers in a
 * BufferQueue. Each target gets one worker thread, and an image file gets one more. Each worker
 * takes the same buffers by index and writes them out or compares them. The reader and the workers
 * share ThreadsRunning, which is decremented under a lock as each worker ends, and
 * TotalBytesCompleted, which holds a byte count per consumer or -1 for a failed target. After
 * construction, StartOperation starts the workers itself, feeds them, and returns only once they
 * have been joined.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using Zalvibex.DiskManager;

namespace Zalvibex {
    /// <summary>
    /// Holds the state shared by the reader, which runs on the caller's thread, and the worker
    /// threads. Workers find their data only through FileQueue or DiskCopyQueue, their own slot in
    /// TotalBytesCompleted, and the handle arrays, so these must be ready before StartThreads is
    /// called or before the first buffer is published.
    /// </summary>
    class AsyncReadWriteManager {
        /// <summary>
        /// Size in bytes (1 MiB) of each unmanaged buffer that is allocated for source chunks and
        /// for verify read-backs. Pattern sources also cap each chunk at this size.
        /// </summary>
        private const int BUFFER_SIZE = 1048576;
        private const int BytesAtOnce = 1048576;
        /// <summary>
        /// One entry per consumer: targets first, then the image file writer if there is one. Each
        /// worker adds only to its own entry. -1 marks a failed target, which OpenFileHandles and
        /// CloseFileHandles then skip and which the pass loop in StartOperation drops.
        /// </summary>
        public long[] TotalBytesCompleted;
        /// <summary>
        /// Null means the source was read without error. Only the reader sets it. Workers report
        /// their own failures through their status text and -1 instead.
        /// </summary>
        public string ErrorMessage;
        private OperationType Operation;
        private Job CurrentJob;
        /// <summary>
        /// Guards only the decrements in ThreadComplete. The reader reads and resets ThreadsRunning
        /// without taking the lock and passes it by ref to the queue calls, then stops as soon as
        /// it reads 0.
        /// </summary>
        private object ThreadsRunningLock = new object();
        private int ThreadsRunning;
        private int CurrentTaskNo;
        private long TotalBytes;
        /// <summary>
        /// Workers map their own fraction done into the band from StartProgress to StartProgress +
        /// MaxProgress. For example, with MaxProgress 25 on the second pattern pass, StartProgress
        /// is 25, so 40% done shows as 35.0%.
        /// </summary>
        private decimal StartProgress;
        private decimal MaxProgress = 100;
        /// <summary>
        /// One HandleBuffer per source file. It carries that file's per-target handles and an inner
        /// StorageBuffer queue for the file's chunks.
        /// </summary>
        private BufferQueue<HandleBuffer> FileQueue;
        /// <summary>
        /// Used only by smart copy. This is a single flat queue of chunks, each tagged with the
        /// position it belongs at.
        /// </summary>
        private BufferQueue<StorageBuffer> DiskCopyQueue;
        /// <summary>
        /// Smart copy target handles, indexed by target number. OpenFileHandles opens them once for
        /// the whole run.
        /// </summary>
        private IntPtr[] DiskHandles;
        private Dictionary<string, USBVolume> Volumes;
        private string[] FileList;
        private Zalvibex.DiskManager.DiskTranslator DiskReader;
        /// <summary>
        /// Source drive geometry. It is filled only when a bit-level run reads from a
        /// \\.\PhysicalDrive path, and otherwise keeps the zeroed value from Initialize. Its
        /// DiskSize decides whether a late read error is ignored, and CheckGeometry compares
        /// targets against it.
        /// </summary>
        private Native.DISK_GEOMETRY DiskGeo;

        /// <summary>
        /// Keeps only the full path of each FileInfo, so both file-list constructors end up with
        /// the same string array.
        /// </summary>
        public AsyncReadWriteManager(Job j, int TaskNo, Dictionary<string, USBVolume> Volumes, List<FileInfo> FileList, long TotalBytes) {
            string[] newFileList = new string[FileList.Count];
            for(int i = 0; i < FileList.Count; i++) {
                newFileList[i] = FileList[i].FullName;
            }
            this.FileList = newFileList;
            this.Initialize(j, TaskNo, Volumes, TotalBytes);
        }

        public AsyncReadWriteManager(Job j, int TaskNo, Dictionary<string, USBVolume> Volumes, string[] arrFiles, long TotalBytes) {
            this.FileList = arrFiles;
            this.Initialize(j, TaskNo, Volumes, TotalBytes);
        }

        /// <summary>
        /// A single empty entry makes the reader loop run exactly once. TotalBytes is passed as its
        /// current value, 0. For bit-level operations, StartOperation later derives it from the
        /// target or source geometry.
        /// </summary>
        public AsyncReadWriteManager(Job j, int TaskNo, Dictionary<string, USBVolume> Volumes, double MaxProgress) {
            this.MaxProgress = (decimal)MaxProgress;
            this.FileList = new string[] { "" };
            this.Initialize(j, TaskNo, Volumes, this.TotalBytes);
        }

        /// <summary>
        /// FileList stays null here. This form feeds the smart copy path, which reads through
        /// DiskReader rather than a file list. The total comes from the bytes the translator has
        /// mapped.
        /// </summary>
        public AsyncReadWriteManager(Job j, int TaskNo, Dictionary<string, USBVolume> Volumes, DiskTranslator dt) {
            this.DiskReader = dt;
            this.Initialize(j, TaskNo, Volumes, this.DiskReader.TotalBytesMapped);
        }

        /// <summary>
        /// Shared tail of every constructor. DiskGeo is reset to a zeroed struct, so its DiskSize
        /// stays 0 until a source drive geometry is read, and the forgiving check at the end of
        /// StartOperation stays off.
        /// </summary>
        public void Initialize(Job j, int TaskNo, Dictionary<string, USBVolume> vols, long bytes) {
            this.CurrentJob = j;
            this.CurrentTaskNo = TaskNo;
            this.Volumes = vols;
            this.DiskGeo = new Native.DISK_GEOMETRY();
            this.TotalBytes = bytes;
        }
        /// <summary>
        /// Runs the reader for file copy, verify and bit-level operations on the calling thread.
        /// Smart copy operations are handed off whole to StartSmartCopy.
        /// </summary>
        public void StartOperation(OperationType op) {
            if(op == OperationType.SmartCopyWrite || op == OperationType.SmartCopyVerify) {
                this.StartSmartCopy(op);
                return;
            }
            this.Operation = op;
            Int64 SourceBytesRead = 0;
            this.ErrorMessage = null;

            bool OperationResult;
            // Used only when the source type is Random. A new buffer's worth of bytes is drawn for
            // each chunk.
            Random RandomBytes = new Random();
            Task task = this.CurrentJob.GetTask(this.CurrentTaskNo);
            // With no task properties, the source is treated as a file or drive path from
            // FileList.
            BitLevelCopyProperties.DataSourceType SourceType = BitLevelCopyProperties.DataSourceType.File;
            if(task.Properties != null) {
                BitLevelCopyProperties props = (BitLevelCopyProperties)task.Properties;
                SourceType = props.DataSource;
            }

            // One consumer per target plus one for the image file. For example, 3 targets with an
            // image give 4, and the image writer uses index 3.
            int QueueCount = this.CurrentJob.TargetCount;
            if(task.MakeImageFile == true) {
                QueueCount++;
            }

            // The byte counts and ThreadsRunning must be set before StartThreads. A worker that
            // fails at once then decrements a count that is already in place, and writes its -1
            // into the live array.
            this.TotalBytesCompleted = new long[QueueCount];
            this.ThreadsRunning = QueueCount;
            this.FileQueue = new BufferQueue<HandleBuffer>(10, QueueCount);
            CircleCounter FileCounter = this.FileQueue.CreateCounter();
            HandleBuffer sourceHandles;

            // Workers start before any buffer is filled. Each one walks FileQueue with its own
            // counter, starting from index 0.
            Thread[] threads = this.StartThreads(Operation);
            foreach(string FileName in FileList) {
                // A slot may be reused by a later file. Its old handles are closed before
                // OpenFileHandles fills the same array again. If every worker has already ended,
                // the reader stops.
                sourceHandles = this.FileQueue.OpenWriteBuffer(FileCounter.Index, ref this.ThreadsRunning);
                if(this.ThreadsRunning == 0) { break; }
                CloseFileHandles(sourceHandles.FileHandles);

                IntPtr hSource = IntPtr.Zero;
                // Only a file or drive source needs a handle. Pattern sources keep IntPtr.Zero, so
                // the -1 check below can fire only on a failed open.
                if(SourceType == BitLevelCopyProperties.DataSourceType.File) {
                    hSource = Native.CreateFile(FileName, 0x80000000, /* READ ACCESS */ 1, IntPtr.Zero, /* OPEN_EXISTING */ 3, 0, IntPtr.Zero);
                }
                // The operation value is reduced to read (0) or write (1) inside. For example,
                // BitLevelWrite (3) becomes 1 and Verify (0) stays 0.
                OpenFileHandles(FileName, this.CurrentTaskNo, ref sourceHandles.FileHandles, (int)this.Operation);
                // The inner chunk queue is created once per slot and reset on reuse. Its unmanaged
                // buffers therefore live until the final clean-up frees them.
                if(sourceHandles.Queue == null) {
                    sourceHandles.Queue = new BufferQueue<StorageBuffer>(10, QueueCount);
                } else {
                    sourceHandles.Queue.Reset();
                }

                if(hSource.ToInt32() == -1) {
                    int err = Native.GetLastError();
                    this.ErrorMessage = "Unable to open a source file - " + Native.GetErrorMessage(err) + " (" + err.ToString() + ") ";
                    Logger.LogEntry("READ THREAD (" + this.Operation.ToString() + ") ERR: " + this.ErrorMessage);
                    break;
                }

                // Bit-level runs need TotalBytes before any worker reports progress. Workers
                // divide by it for their percentage, and pattern sources use it as the stream
                // length.
                if(Operation == OperationType.BitLevelVerify || Operation == OperationType.BitLevelWrite) {
                    if(SourceType != BitLevelCopyProperties.DataSourceType.File) {
                        // A pattern is generated up to the largest target. For example, with 8 GB
                        // and 16 GB targets it runs to 16 GB. The smaller target then gets write
                        // errors past its end, which StartWrite ignores once its whole size has
                        // been written.
                        this.TotalBytes = 0;
                        for(int i = 0; i < this.CurrentJob.TargetCount; i++) {
                            if(this.GetGeometry(sourceHandles.FileHandles[i], out Native.DISK_GEOMETRY geo) == true) {
                                if(geo.DiskSize > this.TotalBytes) {
                                    this.TotalBytes = geo.DiskSize;
                                }
                            }
                        }
                        if(this.TotalBytes == 0) {
                            this.ErrorMessage = "Unable to determine maximum size of drive to erase.";
                            Logger.LogEntry("* READ THREAD (" + this.Operation.ToString() + ") CAN'T GET TARGET DRIVE(S) GEOMETRY");
                            break;
                        }
                    } else {
                        // A plain file's length is the total. A physical drive uses its geometry
                        // size, capped by MaxBytesToCopy when that is positive.
                        if(FileName.Contains(@"\\.\PhysicalDrive") == false) {
                            FileInfo fi = new FileInfo(FileName);
                            this.TotalBytes = fi.Length;
                        } else {
                            if(this.GetGeometry(hSource, out this.DiskGeo) == false) {
                                this.ErrorMessage = "Unable to read source drive geometry information.";
                                Logger.LogEntry("* READ THREAD (" + this.Operation.ToString() + ") CAN'T GET SOURCE DRIVE GEOMETRY *");
                                Native.CloseHandle(hSource);
                                break;
                            }
                            if(task.MaxBytesToCopy > 0) {
                                this.TotalBytes = task.MaxBytesToCopy;
                            } else {
                                this.TotalBytes = this.DiskGeo.DiskSize;
                            }
                        }
                    }
                }
                // The slot is published only after its handles, inner queue and TotalBytes are
                // ready, because workers use all three as soon as they open it.
                this.FileQueue.CloseWriteBuffer(FileCounter.Index);

                // Each turn is one pass over the source. Only BitLevelWrite can take another turn,
                // as the condition after the read loop decides.
                while(true) {
                    CircleCounter Counter = sourceHandles.Queue.CreateCounter();
                    StorageBuffer bufSource;
                    do {
                        bufSource = sourceHandles.Queue.OpenWriteBuffer(Counter.Index, ref this.ThreadsRunning);
                        if(this.ThreadsRunning == 0) { break; }
                        // Each slot's buffer is allocated once on first use and then refilled on
                        // every later turn of the ring.
                        if(bufSource.Data == IntPtr.Zero) {
                            bufSource.Data = Marshal.AllocHGlobal(BUFFER_SIZE);
                        }

                        // The cap is checked before each read, so the last chunk can overrun it by
                        // up to one buffer. For example, with a 2.5 MiB cap, reads stop after 3
                        // MiB.
                        if(task.MakeImageFile == true && task.MaxBytesToCopy > 0 && SourceBytesRead >= task.MaxBytesToCopy) {
                            bufSource.BytesRead = 0;
                            break;
                        }

                        if(SourceType == BitLevelCopyProperties.DataSourceType.File) {
                            OperationResult = Native.ReadFile(hSource, bufSource.Data, BUFFER_SIZE, out bufSource.BytesRead, 0);
                        } else {
                            // A pattern source fills the buffer with its pass's bytes up to
                            // TotalBytes, then gives 0 bytes as the end of a file does.
                            bufSource.BytesRead = (int)Math.Min(BUFFER_SIZE, this.TotalBytes - SourceBytesRead);
                            // A Zeros pattern relies on the new array being all zero. For example,
                            // with TotalBytes of 2.5 MiB the chunks are 1, 1 and 0.5 MiB, and then
                            // a 0-byte chunk ends the stream.
                            byte[] Pattern = new byte[bufSource.BytesRead];
                            if(SourceType == BitLevelCopyProperties.DataSourceType.Ones) {
                                for(int p = 0; p < Pattern.Length; p++) { Pattern[p] = 0xFF; }
                            } else if(SourceType == BitLevelCopyProperties.DataSourceType.Random) {
                                RandomBytes.NextBytes(Pattern);
                            }
                            Marshal.Copy(Pattern, 0, bufSource.Data, Pattern.Length);
                            OperationResult = true;
                        }

                        if(OperationResult == false) {
                            int err = Native.GetLastError();
                            this.ErrorMessage = "Read error - " + Native.GetErrorMessage(err) + " (" + err.ToString() + ") ";
                            Logger.LogEntry("READ THREAD (" + this.Operation.ToString() + ") ERR: " + this.ErrorMessage);
                            break;
                        }
                        // A zero-byte read is the end of the source. It is left unpublished, and
                        // EndQueue below marks the end at this index instead.
                        if(OperationResult == false || bufSource.BytesRead <= 0) { break; }

                        SourceBytesRead += bufSource.BytesRead;

                        // Publishes the filled chunk to every consumer and moves to the next slot
                        // of the ring.
                        sourceHandles.Queue.CloseWriteBuffer(Counter.Index);
                        Counter.Increment();
                    } while(OperationResult == true && bufSource.BytesRead > 0);
                    sourceHandles.Queue.EndQueue(Counter.Index, ref this.ThreadsRunning);

                    // Stops after one pass unless this is BitLevelWrite with either CopyVerify on
                    // or a Zeros or Ones pattern source, in which case a further pass follows.
                    if(Operation != OperationType.BitLevelWrite || (this.CurrentJob.CopyVerify == false && SourceType != BitLevelCopyProperties.DataSourceType.Zeros && SourceType != BitLevelCopyProperties.DataSourceType.Ones)) {
                        break;
                    }

                    // Ends FileQueue just past the current file. Each worker's outer loop then
                    // gets null, finishes, and lets the join below return before the next pass.
                    this.FileQueue.EndQueue(FileCounter.Index+1, ref this.ThreadsRunning);
                    this.WaitForThreads(threads);
                    // Rewinds the source and every handle, the image file's included, so the next
                    // pass starts again at offset 0.
                    if(SourceType == BitLevelCopyProperties.DataSourceType.File) {
                        Native.SetFilePointer(hSource, 0, IntPtr.Zero, Native.EMoveMethod.Begin);
                    }
                    for(int i2 = 0; i2 < sourceHandles.FileHandles.Length; i2++) {
                        Native.SetFilePointer(sourceHandles.FileHandles[i2], 0, IntPtr.Zero, Native.EMoveMethod.Begin);
                    }
                    // Targets marked -1 failed the last pass and are dropped. The index steps back
                    // because RemoveTarget shifts the remaining targets down one place. Their byte
                    // counts and handles, the image file's included, move down with them, and the
                    // dropped target's handle is closed.
                    for(int i2 = 0; i2 < this.CurrentJob.TargetCount; i2++) {
                        if(this.TotalBytesCompleted[i2] == -1) {
                            Native.CloseHandle(sourceHandles.FileHandles[i2]);
                            Array.Copy(this.TotalBytesCompleted, i2 + 1, this.TotalBytesCompleted, i2, this.TotalBytesCompleted.Length - i2 - 1);
                            Array.Copy(sourceHandles.FileHandles, i2 + 1, sourceHandles.FileHandles, i2, sourceHandles.FileHandles.Length - i2 - 1);
                            sourceHandles.FileHandles[sourceHandles.FileHandles.Length - 1] = IntPtr.Zero;
                            this.CurrentJob.RemoveTarget(i2--);
                        }
                    }
                    // If every target failed the last pass, there is nothing left to verify or
                    // overwrite.
                    if(this.CurrentJob.TargetCount <= 0) {
                        break;
                    }

                    // A file source is next read back and compared, so a write is followed by one
                    // verify pass, after which the condition above ends the loop. A pattern source
                    // moves on to the next DataSourceType value and the next progress band.
                    if(SourceType == BitLevelCopyProperties.DataSourceType.File) {
                        Operation = OperationType.BitLevelVerify;
                    } else {
                        SourceType++;
                        this.StartProgress += this.MaxProgress;
                    }

                    // The new workers start their counters at 0, so slot 0 is published again to
                    // hand them the same handles.
                    this.FileQueue.Reset();
                    this.FileQueue.OpenWriteBuffer(0, ref ThreadsRunning);
                    this.FileQueue.CloseWriteBuffer(0);
                    sourceHandles.Queue.Reset();
                    // The count and the byte counts are set before the threads start, so a thread
                    // that ends at once keeps its decrement and its -1 mark. The count includes
                    // the image file writer.
                    this.ThreadsRunning = (task.MakeImageFile == true) ? this.CurrentJob.TargetCount + 1 : this.CurrentJob.TargetCount;
                    this.TotalBytesCompleted = new long[QueueCount];
                    threads = this.StartThreads(Operation);

                    // Restarts the byte count, so the pattern length and the image cap apply to
                    // the new pass.
                    SourceBytesRead = 0;
                }
                Native.CloseHandle(hSource);

                // Moves to the next slot for the next file. Any source error, or having no workers
                // left, ends the whole file list.
                FileCounter.Increment();

                if(this.ErrorMessage != null || this.ThreadsRunning == 0) { break; }
            }
            // Marks the end of the file stream so that workers waiting on the next file slot leave
            // their loops.
            this.FileQueue.EndQueue(FileCounter.Index, ref this.ThreadsRunning);

            // The handles are closed and the unmanaged chunk buffers freed only after every worker
            // has been joined, so no thread still uses them.
            HandleBuffer[] Handles = this.FileQueue.CleanUp();
            WaitForThreads(threads);

            for(int i = 0; i < Handles.Length; i++) {
                CloseFileHandles(Handles[i].FileHandles);
                if(Handles[i].Queue != null) {
                    StorageBuffer[] EndSBuffers = Handles[i].Queue.CleanUp();
                    if(EndSBuffers != null) {
                        for(int j = 0; j < EndSBuffers.Length; j++) {
                            Marshal.FreeHGlobal(EndSBuffers[j].Data);
                        }
                    }
                }
            }

            // A source read error after at least DiskGeo.DiskSize bytes of a source drive whose
            // geometry was read counts as reading past the end of the drive and is dropped. Any
            // other error marks every target failed with -1.
            if(this.ErrorMessage != null && this.DiskGeo.DiskSize > 0 && SourceBytesRead >= this.DiskGeo.DiskSize) {
                this.ErrorMessage = null;
                Logger.LogEntry("* ERROR OCCURRED WHILE READING SOURCE: Error will be ignored because it occurred past the bounds of the drive *");
            } else if(this.ErrorMessage != null) {
                for(int i = 0; i < this.TotalBytesCompleted.Length; i++) {
                    this.TotalBytesCompleted[i] = -1;
                }
                Logger.LogEntry("* COPY FAILED DUE TO SOURCE READ ERROR *");
            }
        }
        /// <summary>
        /// Worker body for Write and BitLevelWrite, and for the image file writer in every pass.
        /// Its index is TargetNo, and an index at or past TargetCount means the image file. That
        /// writer keeps a default USBVolume for its log lines, and its status goes to the job
        /// through UpdateStatus.
        /// </summary>
        public void StartWrite(object param) {
            int TargetNo = (int)param;
            USBVolume Volume = new USBVolume();
            if(TargetNo < this.CurrentJob.TargetCount) { Volume = Volumes[CurrentJob.GetTarget(TargetNo).VolumeGUID]; }

            // Each worker keeps its own position in the shared FileQueue. All consumers must take
            // every slot in the same order.
            CircleCounter FileCounter = FileQueue.CreateCounter();
            HandleBuffer fileBuffer;
            string message = null;

            decimal CurrentProgress = 0;

            do {
                // Null is taken as the end of the file stream, which the reader marks with
                // EndQueue.
                fileBuffer = FileQueue.OpenBuffer(FileCounter.Index, TargetNo);
                if(fileBuffer == null) {
                    break;
                }

                // -1 is the value CreateFile returns when it fails, meaning this file or drive
                // could not be opened or created on the target.
                if(fileBuffer.FileHandles[TargetNo].ToInt32() == -1) {
                    message = "Error: Unable to complete copy! A file could not be created on this drive!";
                    Logger.LogEntry("WRITE THREAD (" + Volume.DrivePath + ") ERR: " + message);
                    break;
                }

                CircleCounter Counter = fileBuffer.Queue.CreateCounter();
                StorageBuffer buf;
                do {
                    buf = fileBuffer.Queue.OpenBuffer(Counter.Index, TargetNo);
                    if(buf == null || buf.BytesRead <= 0) { break; }
                    int BytesWritten;
                    bool WriteResult = Native.WriteFile(fileBuffer.FileHandles[TargetNo], buf.Data, buf.BytesRead, out BytesWritten, 0);
                    // The count is taken before the result is checked, so a short write still
                    // counts its bytes. The past-the-end test below relies on this.
                    this.TotalBytesCompleted[TargetNo] += BytesWritten;

                    // The fraction is rounded to three places before scaling, so progress moves in
                    // 0.1% steps. For example, 512 MiB of 2048 MiB gives 25.0. With StartProgress
                    // 50 and MaxProgress 50 that shows as 62.5. Values are only reported while
                    // rising and under 100.
                    decimal dRate = (decimal)(Math.Round(Convert.ToDouble((decimal)TotalBytesCompleted[TargetNo] / TotalBytes), 3) * 100);
                    if(CurrentProgress < (((dRate / 100) * MaxProgress) + StartProgress) && dRate < 100) {
                        CurrentProgress = ((dRate / 100) * MaxProgress) + StartProgress;
                        if(CurrentJob.GetTask(CurrentTaskNo).MakeImageFile == true) {
                            this.UpdateStatus(TargetNo, "Imaging (" + string.Format("{0:F1}", CurrentProgress) + "%)");
                        } else if(CurrentJob.GetTask(CurrentTaskNo).TaskType == Job.TaskType.SecureWipe) {
                            this.UpdateStatus(TargetNo, "Erasing (" + string.Format("{0:F1}", CurrentProgress) + "%)");
                        } else {
                            this.UpdateStatus(TargetNo, "Copying (" + string.Format("{0:F1}", CurrentProgress) + "%)");
                        }
                    }

                    // The chunk is still closed for this target before leaving, so this consumer
                    // does not keep the slot open.
                    if(WriteResult == false || buf.BytesRead != BytesWritten) {
                        int err = Native.GetLastError();
                        message = "Write error - " + Native.GetErrorMessage(err) + " (" + err.ToString() + ") ";
                        fileBuffer.Queue.CloseBuffer(Counter.Index, TargetNo);
                        Logger.LogEntry("WRITE THREAD (" + Volume.DrivePath + ") ERR: " + message);
                        break;
                    }

                    fileBuffer.Queue.CloseBuffer(Counter.Index, TargetNo);
                    Counter.Increment();
                } while(buf.BytesRead > 0);
                FileQueue.CloseBuffer(FileCounter.Index, TargetNo);
                FileCounter.Increment();

                // After each file of a bit-level write, the disk is asked to refresh its
                // properties, so a written partition table can be picked up. A failure here is
                // only logged.
                if(Operation == OperationType.BitLevelWrite && DriveManager.DisablePartitionUpdate == false) {
                    if(this.UpdateDrive(fileBuffer.FileHandles[TargetNo]) == false) {
                        int err = Native.GetLastError();
                        Logger.LogEntry("IOCTL_DISK_UPDATE_PROPERTIES failed while updating drive (" + Volume.DrivePath + ")! Code: " + err.ToString() + "  Message: " + Native.GetErrorMessage(err));
                    }
                }
            } while(message == null && fileBuffer != null);

            // A write error once the target disk's whole size is written is treated as running past
            // its end, and the target still counts as a success.
            if(message != null && this.GetGeometry(fileBuffer.FileHandles[TargetNo], out Native.DISK_GEOMETRY DestDiskGeo) == true && this.TotalBytesCompleted[TargetNo] >= DestDiskGeo.DiskSize) {
                message = null;
                Logger.LogEntry("* WRITE THREAD (" + Volume.DrivePath + ") ERROR OCCURRED: Error will be ignored because it occurred outside the bounds of the drive *");
            }

            // The -1 mark lets the reader drop this target before another pass, and makes
            // OpenFileHandles and CloseFileHandles skip it.
            if(message == null){
                if(CurrentJob.GetTask(CurrentTaskNo).TaskType == Job.TaskType.SecureWipe) {
                    Logger.LogEntry("* SECURE WIPE STAGE COMPLETE (" + CurrentProgress + ") *");
                } else if(Operation == OperationType.BitLevelWrite) {
                    this.UpdateStatus(TargetNo, "Copy finalizing");
                } else {
                    this.UpdateStatus(TargetNo, "Copy complete!");
                }
                Logger.LogEntry("* WRITE THREAD (" + Volume.DrivePath + ") COMPLETED SUCCESSFULLY *");
            } else {
                this.UpdateStatus(TargetNo, message);
                TotalBytesCompleted[TargetNo] = -1;
                Logger.LogEntry("* WRITE THREAD (" + Volume.DrivePath + ") FAILED *");
            }
            // Must be the last step on every path. The reader treats a count of 0 as every worker
            // having finished.
            this.ThreadComplete();
        }
        /// <summary>
        /// Worker body for Verify and BitLevelVerify. For each source chunk it reads the same
        /// number of bytes from the target at the target's current position into its own unmanaged
        /// buffer, so both sides move forward in step.
        /// </summary>
        public void StartVerify(object param) {
            int TargetNo = (int)param;
            USBVolume Volume = Volumes[CurrentJob.GetTarget(TargetNo).VolumeGUID];

            CircleCounter FileCounter = FileQueue.CreateCounter();
            HandleBuffer fileBuffer;
            string message = null;

            Native.DISK_GEOMETRY DestDiskGeo = new Native.DISK_GEOMETRY();
            IntPtr DestBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);

            decimal NextProgress = 0;

            do {
                fileBuffer = FileQueue.OpenBuffer(FileCounter.Index, TargetNo);
                if(fileBuffer == null) {
                    break;
                }

                if(fileBuffer.FileHandles[TargetNo].ToInt32() == -1) {
                    message = "Verification Failed! A file on this drive could not be opened because it is missing or corrupt!";
                    Logger.LogEntry("VERIFY THREAD (" + Volume.DrivePath + ") ERR: " + message);
                    break;
                }
                // Target geometry is read here so that, after the loop, an error that came past
                // the end of the target disk can be judged.
                if(Operation == OperationType.BitLevelVerify) {
                    if(this.GetGeometry(fileBuffer.FileHandles[TargetNo], out DestDiskGeo) == false) {
                        message = "Unable to read drive geometry information.";
                        Logger.LogEntry("* VERIFY THREAD (" + Volume.DrivePath + ") CAN'T GET DRIVE GEOMETRY *");
                        break;
                    }
                }

                CircleCounter Counter = fileBuffer.Queue.CreateCounter();
                StorageBuffer buf;
                do {
                    buf = fileBuffer.Queue.OpenBuffer(Counter.Index, TargetNo);
                    if(buf != null && buf.BytesRead > 0) {
                        int BytesRead;
                        bool ReadResult = Native.ReadFile(fileBuffer.FileHandles[TargetNo], DestBuffer, buf.BytesRead, out BytesRead, 0);

                        this.TotalBytesCompleted[TargetNo] += BytesRead;

                        decimal dRate = (decimal)(Math.Round(Convert.ToDouble((decimal)TotalBytesCompleted[TargetNo] / TotalBytes), 3) * 100);
                        if(NextProgress < dRate && dRate < 100) {
                            NextProgress = dRate;
                            UpdateStatus(TargetNo, "Verifying (" + string.Format("{0:F1}", NextProgress) + "%)");
                        }
                        if(ReadResult == false || buf.BytesRead != BytesRead) {
                            int err = Native.GetLastError();
                            message = "Source drive read error - " + Native.GetErrorMessage(err) + " (" + err.ToString() + ") ";
                            fileBuffer.Queue.CloseBuffer(Counter.Index, TargetNo);
                            Logger.LogEntry("VERIFY THREAD (" + Volume.DrivePath + ") READ ERR: " + message);
                            break;
                        }

                        // Both sides are copied to managed arrays and compared byte by byte, and i
                        // stops at the first difference. For example, two 1 MiB chunks that differ
                        // at byte 10 leave i at 10, which is not 1048576, so the target fails.
                        byte[] OrgBytes = new byte[buf.BytesRead];
                        Marshal.Copy(buf.Data, OrgBytes, 0, buf.BytesRead);
                        byte[] CpyBytes = new byte[BytesRead];
                        Marshal.Copy(DestBuffer, CpyBytes, 0, BytesRead);

                        int i;
                        for(i = 0; i < OrgBytes.Length && i < CpyBytes.Length; i++) {
                            if(OrgBytes[i] != CpyBytes[i]) {
                                break;
                            }
                        }

                        if(i != OrgBytes.Length || BytesRead < buf.BytesRead) {
                            message = "Verification failed! A file was found that did not match the source. Try the copy operation again.";
                            fileBuffer.Queue.CloseBuffer(Counter.Index, TargetNo);
                            Logger.LogEntry("VERIFY THREAD (" + Volume.DrivePath + ") ERR: " + message);
                            break;
                        }

                        fileBuffer.Queue.CloseBuffer(Counter.Index, TargetNo);
                        Counter.Increment();
                    } else {
                        // At the end of the source, a file verify reads once more from the target.
                        // Any bytes found there mean the target file is longer than the source.
                        // Bit-level verify skips this check, since a drive can be larger than its
                        // source.
                        if(Operation == OperationType.Verify) {
                            bool EndResult = Native.ReadFile(fileBuffer.FileHandles[TargetNo], DestBuffer, BUFFER_SIZE, out int BytesRead, 0);
                            if(EndResult == true && BytesRead > 0) {
                                message = "Verification failed! A file was found that was larger than the source file. Try the copy operation again.";
                                fileBuffer.Queue.CloseBuffer(Counter.Index, TargetNo);
                                Logger.LogEntry("VERIFY THREAD (" + Volume.DrivePath + ") ERR: " + message);
                            }
                        }
                        break;
                    }
                } while(buf.BytesRead > 0);
                FileQueue.CloseBuffer(FileCounter.Index, TargetNo);
                FileCounter.Increment();
                // Unlike the writer, a failed property update here fails the target.
                if(Operation == OperationType.BitLevelVerify) {
                    if(this.UpdateDrive(fileBuffer.FileHandles[TargetNo]) == false) {
                        message = "Error updating drive properties!";
                        int err = Native.GetLastError();
                        Logger.LogEntry("IOCTL_DISK_UPDATE_PROPERTIES failed while updating drive (" + Volume.DrivePath + ")! Code: " + err.ToString() + "  Message: " + Native.GetErrorMessage(err));
                    }
                }
            } while(message == null && fileBuffer != null);

            Marshal.FreeHGlobal(DestBuffer);

            // For bit-level verify, a failure counts as success once more bytes were read back
            // than the target disk holds, which treats it as running past the disk's end.
            if(message == null || (Operation == OperationType.BitLevelVerify && TotalBytesCompleted[TargetNo] > DestDiskGeo.DiskSize)) {
                if(Operation == OperationType.BitLevelWrite) {
                    this.UpdateStatus(TargetNo, "Copy and Verify finalizing");
                } else {
                    this.UpdateStatus(TargetNo, "Copy and Verify complete!");
                }
                Logger.LogEntry("* VERIFY THREAD (" + Volume.DrivePath + ") COMPLETED SUCCESSFULLY *");
            } else {
                TotalBytesCompleted[TargetNo] = -1;
                this.UpdateStatus(TargetNo, message);
                Logger.LogEntry("* VERIFY THREAD (" + Volume.DrivePath + ") FAILED *");
            }
            this.ThreadComplete();
        }



        /// <summary>
        /// Reader for smart copy. DiskReader yields chunks together with the target position each
        /// belongs at, and all of them go through the single DiskCopyQueue. ResetPointer makes a
        /// verify run start from the first chunk again.
        /// </summary>
        public void StartSmartCopy(OperationType op) {
            this.Operation = op;
            DiskReader.ResetPointer();
            Int64 SourceBytesRead = 0;
            // TotalBytesCompleted must exist before OpenFileHandles, which reads it to skip failed
            // targets.
            this.TotalBytesCompleted = new long[CurrentJob.TargetCount];
            this.ErrorMessage = null;

            this.ThreadsRunning = CurrentJob.TargetCount;
            this.DiskCopyQueue = new BufferQueue<StorageBuffer>(100, CurrentJob.TargetCount);

            bool OperationResult;

            Thread[] threads = this.StartThreads(Operation);

            // The handles are opened once for the whole run. SmartCopyVerify (4) reduces to read
            // and SmartCopyWrite (5) to write. The first chunk is published only after this call,
            // so a worker that has received a chunk sees the opened handles.
            OpenFileHandles(DiskReader.PathToDisk, CurrentTaskNo, ref DiskHandles, (int)Operation);
            StorageBuffer bufSource;

            CircleCounter DiskCopyCounter = DiskCopyQueue.CreateCounter();
            do {
                bufSource = DiskCopyQueue.OpenWriteBuffer(DiskCopyCounter.Index, ref ThreadsRunning);
                if(ThreadsRunning == 0) { break; }
                if(bufSource.Data == IntPtr.Zero) {
                    bufSource.Data = Marshal.AllocHGlobal(BUFFER_SIZE);
                }
                // Besides filling the buffer, ReadNext reports the byte count and the target
                // offset that the chunk belongs at.
                OperationResult = DiskReader.ReadNext(bufSource.Data, out bufSource.BytesRead, out bufSource.Position);

                if(OperationResult == false) {
                    int err = Native.GetLastError();
                    this.ErrorMessage = "Read error - " + Native.GetErrorMessage(err) + " (" + err.ToString() + ") ";
                    Logger.LogEntry("READ THREAD (" + this.Operation.ToString() + ") ERR: " + this.ErrorMessage + "DISKRDR: " + DiskReader.ErrorMessage);
                    // When the translator has its own message, it replaces the system error text,
                    // because the failure may not come from a system call.
                    if(DiskReader.ErrorMessage != "") {
                        this.ErrorMessage = DiskReader.ErrorMessage;
                    }
                    break;
                }
                if(bufSource.BytesRead <= 0) { break; }

                SourceBytesRead += bufSource.BytesRead;

                DiskCopyQueue.CloseWriteBuffer(DiskCopyCounter.Index);
                DiskCopyCounter.Increment();
            } while(OperationResult == true && bufSource.BytesRead > 0);
            DiskCopyQueue.EndQueue(DiskCopyCounter.Index, ref ThreadsRunning);

            // The unmanaged buffers are freed only after the workers are joined and the handles
            // closed.
            StorageBuffer[] EndBuffers = DiskCopyQueue.CleanUp();
            WaitForThreads(threads);
            CloseFileHandles(DiskHandles);
            for(int i = 0; i < EndBuffers.Length; i++) {
                if(EndBuffers[i].Data != IntPtr.Zero) {
                    Marshal.FreeHGlobal(EndBuffers[i].Data);
                }
            }

            if(this.ErrorMessage != null) {
                for(int i = 0; i < TotalBytesCompleted.Length; i++) {
                    TotalBytesCompleted[i] = -1;
                }
                Logger.LogEntry("* COPY FAILED DUE TO SOURCE READ ERROR *");
            }
        }
        /// <summary>
        /// Writes each chunk at the position DiskReader gave it. sOffset tracks where the target
        /// handle stands. When the next chunk is elsewhere, the handle is moved by the difference.
        /// For example, at 4 MiB with a chunk for 10 MiB, it moves 6 MiB forward, then writes,
        /// which leaves it at 11 MiB.
        /// </summary>
        public void StartSmartWrite(object param) {
            int TargetNo = (int)param;
            USBVolume Volume = this.Volumes[CurrentJob.GetTarget(TargetNo).VolumeGUID];
            string message = null;
            CircleCounter DiskCopyCounter = DiskCopyQueue.CreateCounter();

            decimal NextProgress = 0;

            Int64 sOffset = 0;

            do {
                StorageBuffer bufCopy = DiskCopyQueue.OpenBuffer(DiskCopyCounter.Index, TargetNo);
                if(bufCopy == null || bufCopy.BytesRead <= 0) {
                    break;
                }

                if(sOffset != bufCopy.Position) {
                    if(!Native.MoveFilePointer(DiskHandles[TargetNo], bufCopy.Position - sOffset)) {
                        int err = Native.GetLastError();
                        message = "Write seek error - " + Native.GetErrorMessage(err) + " (" + err.ToString() + ") ";
                        DiskCopyQueue.CloseBuffer(DiskCopyCounter.Index, TargetNo);
                        Logger.LogEntry("WRITE THREAD (" + Volume.DrivePath + ") SEEK ERR: " + message);
                        break;
                    }
                    // This sets sOffset to the chunk's position. Bytes written are added next, so
                    // sOffset follows the real file pointer.
                    sOffset += bufCopy.Position - sOffset;
                }

                int BytesWritten;
                bool WriteResult = Native.WriteFile(DiskHandles[TargetNo], bufCopy.Data, bufCopy.BytesRead, out BytesWritten, 0);

                sOffset += BytesWritten;

                this.TotalBytesCompleted[TargetNo] += BytesWritten;

                decimal dRate = (decimal)(Math.Round(Convert.ToDouble((decimal)TotalBytesCompleted[TargetNo] / TotalBytes), 3) * 100);
                if(NextProgress < dRate && dRate < 100) {
                    NextProgress = dRate;
                    this.UpdateStatus(TargetNo, "Copying (" + string.Format("{0:F1}", NextProgress) + "%)");
                }

                if(WriteResult == false || bufCopy.BytesRead != BytesWritten) {
                    int err = Native.GetLastError();
                    message = "Write error - " + Native.GetErrorMessage(err) + " (" + err.ToString() + ") ";
                    DiskCopyQueue.CloseBuffer(DiskCopyCounter.Index, TargetNo);
                    Logger.LogEntry("WRITE THREAD (" + Volume.DrivePath + ") ERR: " + message);
                    break;
                }

                DiskCopyQueue.CloseBuffer(DiskCopyCounter.Index, TargetNo);
                DiskCopyCounter.Increment();
            } while(true);


            // The update is issued once, after the loop, whether or not the writes succeeded. A
            // failure is only logged.
            if(this.UpdateDrive(DiskHandles[TargetNo]) == false) {
                int err = Native.GetLastError();
                Logger.LogEntry("IOCTL_DISK_UPDATE_PROPERTIES failed while updating drive (" + Volume.DrivePath + ")! Code: " + err.ToString() + "  Message: " + Native.GetErrorMessage(err));
            }

            // A write error is dropped when more bytes were written than the target disk holds.
            // This test is strictly greater, where StartWrite accepts equal.
            if(message != null && this.GetGeometry(DiskHandles[TargetNo], out Native.DISK_GEOMETRY DestDiskGeo) == true && this.TotalBytesCompleted[TargetNo] > DestDiskGeo.DiskSize) {
                message = null;
            }

            if(message == null) {
                this.UpdateStatus(TargetNo, "Copy finalizing");
                Logger.LogEntry("* WRITE THREAD (" + Volume.DrivePath + ") COMPLETED SUCCESSFULLY *");
            } else {
                this.UpdateStatus(TargetNo, message);
                TotalBytesCompleted[TargetNo] = -1;
                Logger.LogEntry("* WRITE THREAD (" + Volume.DrivePath + ") FAILED *");
            }
            this.ThreadComplete();
        }
        /// <summary>
        /// Reads back each chunk at its recorded position, using the same seek tracking as
        /// StartSmartWrite, and compares it with the source. Each failure path sets this target's
        /// -1 at the point of failure. No error is forgiven past the disk's end.
        /// </summary>
        public void StartSmartVerify(object param) {
            int TargetNo = (int)param;
            USBVolume Volume = Volumes[CurrentJob.GetTarget(TargetNo).VolumeGUID];
            string message = null;

            IntPtr DestBuffer = Marshal.AllocHGlobal(BUFFER_SIZE);

            decimal NextProgress = 0;

            CircleCounter DiskCopyCounter = DiskCopyQueue.CreateCounter();
            Int64 sOffset = 0;
            do {
                StorageBuffer buf = DiskCopyQueue.OpenBuffer(DiskCopyCounter.Index, TargetNo);
                if(buf == null || buf.BytesRead <= 0) {
                    break;
                }

                if(sOffset != buf.Position) {
                    if(!Native.MoveFilePointer(DiskHandles[TargetNo], buf.Position - sOffset)) {
                        int err = Native.GetLastError();
                        message = "Verify seek error - " + Native.GetErrorMessage(err) + " (" + err.ToString() + ") ";
                        TotalBytesCompleted[TargetNo] = -1;
                        DiskCopyQueue.CloseBuffer(DiskCopyCounter.Index, TargetNo);
                        Logger.LogEntry("VERIFY THREAD (" + Volume.DrivePath + ") SEEK ERR: " + message);
                        break;
                    }
                    sOffset += buf.Position - sOffset;
                }

                int BytesRead;
                bool ReadResult = Native.ReadFile(DiskHandles[TargetNo], DestBuffer, buf.BytesRead, out BytesRead, 0);

                sOffset += BytesRead;

                this.TotalBytesCompleted[TargetNo] += BytesRead;

                decimal dRate = (decimal)(Math.Round(Convert.ToDouble((decimal)TotalBytesCompleted[TargetNo] / TotalBytes), 3) * 100);
                if(NextProgress < dRate && dRate < 100) {
                    NextProgress = dRate;
                    this.UpdateStatus(TargetNo, "Verifying (" + string.Format("{0:F1}", NextProgress) + "%)");
                }
                if(ReadResult == false || buf.BytesRead != BytesRead) {
                    int err = Native.GetLastError();
                    message = "Source drive read error - " + Native.GetErrorMessage(err) + " (" + err.ToString() + ") ";
                    TotalBytesCompleted[TargetNo] = -1;
                    DiskCopyQueue.CloseBuffer(DiskCopyCounter.Index, TargetNo);
                    Logger.LogEntry("VERIFY THREAD (" + Volume.DrivePath + ") READ ERR: " + message);
                    break;
                }

                byte[] OrgBytes = new byte[buf.BytesRead];
                Marshal.Copy(buf.Data, OrgBytes, 0, buf.BytesRead);
                byte[] CpyBytes = new byte[BytesRead];
                Marshal.Copy(DestBuffer, CpyBytes, 0, BytesRead);

                int i;
                for(i = 0; i < OrgBytes.Length && i < CpyBytes.Length; i++) {
                    if(OrgBytes[i] != CpyBytes[i]) {
                        break;
                    }
                }

                // The lengths are also compared, so a short read-back fails the target even when
                // every byte that was read matches.
                if(i != OrgBytes.Length || OrgBytes.Length != CpyBytes.Length) {
                    message = "Verification failed! A file was found that did not match the source. Try the copy operation again.";
                    TotalBytesCompleted[TargetNo] = -1;
                    DiskCopyQueue.CloseBuffer(DiskCopyCounter.Index, TargetNo);
                    Logger.LogEntry("VERIFY THREAD (" + Volume.DrivePath + ") ERR: " + message);
                    break;
                }
                DiskCopyQueue.CloseBuffer(DiskCopyCounter.Index, TargetNo);
                DiskCopyCounter.Increment();
            } while(true);
            Marshal.FreeHGlobal(DestBuffer);

            if(message == null) {
                this.UpdateStatus(TargetNo, "Copy and Verify finalizing");
                Logger.LogEntry("* VERIFY THREAD (" + Volume.DrivePath + ") COMPLETED SUCCESSFULLY *");
            } else {
                this.UpdateStatus(TargetNo, message);
                Logger.LogEntry("* VERIFY THREAD (" + Volume.DrivePath + ") FAILED *");
            }
            this.ThreadComplete();
        }

        /// <summary>
        /// Fills one handle per live target and, with an image file, one in the last slot. The
        /// array is created only if it is null, so an existing array keeps its entries for targets
        /// marked -1.
        /// </summary>
        private void OpenFileHandles(string fn, int TaskNo, ref IntPtr[] FileHandles, int Access) {
            Task task = this.CurrentJob.GetTask(TaskNo);
            // Reduces an OperationType value to 0 (read) or 1 (write), which relies on the enum
            // pairing each verify with the write that follows it.
            while(Access > 1) { Access -= 2; }
            string Source = task.Source;
            int QueueLength = 0;
            if(FileHandles == null) {
                if(task.MakeImageFile == true) {
                    QueueLength = CurrentJob.TargetCount + 1;
                } else {
                    QueueLength = CurrentJob.TargetCount;
                }
                FileHandles = new IntPtr[QueueLength];
            }

            for(int i = 0; i < this.CurrentJob.TargetCount; i++) {
                if(this.TotalBytesCompleted[i] != -1) {
                    uint Flags = 0;
                    int CreationDisposition = 3;  // OPEN_EXISTING
                    string TargetFileName;
                    // Bit-level and secure wipe tasks open the whole physical drive by its disk
                    // number. Reads bypass the cache, and writes also go straight through to the
                    // device.
                    if(task.TaskType == Job.TaskType.BitLevelCopy || task.TaskType == Job.TaskType.SecureWipe) {
                        if(Access == 0) {
                            Flags = 0x20000000;  // FILE_FLAG_NO_BUFFERING
                        } else if(Access == 1) {
                            Flags = 0x20000000 | 0x80000000;  // FILE_FLAG_NO_BUFFERING | FILE_FLAG_WRITE_THROUGH
                        }
                        TargetFileName = @"\\.\PhysicalDrive" + Volumes[this.CurrentJob.GetTarget(i).VolumeGUID].DiskNumber;
                    } else {
                        // For file copy, the target path is the source path with the task's Source
                        // part replaced by the target drive path. For example, with Source D:\ and
                        // drive F:\, D:\dir\a.txt becomes F:\dir\a.txt. Writes recreate the file
                        // with a subset of the source's attributes.
                        if(Access == 1) {
                            Flags = Native.GetFileAttrSubset(fn);
                            CreationDisposition = 2;  // CREATE_ALWAYS
                        }
                        TargetFileName = fn.Replace(Source, Volumes[this.CurrentJob.GetTarget(i).VolumeGUID].DrivePath);
                    }

                    IntPtr hDest;
                    if(Access == 0) {
                        hDest = Native.CreateFile(TargetFileName, 0x80000000, /* READ ACCESS */ 1, IntPtr.Zero, CreationDisposition, Flags, IntPtr.Zero);
                    } else {
                        hDest = Native.CreateFile(TargetFileName, 0x80000000 | 0x40000000, /* READ/W ACCESS */ 1 | 2, IntPtr.Zero, CreationDisposition, Flags, IntPtr.Zero);
                    }

                    FileHandles[i] = hDest;
                }
            }
            // The image file always takes the last slot. It is recreated in write mode and opened
            // as it stands for reading.
            if(task.MakeImageFile == true) {
                uint Flags = 0;
                int CreationDisposition = 3;  // OPEN_EXISTING
                if(Access == 1) {
                    CreationDisposition = 2;  // CREATE_ALWAYS
                }
                string TargetFileName = this.CurrentJob.GetTask(TaskNo).ImageFilePath;

                IntPtr hDest;
                if(Access == 0) {
                    hDest = Native.CreateFile(TargetFileName, 0x80000000, /* READ ACCESS */ 1, IntPtr.Zero, CreationDisposition, Flags, IntPtr.Zero);
                } else {
                    hDest = Native.CreateFile(TargetFileName, 0x80000000 | 0x40000000, /* READ/W ACCESS */ 1 | 2, IntPtr.Zero, CreationDisposition, Flags, IntPtr.Zero);
                }

                FileHandles[FileHandles.Length - 1] = hDest;
            }
        }
        /// <summary>
        /// Closes every non-zero handle. Only failed targets' entries are reset to zero, which
        /// keeps them empty because OpenFileHandles skips those targets. Other entries keep stale
        /// values until they are reopened. TotalBytesCompleted is indexed in step with the handles.
        /// </summary>
        private void CloseFileHandles(IntPtr[] FileHandles) {
            if(FileHandles == null) {
                return;
            }
            for(int i = 0; i < FileHandles.Length; i++) {
                if(FileHandles[i] != IntPtr.Zero) {
                    Native.CloseHandle(FileHandles[i]);
                }
                if(TotalBytesCompleted[i] == -1) {
                    FileHandles[i] = IntPtr.Zero;
                }
            }
        }
        /// <summary>
        /// Picks the worker body from the operation and passes each thread its target index. The
        /// image writer always runs StartWrite, at index TargetCount. Background threads do not
        /// keep the process alive on exit.
        /// </summary>
        private Thread[] StartThreads(OperationType op) {
            int QueueLength;
            if(CurrentJob.GetTask(CurrentTaskNo).MakeImageFile == true) {
                QueueLength = CurrentJob.TargetCount + 1;
            } else {
                QueueLength = CurrentJob.TargetCount;
            }
            Thread[] threads = new Thread[QueueLength];
            for(int i = 0; i < CurrentJob.TargetCount; i++) {
                if(op == OperationType.Write || op == OperationType.BitLevelWrite) {
                    threads[i] = new Thread(new ParameterizedThreadStart(this.StartWrite));
                } else if(op == OperationType.Verify || op == OperationType.BitLevelVerify) {
                    threads[i] = new Thread(new ParameterizedThreadStart(this.StartVerify));
                } else if(op == OperationType.SmartCopyWrite) {
                    threads[i] = new Thread(new ParameterizedThreadStart(this.StartSmartWrite));
                } else if(op == OperationType.SmartCopyVerify) {
                    threads[i] = new Thread(new ParameterizedThreadStart(this.StartSmartVerify));
                }
                threads[i].IsBackground = true;
                threads[i].Start(i);
            }
            if(CurrentJob.GetTask(CurrentTaskNo).MakeImageFile == true) {
                threads[QueueLength - 1] = new Thread(new ParameterizedThreadStart(this.StartWrite));
                threads[QueueLength - 1].IsBackground = true;
                threads[QueueLength - 1].Start(QueueLength - 1);
            }
            Logger.LogEntry("Starting " + QueueLength.ToString() + " write threads");
            return threads;
        }
        private void ThreadComplete() {
            lock(ThreadsRunningLock) {
                ThreadsRunning--;
            }
        }
        /// <summary>
        /// Joins the workers one at a time. It returns only when every thread in the array has
        /// ended.
        /// </summary>
        private void WaitForThreads(Thread[] Threads) {
            for(int i = 0; i < Threads.Length; i++) {
                Threads[i].Join();
            }
        }
        private bool GetGeometry(IntPtr hSource, out Native.DISK_GEOMETRY SourceDiskGeo) {
            if(Native.GetDiskGeometry(hSource, out SourceDiskGeo) == false) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns null when the target is at least as large as the source drive and has the same
        /// sector size. Otherwise it returns a message for the user. For example, 512-byte source
        /// sectors against 4096-byte target sectors give the alignment message.
        /// </summary>
        private string CheckGeometry(int TargetNo, IntPtr hDestDrive, out Native.DISK_GEOMETRY DestDriveGeo) {
            string message = null;
            USBVolume Volume = Volumes[CurrentJob.GetTarget(TargetNo).VolumeGUID];
            if(Native.GetDiskGeometry(hDestDrive, out DestDriveGeo) == true) {
                if(DestDriveGeo.DiskSize >= DiskGeo.DiskSize) {
                    if(DestDriveGeo.BytesPerSector != DiskGeo.BytesPerSector) {
                        message = "This drive was not aligned appropriately with the source drive. You can perform a copy to this drive only if it is the only target.";
                        Logger.LogEntry("* DRIVE NOT ALIGNED PROPERLY FOR DEVICE COPY (" + Volume.DrivePath + ") *");
                    }
                } else {
                    message = "This drive does not have enough total capacity.";
                    Logger.LogEntry("* DRIVE NOT LARGE ENOUGH (" + Volume.DrivePath + ") *");
                }
            } else {
                message = "Unable to read drive geometry information.";
                Logger.LogEntry("* CAN'T GET DRIVE GEOMETRY (" + Volume.DrivePath + ") *");
            }
            return message;
        }
        /// <summary>
        /// Sends IOCTL_DISK_UPDATE_PROPERTIES, which has no input or output buffer, and returns its
        /// result.
        /// </summary>
        private bool UpdateDrive(IntPtr hDrive) {
            int BytesReturned;
            return Native.DeviceIoControl(hDrive, 0x70140 /* IOCTL_DISK_UPDATE_PROPERTIES */, IntPtr.Zero, 0, IntPtr.Zero, 0, out BytesReturned, IntPtr.Zero);
        }
        /// <summary>
        /// The image writer's index is past the targets, so its text goes to the job instead of a
        /// volume. "Imaging (42.5%)" gives the status "Imaging " with a trailing space, and
        /// Convert.ToInt32 rounds 42.5 to the even value 42. Text without a percent is cut at "(".
        /// The job fields are assigned only when they change.
        /// </summary>
        private void UpdateStatus(int TargetNo, string Status) {
            if(TargetNo >= this.CurrentJob.TargetCount) {
                int progress = this.CurrentJob.Progress;
                string status = this.CurrentJob.Status;
                if(Status.Contains("%")) {
                    int intIndx = Status.IndexOf("(") + 1;
                    int intLen = Status.IndexOf("%") - intIndx;
                    progress = Convert.ToInt32(Convert.ToDecimal(Status.Substring(intIndx, intLen)));
                    status = Status.Substring(0, intIndx - 1);
                } else {
                    int intIndx = Status.IndexOf("(");
                    if(intIndx != -1) {
                        status = Status.Substring(0, intIndx);
                    } else {
                        status = Status;
                    }
                }
                if(this.CurrentJob.Progress != progress) {
                    this.CurrentJob.Progress = progress;
                }
                if(this.CurrentJob.Status != status) {
                    this.CurrentJob.Status = status;
                }
            } else {
                this.Volumes[CurrentJob.GetTarget(TargetNo).VolumeGUID].Status = Status;
            }
        }
        public string GetError() {
            return ErrorMessage;
        }
        /// <summary>
        /// BitLevelWrite turns into BitLevelVerify during a run when a file source is verified
        /// after writing.
        /// </summary>
        public OperationType CurrentOperation {
            get { return this.Operation; }
        }
        /// <summary>
        /// The order matters: OpenFileHandles maps even values to read and odd values to write.
        /// </summary>
        public enum OperationType {
            Verify,
            Write,
            BitLevelVerify,
            BitLevelWrite,
            SmartCopyVerify,
            SmartCopyWrite
        }
    }
}
