/*
 * Starts one companion executable from the launcher's own directory and holds a machine-wide named
 * mutex so a second concurrent launcher does nothing. The built-in target name is replaced by the
 * TargetAppName app setting when that setting is non-empty.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Launcher
{
    class Program
    {
        static void Main(string[] args)
        {
            string mutexName = @"Global\IxnoRioMutex";

            using (Mutex mutex = new Mutex(true, mutexName, out bool createdNew))
            {
                // Another launcher already holds the mutex, so this one exits with code 0.
                if (!createdNew)
                    return;

                string IDLAppName = "Daldedor.exe";

                string configured = ConfigurationManager.AppSettings["TargetAppName"];
                if (!string.IsNullOrEmpty(configured))
                    IDLAppName = configured;

                string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, IDLAppName);
                Console.WriteLine(exePath);
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true
                };

                try
                {
                    var proc = System.Diagnostics.Process.Start(psi);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    // A failed start prints the exception message and sets exit code 1 instead of
                    // throwing.
                    Environment.ExitCode = 1;
                }
            }
        }
    }
}
