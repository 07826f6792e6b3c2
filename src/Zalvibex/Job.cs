using System;
using System.Collections.Generic;

namespace Zalvibex
{
    /// <summary>
    /// A copy job: the target drives and the tasks run on them. Progress and Status follow the
    /// image file while one is written.
    /// </summary>
    class Job
    {
        public enum TaskType { FileCopy, BitLevelCopy, SecureWipe }

        private List<Target> Targets = new List<Target>();
        private List<Task> Tasks = new List<Task>();

        public bool CopyVerify;
        public int Progress;
        public string Status;

        public int TargetCount
        {
            get { return Targets.Count; }
        }

        public void AddTarget(Target t)
        {
            Targets.Add(t);
        }

        public Target GetTarget(int i)
        {
            return Targets[i];
        }

        /// <summary>
        /// The later targets move down one place.
        /// </summary>
        public void RemoveTarget(int i)
        {
            Targets.RemoveAt(i);
        }

        public void AddTask(Task t)
        {
            Tasks.Add(t);
        }

        public Task GetTask(int i)
        {
            return Tasks[i];
        }
    }

    class Task
    {
        public Job.TaskType TaskType;
        /// <summary>
        /// A drive or image path for a bit-level copy; for a file copy, the folder that each
        /// target's DrivePath takes the place of.
        /// </summary>
        public string Source;
        public object Properties;
        public bool MakeImageFile;
        public string ImageFilePath;
        /// <summary>
        /// Zero or less copies the whole source.
        /// </summary>
        public long MaxBytesToCopy;
    }

    class BitLevelCopyProperties
    {
        /// <summary>
        /// The erase passes run in this order, from the one a task starts at.
        /// </summary>
        public enum DataSourceType { File, Zeros, Ones, Random }

        public DataSourceType DataSource;
    }
}
