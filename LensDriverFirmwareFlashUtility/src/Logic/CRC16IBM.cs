namespace Lens_Driver_Firmware_Flash_Utility.Logic
{
    /// <summary>
    /// CRC-16/IBM (ARC): polynomial 0x8005 reflected as 0xA001, initial value 0, no final xor.
    /// </summary>
    public class CRC16IBM
    {
        private const ushort Polynomial = 0xA001;

        public ushort ComputeChecksum(byte[] bytes)
        {
            ushort crc = 0;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 1) != 0)
                        crc = (ushort)((crc >> 1) ^ Polynomial);
                    else
                        crc >>= 1;
                }
            }
            return crc;
        }
    }
}
