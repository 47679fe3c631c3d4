/*
 * Lists the serial ports of attached devices whose name contains a given text. On Windows it asks
 * WMI for every Plug and Play device name and keeps the trailing COM port. Where WMI throws
 * NotImplementedException, it returns the matching by-id paths instead, and an empty list if that
 * directory is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace Lens_Driver_Firmware_Flash_Utility.Logic
{
    /// <summary>
    /// Finds the serial ports of the devices whose Device Manager name contains a friendly name.
    /// </summary>
    public static class DeviceManager
    {
        public static List<string> DetectComDevice(string friendlyName)
        {
            try
            {
                var ports = new List<string>();
                using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity"))
                {
                    foreach (ManagementBaseObject device in searcher.Get())
                    {
                        var name = device["Name"] as string;
                        if (name == null || !name.Contains(friendlyName)) continue;
                        // Only names ending in a port in parentheses count, so "Lens Driver
                        // (COM5)" gives COM5. A matching device without that suffix is skipped.
                        var port = Regex.Match(name, @"\((COM\d+)\)$");
                        if (port.Success) ports.Add(port.Groups[1].Value);
                    }
                }
                return ports;
            }
            catch (NotImplementedException)
            {
                // No WMI (Mono on Linux): udev names USB serial devices in /dev/serial/by-id.
                const string byId = "/dev/serial/by-id";
                if (!Directory.Exists(byId)) return new List<string>();
                // Returns full paths rather than port names, sorted by path. Spaces in
                // friendlyName become underscores, so "Lens Driver" matches Lens_Driver.
                return Directory.GetFileSystemEntries(byId)
                    .Where(path => Path.GetFileName(path).Contains(friendlyName.Replace(' ', '_')))
                    .OrderBy(path => path)
                    .ToList();
            }
        }
    }
}
