using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Zalvibex
{
    /// <summary>
    /// Windows file and disk I/O (kernel32.dll) that the copy engine uses on files and physical
    /// drives.
    /// </summary>
    class Native
    {
        public enum EMoveMethod : uint { Begin = 0, Current = 1, End = 2 }

        /// <summary>
        /// Laid out as Windows' DISK_GEOMETRY: a 64-bit cylinder count, then the media type and
        /// three 32-bit counts.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DISK_GEOMETRY
        {
            public long Cylinders;
            public int MediaType;
            public int TracksPerCylinder;
            public int SectorsPerTrack;
            public int BytesPerSector;

            public long DiskSize
            {
                get { return Cylinders * TracksPerCylinder * SectorsPerTrack * BytesPerSector; }
            }
        }

        private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY = 0x70000;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, int dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool ReadFile(IntPtr hFile, IntPtr lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool WriteFile(IntPtr hFile, IntPtr lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, int lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint SetFilePointer(IntPtr hFile, int lDistanceToMove, IntPtr lpDistanceToMoveHigh, EMoveMethod dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFilePointerEx(IntPtr hFile, long liDistanceToMove, out long lpNewFilePointer, EMoveMethod dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, IntPtr lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, IntPtr lpInBuffer, int nInBufferSize, out DISK_GEOMETRY lpOutBuffer, int nOutBufferSize, out int lpBytesReturned, IntPtr lpOverlapped);

        public static int GetLastError()
        {
            return Marshal.GetLastWin32Error();
        }

        public static string GetErrorMessage(int code)
        {
            return new Win32Exception(code).Message;
        }

        public static bool GetDiskGeometry(IntPtr hDrive, out DISK_GEOMETRY Geometry)
        {
            int BytesReturned;
            return DeviceIoControl(hDrive, IOCTL_DISK_GET_DRIVE_GEOMETRY, IntPtr.Zero, 0, out Geometry, Marshal.SizeOf(typeof(DISK_GEOMETRY)), out BytesReturned, IntPtr.Zero);
        }

        /// <summary>
        /// Moves the file pointer by Distance bytes from where it stands.
        /// </summary>
        public static bool MoveFilePointer(IntPtr hFile, long Distance)
        {
            long NewPosition;
            return SetFilePointerEx(hFile, Distance, out NewPosition, EMoveMethod.Current);
        }

        /// <summary>
        /// The source file's hidden, system and archive attributes, which CreateFile takes as
        /// flags. Read-only is left out, or a second copy over the target could not be written.
        /// </summary>
        public static uint GetFileAttrSubset(string Path)
        {
            return (uint)(File.GetAttributes(Path) & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive));
        }
    }
}
