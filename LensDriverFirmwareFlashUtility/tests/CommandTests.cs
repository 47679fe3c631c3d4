/*
 * Drives a LensDriver connected to a StandInBoard and checks both the driver's fields and events
 * and the lines the board recorded. Some commands take effect as soon as the call returns. Queued
 * setters and periodic readings only run while the WinForms message loop is pumped, so tests call
 * Pump between sending and checking. Each test builds its own board and driver through Connect,
 * and Dispose tears them down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Lens_Driver_Firmware_Flash_Utility.Logic;
using Xunit;
using static Lens_Driver_Firmware_Flash_Utility.Logic.LensDriver;

namespace Lens_Driver_Firmware_Flash_Utility.Tests
{
    /// <summary>
    /// LensDriver's commands, job queue and background readings against the stand-in board.
    /// </summary>
    public sealed class CommandTests : IDisposable
    {
        private StandInBoard _board;
        private LensDriver _driver;
        private readonly List<LensDriverMessageEventArgs> _events = new List<LensDriverMessageEventArgs>();

        private void Connect(string boardArguments = "--type B --version 1.0.0.0 --lens-serial AF000001")
        {
            _board = new StandInBoard(boardArguments);
            _driver = new LensDriver("Lens Driver");
            // The handler is attached before Initialize so that events raised while connecting are
            // collected too.
            _driver.Message += (sender, e) => _events.Add(e);
            _driver.Initialize(OperationModes.Current);
            Assert.True(_driver.linkEstablished);
        }

        /// <summary>
        /// Runs the WinForms message loop, and with it the job timer, for a while.
        /// </summary>
        private static void Pump(int milliseconds = 300)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
                // The short sleep keeps the loop from spinning at full speed between timer ticks.
                Thread.Sleep(5);
            }
        }

        private bool Raised(EventType type)
        {
            return _events.Any(e => e.MessageType == type);
        }

        public void Dispose()
        {
            // These are null-conditional because a test may fail inside Connect before both fields
            // are assigned. The driver is released before its board is disposed.
            _driver?.LowLevelDeinitialize();
            _board?.Dispose();
        }

        [Fact]
        public void SignalAndFocalPowerModesReachTheBoard()
        {
            Connect();
            var modes = new Dictionary<OperationModes, string>
            {
                { OperationModes.Sinusoidal, "MwSA" }, { OperationModes.Triangular, "MwTA" },
                { OperationModes.Rectangular, "MwQA" }, { OperationModes.Analog, "MwAA" },
                { OperationModes.FocalPower, "MwCA" }, { OperationModes.Current, "MwDA" }
            };
            foreach (var mode in modes)
            {
                _driver.SendSetOperationModeCommand(mode.Key);
                Assert.Equal(mode.Key, _driver.operationMode);
                Assert.True(_board.Received(mode.Value));
            }
            Assert.Equal(1200, _driver.upperFocalPowerLimit);
            Assert.Equal(-600, _driver.lowerFocalPowerLimit);
        }

        [Fact]
        public void FocalPowerModeFallsBackToCurrentOnALensError()
        {
            // Error byte 4 sets bit 2, which HardwareErrors names as no or faulty lens EEPROM, so
            // the lens check refuses focal power mode.
            Connect("--type B --version 1.0.0.0 --lens-serial AF000001 --error-byte 4");
            _driver.SendSetOperationModeCommand(OperationModes.FocalPower);

            var error = _events.Single(e => e.MessageType == EventType.FocalPowerLimitsError);
            Assert.Equal("No or faulty lens EEPROM", error.Message);
            Assert.Equal(OperationModes.Current, _driver.operationMode);
            // There are two MwDA lines: one from Initialize in Current mode and one from the
            // fall-back after the refused focal power request.
            Assert.Equal(2, _board.Lines.Count(line => line.StartsWith("MwDA")));
        }

        [Fact]
        public void PositionControlledModeIsOfferedOnceAPositionWasRead()
        {
            Connect();
            // Right after connecting no lens position has been read yet, so the request is refused
            // and the mode stays Current.
            _driver.SendSetOperationModeCommand(OperationModes.PositionControlled);
            Assert.Equal(OperationModes.Current, _driver.operationMode);

            Pump();
            _driver.SendSetOperationModeCommand(OperationModes.PositionControlled);

            Assert.Equal(OperationModes.PositionControlled, _driver.operationMode);
            Assert.Equal(1024, _driver.upperPositionLimit);
            Assert.True(_board.Received("PrHA"));
        }

        [Fact]
        public void CurrentIsQueuedToTheBoardAndReadBackClamped()
        {
            Connect();
            _driver.SendSetCurrentCommand(300);
            // Set commands are queued, so the board only receives them once the timer runs. 300
            // appears as 012c, its hex value.
            Pump(100);
            Assert.True(_board.Received("Aw 012c crc ok"));
            _driver.SendGetCurrentCommand();
            Assert.Equal(300, _driver.current);

            // A value above the range is expected back as 4095, the largest 12-bit value.
            _driver.SendSetCurrentCommand(5000);
            Pump(100);
            _driver.SendGetCurrentCommand();
            Assert.Equal(4095, _driver.current);
        }

        [Fact]
        public void FocalPowerFrequencyAndSwingLimitsReachTheBoard()
        {
            Connect();
            _driver.SendSetFocalPowerCommand(300);
            _driver.SendSetFrequencyCommand(2500);
            _driver.SendSetSignalCurrentCommand(500, LimitType.Upper);
            _driver.SendSetSignalCurrentCommand(-500, LimitType.Lower);
            Pump(200);
            _driver.SendGetFocalPowerCommand();

            Assert.Equal(300, _driver.focalPower);
            // Most payloads hold the value in hex in the upper 16 bits: 300 is 012c, 500 is 01f4,
            // and -500 is fe0c in two's complement. The frequency 2500 fills the whole field as
            // 000009c4.
            Assert.True(_board.Received("PwDA 012c0000 crc ok"));
            Assert.True(_board.Received("PwFA 000009c4 crc ok"));
            Assert.True(_board.Received("PwUA 01f40000 crc ok"));
            Assert.True(_board.Received("PwLA fe0c0000 crc ok"));
        }

        [Fact]
        public void TemperatureLimitsSetTheFocalPowerLimits()
        {
            Connect();
            _driver.SendSetTemperatureLimitsCommand(-10.0, 60.0);

            // Checked with no Pump, right after the call. The payload packs the upper limit, then
            // the lower one, at 16 counts per degree: 60 gives 03c0, and -10 gives 1f60, which is
            // 8192 − 160.
            Assert.True(_board.Received("PwTA 03c01f60 crc ok"));
            Assert.True(Raised(EventType.FocalPowerLimits));
            Assert.Equal(1200, _driver.upperFocalPowerLimit);
            Assert.Equal(-600, _driver.lowerFocalPowerLimit);
        }

        [Fact]
        public void CalibrationIsReadAndWrittenWithinTheLimits()
        {
            // A type A 1.9.1669 board with an AE lens supports legacy drift compensation, so the
            // drift gain is read as well.
            Connect("--type A --version 1.9.1669.0 --lens-serial AE000001");
            Pump(100);
            _driver.ReadAllCalibration();
            Assert.Equal(25000, _driver.maxCurrent);
            Assert.Equal(-3000, _driver.currentLowerSoftwareLimit);
            Assert.Equal(3000, _driver.currentUpperSoftwareLimit);
            Assert.Equal(150, _driver.currentDriftGain);

            _driver.SendCalibrationCommand(FirmwareManager.CommandTypes.SetLowerSoftwareLimit, 5000);
            _driver.SendCalibrationCommand(FirmwareManager.CommandTypes.GetLowerSoftwareLimit);
            // 5000 lies beyond the upper limit of 3000 just read. The test expects 2999 (0bb7),
            // one below that limit, to be written and read back.
            Assert.Equal(2999, _driver.currentLowerSoftwareLimit);
            Assert.True(_board.Received("CwLA 0bb7 crc ok"));
        }

        [Fact]
        public void DriftGainIsNotReadWithoutLegacyDriftCompensation()
        {
            Connect();
            _driver.ReadAllCalibration();

            Assert.Equal(3000, _driver.currentUpperSoftwareLimit);
            // The default board is type B with an AF lens, which lacks legacy drift compensation,
            // so the drift gain read, whose lines start with Or, never reaches the board.
            Assert.DoesNotContain(_board.Lines, line => line.StartsWith("Or "));
        }

        [Fact]
        public void TheDesiredLensPositionIsSetWithinTheLimitsAndReadBack()
        {
            Connect();
            // The pump lets a position reading arrive first; without one, position control is
            // refused.
            Pump();
            _driver.SendSetOperationModeCommand(OperationModes.PositionControlled);

            _driver.SendSetDesiredLensPositionCommand(2000);
            _driver.SendGetDesiredLensPositionCommand();
            // 2000 is held to the upper position limit of 1024 and sent as 0400 in the upper 16
            // bits.
            Assert.Equal(1024, _driver.desiredPosition);
            Assert.True(_board.Received("PwHA 04000000 crc ok"));

            Pump(200);
            Assert.Equal(1024, _driver.actualPosition);
        }

        [Fact]
        public void BackgroundReadingsBringTemperatureAndCheckTheLensOnce()
        {
            Connect("--type B --version 1.0.0.0 --lens-serial AE000001");
            // 1200 ms leaves room for at least two temperature readings, which the count of TA
            // lines checks. The lens check, sent as X, must happen exactly once.
            Pump(1200);

            Assert.True(Raised(EventType.TemperatureUpdate));
            Assert.Equal(27.5, _driver.temperature);
            Assert.True(Raised(EventType.Analog));
            Assert.Equal(512, _driver.analog);
            Assert.True(_board.Lines.Count(line => line.StartsWith("TA ")) >= 2);
            Assert.Single(_board.Lines, line => line.StartsWith("X "));
            Assert.Equal("AE000001", _driver.LensSerialNumber);
            Assert.True(Raised(EventType.IncompatibleLensFirmwareType));
        }

        [Fact]
        public void DeinitializeLeavesTheLensUndriven()
        {
            Connect();
            _driver.SendSetCurrentCommand(300);
            Pump(100);
            _driver.Deinitialize();

            Assert.False(_driver.linkEstablished);
            Assert.True(_board.Received("PwUA 00000000 crc ok"));
            Assert.Equal("Aw 0000 crc ok", _board.Lines.Last(line => line.StartsWith("Aw ")));
            Assert.True(_board.Received("PwFA 00000000 crc ok"));
        }
    }
}
