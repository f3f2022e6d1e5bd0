/*
 * Runs the Launcher assembly in two ways. The first copies the executable, runs it under mono with
 * a config that names a shell script, and checks that it prints and starts that program. The
 * second invokes its non-public static Main by reflection while the named mutex is held, and
 * checks that it starts nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace DepthTransformer.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// Location gives the loaded assembly's file, which the first test copies into a fresh temp
        /// folder.
        /// </summary>
        private static readonly Assembly launcher = Assembly.Load("Launcher");

        [Fact]
        public void StartsTheProgramThatTargetAppNameNames()
        {
            // A copy of Launcher.exe with its own config, naming a script that leaves a mark.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string exe = Path.Combine(folder, "Launcher.exe");
            File.Copy(launcher.Location, exe);
            // A .config file named after the exe is that copy's application config, so
            // TargetAppName reads mark.sh.
            File.WriteAllText(exe + ".config",
                "<configuration><appSettings><add key=\"TargetAppName\" value=\"mark.sh\" /></appSettings></configuration>");
            string script = Path.Combine(folder, "mark.sh");
            string mark = Path.Combine(folder, "mark.txt");
            File.WriteAllText(script, "#!/bin/sh\necho started > '" + mark + "'\n");
            // chmod makes the script executable so it can be started as a program.
            Process.Start("chmod", "+x " + script).WaitForExit();

            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains(script, output);
            }
            // The script runs in its own process, so its mark can appear after Launcher exits.
            // This polls for up to about 10 s (100 × 100 ms).
            for (int i = 0; i < 100 && !File.Exists(mark); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(mark));
        }

        [Fact]
        public void ReturnsWithoutStartingWhileTheMutexIsHeld()
        {
            MethodInfo main = launcher.GetType("Launcher.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            var output = new StringWriter();
            TextWriter previous = Console.Out;
            // initiallyOwned true makes this thread hold the mutex while Main runs.
            using (var mutex = new Mutex(true, @"Global\IxnoRioMutex"))
            {
                Console.SetOut(output);
                try
                {
                    // Mono's named mutexes are per process, so Main runs on another thread.
                    var thread = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
                    thread.Start();
                    // The 10 s Join timeout turns a Main that blocks instead of returning into a
                    // test failure.
                    Assert.True(thread.Join(10000));
                }
                finally
                {
                    Console.SetOut(previous);
                }
                mutex.ReleaseMutex();
            }
            // Main prints the path of the program it starts, so nothing printed means nothing started.
            Assert.DoesNotContain("Daldedor.exe", output.ToString());
        }
    }
}
