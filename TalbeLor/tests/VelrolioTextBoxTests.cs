/*
 * Tests VelrolioTextBox through its public properties and through its inner text boxes, which are
 * found by the names textBox and unitTextBox. Each test gets a new VelrolioTextBox and a plain
 * TextBox, added to one shared form, and disposes both afterwards. Focus changes go through a
 * helper that pumps the message loop, so that Enter and Leave are handled before the assertions
 * run. AssertColors checks the frame and both inner boxes at once.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using TalbeLor;
using Xunit;

namespace TalbeLor.Tests
{
    /// <summary>
    /// VelrolioTextBox as a form hosts it, beside a plain text box that can take the focus. The
    /// form is shown once: Mono raises Enter and Leave only in the first window it activated.
    /// </summary>
    public sealed class VelrolioTextBoxTests : IDisposable
    {
        /// <summary>
        /// Static, so every instance xunit creates for a test reuses this one window.
        /// </summary>
        private static readonly Form _form = new Form();
        private readonly VelrolioTextBox _box = new VelrolioTextBox { Location = new Point(10, 10), Size = new Size(242, 32) };
        private readonly TextBox _other = new TextBox { Location = new Point(10, 60) };

        public VelrolioTextBoxTests()
        {
            _form.Controls.Add(_box);
            _form.Controls.Add(_other);
            _form.Show();
            Application.DoEvents();
        }

        public void Dispose()
        {
            _box.Dispose();
            _other.Dispose();
        }

        private TextBox Value
        {
            // The name indexer yields null when no child has that name, so the cast passes and the
            // later use throws.
            get { return (TextBox)_box.Controls["textBox"]; }
        }

        private TextBox UnitBox
        {
            get { return (TextBox)_box.Controls["unitTextBox"]; }
        }

        private void Focus(Control control)
        {
            control.Focus();
            Application.DoEvents();
        }

        private void AssertColors(Color background, Color text)
        {
            Assert.Equal(background, _box.BackColor);
            Assert.Equal(background, Value.BackColor);
            Assert.Equal(text, Value.ForeColor);
            Assert.Equal(background, UnitBox.BackColor);
            Assert.Equal(text, UnitBox.ForeColor);
        }

        [Fact]
        public void FocusColoursComeOnEnterAndGoOnLeave()
        {
            Focus(Value);
            // The composite itself is expected to report Focused once its inner box has taken
            // focus.
            Assert.True(_box.Focused);
            AssertColors(Color.DeepSkyBlue, Color.White);

            Focus(_other);
            AssertColors(Color.WhiteSmoke, Color.DimGray);
        }

        /// <summary>
        /// Each row names the colours of the scheme at rest, its colours when focused, and its text
        /// colour when disabled.
        /// </summary>
        [Theory]
        [InlineData(VelrolioTextBox.ColorScheme.normal, "WhiteSmoke", "DimGray", "DeepSkyBlue", "White", "DimGray")]
        [InlineData(VelrolioTextBox.ColorScheme.warning, "Gold", "White", "Orange", "White", "Gold")]
        [InlineData(VelrolioTextBox.ColorScheme.alert, "OrangeRed", "White", "Firebrick", "White", "Firebrick")]
        public void EachSchemeHasItsColoursAndItsDisabledText(VelrolioTextBox.ColorScheme scheme, string background, string text,
            string focusedBackground, string focusedText, string disabledText)
        {
            _box.ControlColorScheme = scheme;
            AssertColors(Color.FromName(background), Color.FromName(text));
            Focus(Value);
            AssertColors(Color.FromName(focusedBackground), Color.FromName(focusedText));
            Focus(_other);

            _box.Enabled = false;
            // Disabled means a white background in every row. Re-enabling must restore the
            // scheme's colours at rest.
            AssertColors(Color.White, Color.FromName(disabledText));
            _box.Enabled = true;
            AssertColors(Color.FromName(background), Color.FromName(text));
        }

        [Fact]
        public void TheUnitStandsRightOfTheRightAlignedValueAndHidesAgain()
        {
            _box.Unit = "mA";
            _box.ShowUnit = VelrolioTextBox.YesNoAnswer.Yes;

            Assert.True(UnitBox.Visible);
            Assert.Equal(HorizontalAlignment.Right, Value.TextAlign);
            Assert.True(UnitBox.Width > 0);
            // Expected layout with the unit shown: an 8-pixel margin on each side and 5 pixels
            // between value and unit. For a 242-wide box, the unit's right edge falls at 234.
            Assert.Equal(8, Value.Left);
            Assert.Equal(Value.Right + 5, UnitBox.Left);
            Assert.Equal(_box.Width - 8, UnitBox.Right);

            _box.ShowUnit = VelrolioTextBox.YesNoAnswer.No;

            Assert.False(UnitBox.Visible);
            Assert.Equal(HorizontalAlignment.Left, Value.TextAlign);
            // With the unit hidden, the value spans the width minus both margins: 242 - 16 = 226.
            Assert.Equal(_box.Width - 16, Value.Width);
        }

        [Fact]
        public void EnterIsSeenByKeyPressSubscribersAndConfirmsTheEntry()
        {
            var keys = "";
            _box.KeyPress += (sender, e) => keys += e.KeyChar;
            Focus(Value);

            // The text box raises KeyPress for each typed character (SendKeys reaches no window
            // under Mono here).
            var keyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.Instance | BindingFlags.NonPublic);
            var enter = new KeyPressEventArgs('\r');
            keyPress.Invoke(Value, new object[] { new KeyPressEventArgs('7') });
            keyPress.Invoke(Value, new object[] { enter });
            Application.DoEvents();

            // Both characters reached the composite's KeyPress subscribers. Enter is then marked
            // handled, and focus leaves the box, which brings back the colours at rest.
            Assert.Equal("7\r", keys);
            Assert.True(enter.Handled);
            Assert.False(_box.Focused);
            AssertColors(Color.WhiteSmoke, Color.DimGray);
        }

        [Fact]
        public void FontSizeSetsTheHeight()
        {
            var height = Value.Height;
            _box.FontSize = 20f;

            Assert.True(Value.Height > height);
            // The frame is expected to add 8 pixels above and below the inner box's font-driven
            // height.
            Assert.Equal(Value.Height + 16, _box.Height);
        }

        [Fact]
        public void TheFrameTakesTheSchemesBackground()
        {
            var changes = 0;
            _box.BackColorChanged += (sender, e) => changes++;
            _box.ControlColorScheme = VelrolioTextBox.ColorScheme.alert;

            Assert.Equal(1, changes);
            using (var image = new Bitmap(_box.Width, _box.Height))
            {
                _box.DrawToBitmap(image, new Rectangle(Point.Empty, _box.Size));
                // Pixel (2, 2) lies in the margin around the inner box, so it shows the frame's
                // own painted background.
                Assert.Equal(Color.OrangeRed.ToArgb(), image.GetPixel(2, 2).ToArgb());
            }
        }
    }
}
