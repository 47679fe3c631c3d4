/*
 * Starts a Python script as a child process for one test and exposes what it prints. The first
 * line becomes Link, and a background thread collects every later line into a locked list. Lines
 * takes a snapshot of that list, and Received polls it. Dispose terminates the script if it is
 * still running. RunProgram separately runs the utility's own assembly under Mono and returns all
 * of its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Lens_Driver_Firmware_Flash_Utility.Logic;

namespace Lens_Driver_Firmware_Flash_Utility.Tests
{
    /// <summary>
    /// Runs stubs/lens_driver_board.py for one test and collects the lines it prints.
    /// </summary>
    internal sealed class StandInBoard : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public string Link { get; private set; }

        public StandInBoard(string arguments = "")
        {
            var script = Path.Combine(FindRoot(), "stubs", "lens_driver_board.py");
            _process = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // This read blocks until the script prints its first line. The reader thread starts
            // only after it, so that line never appears in Lines.
            Link = _process.StandardOutput.ReadLine();
            // The thread is a background thread, so it cannot keep the test host alive. It stops
            // when the output stream closes.
            new Thread(() =>
            {
                string line;
                while ((line = _process.StandardOutput.ReadLine()) != null)
                    lock (_lines) _lines.Add(line);
            }) { IsBackground = true }.Start();
        }

        public string[] Lines
        {
            get { lock (_lines) return _lines.ToArray(); }
        }

        /// <summary>
        /// Waits, running the WinForms message loop, until the board has printed a line that
        /// starts with the text.
        /// </summary>
        public bool Received(string start)
        {
            // Checks every 20 ms for up to 3000 ms, which is about 150 checks. DoEvents lets the
            // form code under test handle its messages while this waits.
            for (var waited = 0; waited < 3000; waited += 20)
            {
                if (Lines.Any(line => line.StartsWith(start))) return true;
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(20);
            }
            return false;
        }

        public bool HasExited
        {
            get { return _process.WaitForExit(3000); }
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // Sends SIGTERM through the kill command, then gives the script up to 3000 ms to
                // exit.
                Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
                _process.WaitForExit(3000);
            }
        }

        /// <summary>
        /// Starts the flash utility as a user does and returns what it printed.
        /// </summary>
        public static string RunProgram(string arguments = "")
        {
            FlipTests.CreateAppPathsKey();
            var exe = typeof(LensDriver).Assembly.Location;
            using (var program = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            }))
            {
                // The whole output is read before WaitForExit, so the child cannot stall on a full
                // pipe while the test waits for it.
                var output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }
        }

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the test binaries' folder towards the root until a folder contains
            // stubs.
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs")))
                folder = folder.Parent;
            return folder.FullName;
        }
    }
}
