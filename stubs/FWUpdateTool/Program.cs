// Stand-in for the maker's flashing tool (FWUpdateTool.exe), which can't be had. It flashes
// nothing: it creates the shared-memory block that RalraDex follows, steps the progress from 0 to
// 100 over a few seconds, and reports success when Config\Default.ini beside it names a serial
// number in SERIALBEGIN, failure when it is empty. The maker's package replaces it.
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

namespace FWUpdateTool
{
    internal static class Program
    {
        // The block RalraDex opens (MainPage.memoryMapFile): lProgress at offset 0, lResult at 4.
        private const string memoryMapFile = @"Global\SM2320MPTool-EA724369-15AB-49CB-BDD9-D824E44EC995";

        private static void Main(string[] args)
        {
            string serial = ReadSerialBegin(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "Default.ini"));
            using (MemoryMappedFile mmf = MemoryMappedFile.CreateNew(memoryMapFile, 8))
            using (MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor(0, 8))
            {
                for (int progress = 0; progress < 100; progress += 10)
                {
                    accessor.Write(0, progress);
                    Thread.Sleep(500);
                }
                // The result is in place before the progress reads 100.
                accessor.Write(4, serial.Length > 0 ? 0 : 1);
                accessor.Write(0, 100);
                // RalraDex reads the block once a second; keep it open until it has.
                Thread.Sleep(3000);
            }
        }

        private static string ReadSerialBegin(string iniPath)
        {
            bool inSection = false;
            foreach (string rawLine in File.ReadAllLines(iniPath))
            {
                string line = rawLine.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("["))
                {
                    inSection = line.Equals("[TESTPROCEDURE]", StringComparison.OrdinalIgnoreCase);
                }
                else if (inSection && eq > 0 && line.Substring(0, eq).Trim().Equals("SERIALBEGIN", StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return string.Empty;
        }
    }
}
