/*
 * Runs the whole program against one or two StandInBoard instances and checks both its output and
 * the command lines each board recorded. It covers a supported connection, old, unknown and
 * expired firmware, wrong hardware, the DFU reset, choosing between two boards, and having no
 * board. Dialogs are answered from a WinForms timer because Initialize blocks while they are
 * shown. Parallel runs are disabled for the assembly: every test starts boards that port detection
 * would see, and the two-board test expects exactly its own two links.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lens_Driver_Firmware_Flash_Utility.Forms;
using Lens_Driver_Firmware_Flash_Utility.Logic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lens_Driver_Firmware_Flash_Utility.Tests
{
    /// <summary>
    /// The program's start against the stand-in board: connect, identify, boot mode, disconnect.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public void ASupportedBoardIsIdentifiedAndSetToTheAskedMode()
        {
            using (var board = new StandInBoard("--type B --version 1.0.0.0 --part-number 140123 --branch 2"))
            {
                var output = StandInBoard.RunProgram();

                Assert.Contains("LensDriverSerialNumber", output);
                Assert.Contains("Initialization", output);
                Assert.Contains("Driver serial number: AH000001", output);
                Assert.Contains("Firmware: 1.0.0 (140123-02-B)", output);
                Assert.True(board.Received("MwDA"));
                // The first seven commands must come in this order, compared by their first word
                // only, ending with the mode set for Current.
                Assert.Equal(new[] { "Start", "Vd", "H", "IRxxxxxxxx", "F", "J", "MwDA" },
                    board.Lines.Take(7).Select(line => line.Split(' ')[0]));
                // The board marks each line with its checksum verdict, so every command sent must
                // carry a valid CRC.
                Assert.All(board.Lines, line => Assert.EndsWith("crc ok", line));
            }
            using (new StandInBoard("--type A --version 1.9.1669.0 --part-number 133899 --branch 1"))
                Assert.Contains("Firmware: 1.9.1669 (133899-01-A)", StandInBoard.RunProgram());
        }

        [Fact]
        public void AnOldABoardThatNeverAnswersTheTypeGetsTheDefaultConfiguration()
        {
            using (var board = new StandInBoard("--type none --version 1.8.1450.0"))
            {
                var output = StandInBoard.RunProgram();

                Assert.Contains("Firmware: 1.8.1450 (133899-00-A)", output);
                // Even without a type answer, the program must finish connecting with the type A
                // description and report no timeout. No J command is sent.
                Assert.DoesNotContain("Timeout", output);
                Assert.True(board.Received("MwDA"));
                Assert.DoesNotContain(board.Lines, line => line.StartsWith("J "));
            }
        }

        [Fact]
        public void UnknownAndExpiredFirmwareIsNotConnected()
        {
            using (var board = new StandInBoard("--type B --version 1.5.0.0"))
            {
                var strict = StandInBoard.RunProgram();
                Assert.Contains("UnknownFirmwareVersion", strict);
                Assert.DoesNotContain("Driver serial number", strict);

                // The same B 1.5.0 board that strict mode rejects is accepted with
                // --compatibility.
                var compatible = StandInBoard.RunProgram("--compatibility");
                Assert.Contains("Firmware: 1.5.0 (145000-02-B)", compatible);
            }
            // Type A 1.3, which FirmwareManagerTests lists as unsupported, is reported as expired.
            using (new StandInBoard("--type A --version 1.3.0.0"))
                Assert.Contains("ExpiredFirmwareVersion", StandInBoard.RunProgram());
        }

        [Fact]
        public void ADriverSerialNotStartingWithAHIsTheWrongHardware()
        {
            using (new StandInBoard("--serial AX000001"))
            {
                var output = StandInBoard.RunProgram();
                Assert.Contains("WrongLensDriverHardwareType", output);
                Assert.DoesNotContain("LensDriverSerialNumber", output);
            }
        }

        [Fact]
        public void DfuResetsTheBoardIntoBootMode()
        {
            using (var board = new StandInBoard())
            {
                StandInBoard.RunProgram("--dfu");

                Assert.True(board.HasExited);
                Assert.Contains("RESET - crc ok", board.Lines);
                // After the reset the board process has exited and its device link is gone.
                Assert.False(File.Exists(board.Link));
            }
        }

        [Fact]
        public void WithTwoBoardsTheChosenOneIsUsedAndCancelConnectsToNone()
        {
            using (var first = new StandInBoard("--serial AH000001"))
            using (var second = new StandInBoard("--serial AH000002"))
            {
                string[] listed = null;
                var chosen = new LensDriver("Lens Driver");
                // The answer is set up before Initialize because Initialize opens the chooser
                // modally and only returns once it closes.
                AnswerDialog<ComPortChooser>(chooser =>
                {
                    var list = chooser.Controls.OfType<ListBox>().Single();
                    listed = list.Items.Cast<string>().ToArray();
                    list.SelectedIndex = 1;
                    chooser.AcceptButton.PerformClick();
                });
                chosen.Initialize(LensDriver.OperationModes.Current);
                chosen.LowLevelDeinitialize();

                // The list holds both links in path order, and index 1 connects to the second
                // board.
                Assert.Equal(new[] { first.Link, second.Link }, listed);
                Assert.Equal("AH000002", chosen.LensDriverSerialNumber);

                var cancelled = new LensDriver("Lens Driver");
                AnswerDialog<ComPortChooser>(chooser => chooser.CancelButton.PerformClick());
                cancelled.Initialize(LensDriver.OperationModes.Current);

                Assert.False(cancelled.linkEstablished);
                // Cancel must leave the first board untouched: it never receives the Start
                // command.
                Assert.DoesNotContain("Start - crc ok", first.Lines);
            }
        }

        [Fact]
        public void WithoutABoardTheNotFoundMessageIsShown()
        {
            var driver = new LensDriver("Lens Driver");
            string shown = null;
            AnswerDialog<Form>(box =>
            {
                shown = box.GetType().Name;
                box.Close();
            });
            driver.Initialize(LensDriver.OperationModes.Current);

            // Mono paints the message box text itself; the box is its MessageBoxForm.
            Assert.Equal("MessageBoxForm", shown);
            Assert.False(driver.linkEstablished);
        }

        /// <summary>
        /// Answers the next modal dialog of the given type from the dialog's own message loop.
        /// </summary>
        private static void AnswerDialog<T>(System.Action<T> answer) where T : Form
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (sender, e) =>
            {
                // Polls every 50 ms from whichever message loop is running, the modal dialog's own
                // included, until a visible form of type T appears.
                var dialog = Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible);
                if (dialog == null) return;
                // The timer is stopped before answering so that the same dialog, or a later one,
                // is not answered again.
                timer.Stop();
                answer(dialog);
            };
            timer.Start();
        }
    }
}
