using System;
using System.IO;
using Microsoft.VisualBasic.Devices;

namespace BrivoBex
{
    internal sealed class SystemSnapshot
    {
        public string DiskFree, DiskCaption, RamUsed, RamCaption;
        public double DiskPercent, RamPercent;

        public static SystemSnapshot Read()
        {
            var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
            var memory = new ComputerInfo();
            ulong total = memory.TotalPhysicalMemory, used = total - memory.AvailablePhysicalMemory;
            return new SystemSnapshot
            {
                DiskFree = Format.Bytes(drive.AvailableFreeSpace),
                DiskCaption = "livres de " + Format.Bytes(drive.TotalSize) + " no disco do sistema",
                DiskPercent = 100.0 * (drive.TotalSize - drive.TotalFreeSpace) / drive.TotalSize,
                RamUsed = Format.Bytes((long)used),
                RamCaption = "em uso de " + Format.Bytes((long)total) + " de memória",
                RamPercent = 100.0 * used / total
            };
        }
    }
}
