/*
 * Checks FirmwareManager directly, without a board. It covers which versions, types, lenses,
 * commands, modes and features are accepted, how firmware is described, when an upgrade is
 * suggested, how values convert to and from binary, how replies map to command types, and
 * CRC16IBM's check value.
 */
using Lens_Driver_Firmware_Flash_Utility.Dto;
using Lens_Driver_Firmware_Flash_Utility.Logic;
using Xunit;
using static Lens_Driver_Firmware_Flash_Utility.Logic.FirmwareManager;
using static Lens_Driver_Firmware_Flash_Utility.Logic.LensDriver;

namespace Lens_Driver_Firmware_Flash_Utility.Tests
{
    public class FirmwareManagerTests
    {
        /// <summary>
        /// Builds a manager for one board state. The revision is always 0, the lens defaults to AE,
        /// and compatibility mode is off unless asked for.
        /// </summary>
        private static FirmwareManager Manager(FirmwareTypeDescriptors type, int major, int minor, int build, string lens = "AE", bool compatibility = false)
        {
            var manager = new FirmwareManager();
            manager.ActiveFirmwareTypeDescriptor = type;
            manager.ActiveFirmwareVersion = new FirmwareVersion(major, minor, build, 0);
            manager.ActiveLensIdentification = lens;
            manager.SetCompatibilityMode(compatibility);
            return manager;
        }

        [Fact]
        public void StrictModeNeedsAnExactDefinitionAndCompatibilityModeTakesTheNewestBelow()
        {
            Assert.True(Manager(FirmwareTypeDescriptors.B, 1, 0, 0).IsFirmwareVersionAndTypeSupported());
            // Strict mode accepts only listed versions: B 1.0.0 is listed, B 1.5.0 is not, and A
            // 1.8.1451 misses the listed 1.8.1450 by one build.
            Assert.False(Manager(FirmwareTypeDescriptors.B, 1, 5, 0).IsFirmwareVersionAndTypeSupported());
            Assert.False(Manager(FirmwareTypeDescriptors.A, 1, 8, 1451).IsFirmwareVersionAndTypeSupported());

            var compatible = Manager(FirmwareTypeDescriptors.A, 1, 8, 9999, compatibility: true);
            Assert.True(compatible.IsFirmwareVersionAndTypeSupported());
            // In compatibility mode A 1.8.9999 takes the part text of A 1.8.1450 but keeps its own
            // version in the description. A 1.6.0 is still rejected.
            Assert.Equal("1.8.9999 (133899-00-A)", compatible.GetFirmwareDescription());
            Assert.False(Manager(FirmwareTypeDescriptors.A, 1, 6, 0, compatibility: true).IsFirmwareVersionAndTypeSupported());
        }

        [Fact]
        public void TheListedA13IsUnsupported()
        {
            // Only type A at 1.3 counts as unsupported; the same version on type B and a later A
            // do not.
            Assert.True(Manager(FirmwareTypeDescriptors.A, 1, 3, 0).IsFirmwareUnsupported());
            Assert.False(Manager(FirmwareTypeDescriptors.B, 1, 3, 0).IsFirmwareUnsupported());
            Assert.False(Manager(FirmwareTypeDescriptors.A, 1, 7, 0).IsFirmwareUnsupported());
        }

        [Fact]
        public void LegacyATypesLackPositionAndIdentityCommands()
        {
            var legacy = Manager(FirmwareTypeDescriptors.A, 1, 8, 1450);
            // Legacy A 1.8.1450 lacks the type and actual-position commands but keeps GetCurrent.
            Assert.False(legacy.IsCommandSupported(CommandTypes.GetFirmwareType));
            Assert.False(legacy.IsCommandSupported(CommandTypes.GetActualPosition));
            Assert.True(legacy.IsCommandSupported(CommandTypes.GetCurrent));

            var a19 = Manager(FirmwareTypeDescriptors.A, 1, 9, 1669);
            Assert.True(a19.IsCommandSupported(CommandTypes.GetFirmwarePartNumber));
            Assert.False(a19.IsCommandSupported(CommandTypes.SetDesiredPosition));
            Assert.True(Manager(FirmwareTypeDescriptors.B, 1, 0, 0).IsCommandSupported(CommandTypes.SetDesiredPosition));
            // B 1.5.0 has no definition and does not even report GetCurrent as supported.
            Assert.False(Manager(FirmwareTypeDescriptors.B, 1, 5, 0).IsCommandSupported(CommandTypes.GetCurrent));
        }

        [Fact]
        public void FocalPowerModeIsBlockedByEachLensError()
        {
            var manager = Manager(FirmwareTypeDescriptors.A, 1, 9, 1669);
            Assert.True(manager.IsOperationModeSupportedByFirmwareAndLens(OperationModes.FocalPower));
            // Each single error bit (1, 2 and 4) blocks focal power once the lens is considered.
            // The firmware alone still allows focal power, and Current mode stays available.
            foreach (byte errorByte in new byte[] { 1, 2, 4 })
            {
                manager.SetErrorByte(errorByte);
                Assert.False(manager.IsOperationModeSupportedByFirmwareAndLens(OperationModes.FocalPower));
                Assert.True(manager.IsOperationModeSupportedByFirmware(OperationModes.FocalPower));
                Assert.True(manager.IsOperationModeSupportedByFirmwareAndLens(OperationModes.Current));
            }
            // 8 sets bit 3, which no descriptor names, so it blocks nothing and yields no text.
            manager.SetErrorByte(8);
            Assert.True(manager.IsOperationModeSupportedByFirmwareAndLens(OperationModes.FocalPower));
            Assert.Equal("", manager.GetHardwareErrorString());
            // 5 sets bits 0 and 2, giving two lines in descriptor order.
            manager.SetErrorByte(5);
            Assert.Equal(new[] { "Focal length inversion", "No or faulty lens EEPROM" }, manager.GetHardwareErrorString().Split('\n'));
        }

        [Fact]
        public void PositionControlNeedsAPositionReadingAndLensCommunication()
        {
            var manager = Manager(FirmwareTypeDescriptors.B, 1, 0, 0, "AF");
            // Type B 1.0.0 offers position control only once a position value is available. A lens
            // communication error (bit 1) withdraws it again, and A 1.9.1669 lacks it in firmware.
            Assert.False(manager.IsOperationModeSupportedByFirmwareAndLens(OperationModes.PositionControlled));
            manager.SetLensValueAvailableState(LensValues.Position, true);
            Assert.True(manager.IsOperationModeSupportedByFirmwareAndLens(OperationModes.PositionControlled));
            manager.SetErrorByte(2);
            Assert.False(manager.IsOperationModeSupportedByFirmwareAndLens(OperationModes.PositionControlled));
            Assert.False(Manager(FirmwareTypeDescriptors.A, 1, 9, 1669).IsOperationModeSupportedByFirmware(OperationModes.PositionControlled));
        }

        [Fact]
        public void FeaturesNeedAListedLens()
        {
            var manager = Manager(FirmwareTypeDescriptors.A, 1, 9, 1669);
            Assert.True(manager.IsFeatureSupported(Features.LegacyDriftCompensation));
            Assert.True(manager.IsLensTypeCompatible());
            manager.ActiveLensIdentification = "AF";
            Assert.False(manager.IsFeatureSupported(Features.LegacyDriftCompensation));
            Assert.False(manager.IsLensTypeCompatible());

            var b = Manager(FirmwareTypeDescriptors.B, 1, 0, 0, "AF");
            Assert.True(b.IsFeatureSupported(Features.DoubleStageDriftCompensation));
            Assert.False(b.IsFeatureSupported(Features.LegacyDriftCompensation));
        }

        [Fact]
        public void AnUpgradeIsSuggestedOnlyWhenANewerDefinitionOfTheSameTypeExists()
        {
            Assert.True(Manager(FirmwareTypeDescriptors.A, 1, 7, 0).SuggestFirmwareUpgrade());
            Assert.False(Manager(FirmwareTypeDescriptors.B, 1, 0, 0).SuggestFirmwareUpgrade());
            Assert.False(Manager(FirmwareTypeDescriptors.F, 1, 9, 0, "AN").SuggestFirmwareUpgrade());
            Assert.False(Manager(FirmwareTypeDescriptors.B, 1, 5, 0).SuggestFirmwareUpgrade());
        }

        [Fact]
        public void DescriptionsAreLegacyTextOrBuiltFromTheBoardsValues()
        {
            Assert.Equal("1.8.1450 (133899-00-A)", Manager(FirmwareTypeDescriptors.A, 1, 8, 1450).GetFirmwareDescription());

            var built = Manager(FirmwareTypeDescriptors.B, 1, 0, 0);
            built.ActiveFirmwarePartNumber = 140123;
            built.ActiveFirmwareBranch = "02";
            Assert.Equal("1.0.0 (140123-02-B)", built.GetFirmwareDescription());
            // With no part number or branch set, the built text shows 0 and an empty branch.
            Assert.Equal("1.5.0 (0--B)", Manager(FirmwareTypeDescriptors.B, 1, 5, 0).GetFirmwareDescription());
        }

        [Fact]
        public void CurrentIsScaledByMaxCurrentAndClamped()
        {
            var manager = new FirmwareManager { FirmwareMaxCurrent = 25000 };
            // The numbers fit 4095 counts spanning 250.0 when FirmwareMaxCurrent is 25000. 2048
            // gives 2048 × 250 / 4095 ≈ 125.03, and -5000 is clamped to -4095, giving -250.
            Assert.Equal(125.03, manager.ConvertBinaryToCurrent(2048), 2);
            Assert.Equal(-250.0, manager.ConvertBinaryToCurrent(-5000), 6);
            Assert.Equal(2048, manager.ConvertCurrentToBinary(125.04));
            // Conversion to binary truncates: 125.03 gives 2047.99 and so 2047, and -300 is
            // clamped to -4095.
            Assert.Equal(2047, manager.ConvertCurrentToBinary(125.03));
            Assert.Equal(-4095, manager.ConvertCurrentToBinary(-300.0));
        }

        [Fact]
        public void TemperatureKeepsItsSign()
        {
            var manager = new FirmwareManager();
            Assert.Equal(400, manager.ConvertTemperatureToBinary(25.0));
            // 16 counts per degree: 25.0 gives 400, and -1.0 gives 8176, which is 8192 − 16.
            Assert.Equal(8176, manager.ConvertTemperatureToBinary(-1.0));
            Assert.Equal(25.0, manager.ConvertBinaryToTemperature(400));
            // Both 4080 (4096 − 16) and 8176 (8192 − 16) read back as -1.0.
            Assert.Equal(-1.0, manager.ConvertBinaryToTemperature(4080));
            Assert.Equal(-1.0, manager.ConvertBinaryToTemperature(8176));
        }

        [Fact]
        public void DioptersHaveAnOffsetOnlyOnATypes()
        {
            var a = Manager(FirmwareTypeDescriptors.A, 1, 8, 1450);
            Assert.Equal(-5.0, a.ConvertBinaryToDiopters(0));
            // Type A uses 200 counts per diopter with a 5 diopter offset. 2000 / 200 − 5 = 5.0,
            // and 1.2345 gives (1.2345 + 5) × 200 = 1246.9, truncated to 1246.
            Assert.Equal(5.0, a.ConvertBinaryToDiopters(2000));
            Assert.Equal(1246, a.ConvertDioptersToBinary(1.2345));

            var b = Manager(FirmwareTypeDescriptors.B, 1, 0, 0);
            // Type B uses the same scale without the offset: 2000 gives 10.0, and -2.0 gives -400.
            Assert.Equal(10.0, b.ConvertBinaryToDiopters(2000));
            Assert.Equal(-400, b.ConvertDioptersToBinary(-2.0));
        }

        [Fact]
        public void FrequencyIsInThousandthsAndNeverZero()
        {
            var manager = new FirmwareManager();
            Assert.Equal(2500, manager.ConvertFrequencyToBinary(2.5));
            // 0.0004 would be 0.4 counts and -3.0 would be negative, and both are raised to 1.
            Assert.Equal(1, manager.ConvertFrequencyToBinary(0.0004));
            Assert.Equal(1, manager.ConvertFrequencyToBinary(-3.0));
            Assert.Equal(2.5, manager.ConvertBinaryToFrequency(2500));
        }

        [Fact]
        public void FindCommandTypeNamesEachReplyAndNoneForAnUnknownOne()
        {
            System.Func<string, CommandTypes> find = reply =>
                CommandTypes.FindCommandType(new System.Collections.Generic.List<byte>(System.Text.Encoding.ASCII.GetBytes(reply + "\r\n")));
            // Assert.Same expects the lookup to return the shared CommandTypes instances
            // themselves, and null for an unmatched reply.
            Assert.Same(CommandTypes.SetCurrentMode, find("MDA\x10\x20"));
            Assert.Same(CommandTypes.GetCurrent, find("A\x01\x02\x10\x20"));
            Assert.Same(CommandTypes.GetFocalPower, find("PD\x01\x02\x10\x20"));
            Assert.Same(CommandTypes.ErrorCommand, find("E\x03\x10\x20"));
            Assert.Null(find("zz"));
        }

        [Fact]
        public void Crc16IbmHasItsCheckValue()
        {
            // 0xBB3D is the standard CRC-16/ARC check value over the ASCII digits 123456789.
            Assert.Equal(0xBB3D, new CRC16IBM().ComputeChecksum(System.Text.Encoding.ASCII.GetBytes("123456789")));
        }
    }
}
