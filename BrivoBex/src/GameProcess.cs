using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace BrivoBex
{
    internal interface IForegroundSource
    {
        string Note { get; }
        GameProcess Read();
    }

    internal sealed class GameProcess
    {
        public int Id;
        public string Name, ImagePath;
        public long StartedUtcTicks;
        public IntPtr WindowHandle;

        public void Verify()
        {
            long started;
            string image;
            if (!ProcessList.Identify(Id, out started, out image) || started != StartedUtcTicks)
                throw new InvalidOperationException(Name + " foi fechado antes do início da captura.");
        }
    }

    internal static class ProcessList
    {
        public static bool Identify(int id, out long startedUtcTicks, out string imagePath)
        {
            startedUtcTicks = 0;
            imagePath = null;
            try
            {
                using (Process process = Process.GetProcessById(id))
                {
                    startedUtcTicks = process.StartTime.ToUniversalTime().Ticks;
                    imagePath = process.MainModule.FileName;
                    return !process.HasExited;
                }
            }
            // Gone (ArgumentException, InvalidOperationException) or refused (Win32Exception).
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            catch (Win32Exception) { }
            catch (NotSupportedException) { }
            return false;
        }

        public static List<int> Ids()
        {
            var ids = new List<int>();
            foreach (Process process in Process.GetProcesses())
                using (process) ids.Add(process.Id);
            return ids;
        }
    }
}
