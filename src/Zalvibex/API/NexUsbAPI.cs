/*
 * Declares the controller kinds, the vendor, product and serial strings that describe a drive, and
 * the write-protect options, as data types with no behaviour.
 */
using Microsoft.Win32.SafeHandles;

namespace Zalvibex.API
{
    //device types
    public enum ControllerType { CT1001, CT3001, CT2001, CTSD, Unsupported }

    //device info
    public struct DRIVE_INFO
    {
        public string Vid;
        public string Pid;
        public string ScsiVendorName;
        public string ScsiProductName;
        public string UsbVendorName;
        public string UsbProductName;
        public string SerialNumber;
    }

    public enum WPOption { V1Only, V2Only, AllVolumes, None }
}
