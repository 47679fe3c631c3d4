// ReSharper disable UnusedMember.Global
// ReSharper disable UnusedParameter.Local

using System;
using System.Windows.Forms;
using System.Linq;
using System.Data;
using System.IO;
using System.Timers;
using Lens_Driver_Firmware_Flash_Utility.Logic;

namespace Lens_Driver_Firmware_Flash_Utility
{
    namespace Logic
    {
        /// <summary>
        /// Makes sure the App Paths registry entry for flip.exe exists and points at a Flip folder
        /// under the application's startup directory.
        /// </summary>
        public static class Flip
        {
            public static void RegisterFlip()
            {
                try
                {
                    // Each key is opened with write access so subkeys and values can be created
                    // below it; without rights to write the machine hive, an exception is raised
                    // and caught below.
                    var registryKey = Microsoft.Win32.Registry.LocalMachine
                        .OpenSubKey(@"Software", true)
                        .OpenSubKey(@"Microsoft", true)
                        .OpenSubKey(@"Windows", true)
                        .OpenSubKey(@"CurrentVersion", true)
                        .OpenSubKey(@"App Paths", true);
                    var subKeys = registryKey.GetSubKeyNames();
                    // The subkey is created only when missing, so an existing entry keeps its
                    // other values.
                    if (!subKeys.Contains("flip.exe"))
                    {
                        registryKey.CreateSubKey("flip.exe");
                    }

                    registryKey = registryKey.OpenSubKey("flip.exe", true);
                    var pathValues = registryKey.GetValueNames();
                    // An existing Path is kept while its directory exists; only a missing or stale
                    // one is replaced. For example, a Path naming a deleted folder is rewritten to
                    // StartupPath\Resources\Flip.
                    if (pathValues.Contains("Path"))
                    {
                        var path = registryKey.GetValue("Path").ToString();
                        if (!Directory.Exists(path))
                        {
                            registryKey.SetValue("Path", Application.StartupPath + @"\Resources\Flip");
                        }
                    }
                    else
                    {
                        registryKey.SetValue("Path", Application.StartupPath + @"\Resources\Flip");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a null key from a missing OpenSubKey step, is only
                    // shown in a message box, and the caller carries on.
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Carries one lens driver event: its type and an optional text, empty by default.
        /// </summary>
        public class LensDriverMessageEventArgs : EventArgs
        {
            public readonly LensDriver.EventType MessageType;

            public readonly string Message;

            public LensDriverMessageEventArgs(LensDriver.EventType newMessageType, string message = "")
            {
                MessageType = newMessageType;
                Message = message;
            }
        }

        public delegate void LensDriverMessageEventHandler(object sender, LensDriverMessageEventArgs e);
    }

    static class Program
    {
        /// <summary>
        /// Connects to the lens driver board, prints its identity and either closes the port or,
        /// with --dfu, resets the board into boot mode for flashing. Unsupported firmware only
        /// closes the port.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Registry setup runs first, and its failures don't stop the rest of Main.
            Flip.RegisterFlip();

            var lensDriver = new LensDriver("Lens Driver");
            // Each event is printed to the console as its type followed by its text.
            lensDriver.Message += (sender, e) => Console.WriteLine(e.MessageType + " " + e.Message);
            // Passing --compatibility as an exact argument sets the second Initialize argument to
            // true.
            lensDriver.Initialize(LensDriver.OperationModes.Current, args.Contains("--compatibility"));

            if (lensDriver.firmwareManager.IsFirmwareVersionAndTypeSupported())
            {
                Console.WriteLine("Driver serial number: " + lensDriver.LensDriverSerialNumber);
                Console.WriteLine("Firmware: " + lensDriver.firmwareManager.GetFirmwareDescription());
                if (args.Contains("--dfu"))
                {
                    lensDriver.EnableDFUMode();
                    lensDriver.LowLevelDeinitialize();
                }
                else
                {
                    lensDriver.Deinitialize();
                }
            }
            else
            {
                lensDriver.LowLevelDeinitialize();
            }
        }
    }
}
