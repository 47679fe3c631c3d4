using System;
using System.Collections.Generic;

namespace Lens_Driver_Firmware_Flash_Utility.Logic
{
    /// <summary>
    /// The board's error byte: each descriptor is one bit, bit 0 upward in the enum's order.
    /// </summary>
    public class HardwareErrors
    {
        public enum ErrorDescriptor
        {
            FocalLengthInversion,
            LensCommunicationError,
            NoOrFaultyEEPROM
        }

        private static readonly Dictionary<ErrorDescriptor, string> _errorTexts = new Dictionary<ErrorDescriptor, string>
        {
            { ErrorDescriptor.FocalLengthInversion, "Focal length inversion" },
            { ErrorDescriptor.LensCommunicationError, "Lens communication error" },
            { ErrorDescriptor.NoOrFaultyEEPROM, "No or faulty lens EEPROM" }
        };

        private byte _errorByte;

        public HardwareErrors(byte errorByte)
        {
            _errorByte = errorByte;
        }

        public void SetErrorByte(byte errorByte)
        {
            _errorByte = errorByte;
        }

        public bool GetErrorStatus(ErrorDescriptor errorDescriptor)
        {
            return (_errorByte & (1 << (int)errorDescriptor)) != 0;
        }

        /// <summary>
        /// One line for each error that is set; empty when there is none.
        /// </summary>
        public string GetErrorString()
        {
            var lines = new List<string>();
            foreach (var error in _errorTexts)
            {
                if (GetErrorStatus(error.Key))
                    lines.Add(error.Value);
            }
            return string.Join(Environment.NewLine, lines);
        }
    }
}
