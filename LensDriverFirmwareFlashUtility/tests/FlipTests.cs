/*
 * Checks that Flip.RegisterFlip leaves a flip.exe entry under the machine's App Paths key whose
 * Path value is Resources\Flip beneath the program's start-up folder. The old entry is deleted
 * first, so the assertion sees only what RegisterFlip wrote.
 */
using System.IO;
using System.Windows.Forms;
using Lens_Driver_Firmware_Flash_Utility.Logic;
using Microsoft.Win32;
using Xunit;

namespace Lens_Driver_Firmware_Flash_Utility.Tests
{
    public class FlipTests
    {
        private const string AppPaths = @"Software\Microsoft\Windows\CurrentVersion\App Paths";

        /// <summary>
        /// Mono's registry lacks the App Paths key that every Windows has; it keeps HKLM in
        /// lower-case folders.
        /// </summary>
        internal static void CreateAppPathsKey()
        {
            if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
                Directory.CreateDirectory("/etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/app paths");
        }

        [Fact]
        public void RegisterFlipWritesThePathOfTheBundledFlip()
        {
            CreateAppPathsKey();
            // Opening with true asks for write access, and the key must already exist, which
            // CreateAppPathsKey provides under Mono. Passing false lets the delete pass quietly
            // when no flip.exe entry exists.
            Registry.LocalMachine.OpenSubKey(AppPaths, true).DeleteSubKeyTree("flip.exe", false);

            Flip.RegisterFlip();

            using (var key = Registry.LocalMachine.OpenSubKey(AppPaths + @"\flip.exe"))
                Assert.Equal(Application.StartupPath + @"\Resources\Flip", key.GetValue("Path"));
        }
    }
}
