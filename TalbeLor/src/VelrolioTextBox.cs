/*
 * A WinForms user control that frames a borderless text box, and optionally a read-only unit box,
 * in a coloured border. SetColorScheme fills six palette fields for the current scheme. The enter,
 * leave and enabled-change handlers then copy the selected, unfocused or disabled pair into
 * _textColor and _backgroundColor, and DrawColors pushes that pair to the control and both child
 * boxes. UpdateLayout recomputes positions and height whenever the size, font, unit text or unit
 * visibility changes, and on every Layout event. Pressing Return, or entering the unit box, asks
 * focus to move to dummyLabel.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel.Design;


namespace TalbeLor
{
    public partial class VelrolioTextBox : UserControl
    {
        /// <summary>
        /// Backs ShowUnit. No hides the unit box and left-aligns the text; Yes shows it and
        /// right-aligns the text so the value sits against the unit.
        /// </summary>
        public enum YesNoAnswer
        {
            Yes,
            No
        };
        /// <summary>
        /// Each value selects one palette in SetColorScheme.
        /// </summary>
        public enum ColorScheme
        {
            normal,
            warning,
            alert
        };

        /// <summary>
        /// These initial values equal the normal palette. The constructor and every state handler
        /// call SetColorScheme first, which overwrites them, so editing them here has no lasting
        /// effect.
        /// </summary>
        Color _textColorEnabledNotSelected = Color.DimGray;
        Color _textColorEnabledSelected = Color.White;
        Color _textColorDisabled = Color.DimGray;

        Color _backgroundColorEnabledSelected = Color.DeepSkyBlue;
        Color _backgroundColorEnabledNotSelected = Color.WhiteSmoke;
        Color _backgroundColorDisabled = Color.White;

        /// <summary>
        /// Yes is the first enum member and so the default. UpdateLayout therefore takes the unit
        /// branch until ShowUnit is assigned.
        /// </summary>
        private YesNoAnswer _showLabel;
        private ColorScheme _colorScheme;

        /// <summary>
        /// The current pair that DrawColors applies. It is chosen from the palette fields by each
        /// state handler.
        /// </summary>
        private Color _textColor = Color.DimGray;
        private Color _backgroundColor = Color.WhiteSmoke;

        public VelrolioTextBox()
        {
            // The order matters. The palette is filled before a pair is picked, the colours are
            // drawn, and the designer's placeholder text is cleared after layout. EnabledChanged
            // is wired here rather than in the designer code.
            InitializeComponent();
            this.SetColorScheme();
            this._textColor = this._textColorEnabledNotSelected;
            this._backgroundColor = this._backgroundColorEnabledNotSelected;
            this.DrawColors();

            this.UpdateLayout();
            this.textBox.Text = string.Empty;
            this.EnabledChanged += VelrolioTextBox_EnabledChanged;
            this.Refresh();
        }

        /// <summary>
        /// On disable, the disabled colours of the current scheme apply; on enable, its unfocused
        /// colours.
        /// </summary>
        void VelrolioTextBox_EnabledChanged(object sender, EventArgs e)
        {
            this.SetColorScheme();
            if (!this.Enabled)
            {
                this._backgroundColor = this._backgroundColorDisabled;
                this._textColor = this._textColorDisabled;
            }
            else
            {
                this._backgroundColor = this._backgroundColorEnabledNotSelected;
                this._textColor = this._textColorEnabledNotSelected;
            }
            this.DrawColors();
        }


        /// <summary>
        /// Reads and writes the caret position of the inner text box.
        /// </summary>
        public int SelectionStart
        {
            get
            {
                return this.textBox.SelectionStart;
            }
            set
            {
                this.textBox.SelectionStart = value;
            }
        }

        /// <summary>
        /// Reports focus of the inner text box only, so focus on the unit box or dummyLabel reads
        /// as false.
        /// </summary>
        public override bool Focused
        {
            get
            {
                return this.textBox.Focused;
            }
        }

        #region Properties
        [Category("Velrolio Properties")]
        [Bindable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [EditorBrowsable(EditorBrowsableState.Always)]
        [Browsable(true)]
        [Description("Show Unit")]
        public YesNoAnswer ShowUnit
        {
            get
            {
                return _showLabel;
            }
            // Switches visibility and alignment together, then relays out because the text box
            // width depends on whether the unit takes space.
            set
            {
                _showLabel = value;

                if (_showLabel == YesNoAnswer.No)
                {
                    this.unitTextBox.Visible = false;
                    this.textBox.TextAlign = HorizontalAlignment.Left;
                }
                else
                {
                    this.unitTextBox.Visible = true;
                    this.textBox.TextAlign = HorizontalAlignment.Right;
                }
                this.UpdateLayout();
            }
        }

        [Bindable(true)]
        [EditorBrowsable(EditorBrowsableState.Always)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("Velrolio Properties")]
        [Browsable(true)]
        [Description("Unit")]
        public string Unit
        {
            get
            {
                return unitTextBox.Text;
            }
            // Relayout is needed because the unit box width is measured from this text.
            set
            {
                unitTextBox.Text = value;
                this.UpdateLayout();
            }
        }

        [Bindable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("Velrolio Properties")]
        [Browsable(true)]
        [Description("Color Scheme")]
        [EditorBrowsable(EditorBrowsableState.Always)]
        public ColorScheme ControlColorScheme
        {
            // Always applies the unfocused pair, even while the control is disabled or focused.
            // The next enter, leave or enable change picks the matching pair again.
            set
            {
                this._colorScheme = value;
                this.SetColorScheme();
                this._textColor = this._textColorEnabledNotSelected;
                this._backgroundColor = this._backgroundColorEnabledNotSelected;
                this.DrawColors();
            }
            get
            {
                return this._colorScheme;
            }
        }

        /// <summary>
        /// Only writes the six palette fields and applies nothing. Callers must then choose a pair
        /// and call DrawColors. Example: warning scheme while focused gives an Orange background
        /// with White text.
        /// </summary>
        private void SetColorScheme()
        {
            switch (this._colorScheme)
            {
                case ColorScheme.normal:
                    this._textColorEnabledNotSelected = Color.DimGray;
                    this._textColorEnabledSelected = Color.White;
                    _textColorDisabled = Color.DimGray;

                    _backgroundColorEnabledSelected = Color.DeepSkyBlue;
                    _backgroundColorEnabledNotSelected = Color.WhiteSmoke;
                    _backgroundColorDisabled = Color.White;
                    break;

                case ColorScheme.alert:
                    this._textColorEnabledNotSelected = Color.White;
                    this._textColorEnabledSelected = Color.White;
                    _textColorDisabled = Color.Firebrick;

                    _backgroundColorEnabledSelected = Color.Firebrick;
                    _backgroundColorEnabledNotSelected = Color.OrangeRed;
                    _backgroundColorDisabled = Color.White;
                    break;

                case ColorScheme.warning:
                    _textColorEnabledNotSelected = Color.White;
                    _textColorEnabledSelected = Color.White;
                    _textColorDisabled = Color.Gold;

                    _backgroundColorEnabledSelected = Color.Orange;
                    _backgroundColorEnabledNotSelected = Color.Gold;
                    _backgroundColorDisabled = Color.White;
                    break;
            }
        }

        /// <summary>
        /// Stores the value and gives it to the control itself, so the frame around the text takes
        /// it. DrawColors pushes _backgroundColor to the child text boxes, so assigning BackColor
        /// from outside reaches them on the next state change.
        /// </summary>
        public override Color BackColor
        {
            set
            {
                this._backgroundColor = value;
                base.BackColor = value;
            }
            // Returns the stored pair colour rather than base.BackColor.
            get
            {
                return this._backgroundColor;
            }
        }

        [Bindable(true)]
        [Description("Text")]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [EditorBrowsable(EditorBrowsableState.Always)]
        [Category("Velrolio Properties")]
        [Browsable(true)]
        public override string Text
        {
            get
            {
                return textBox.Text;
            }
            // Refresh repaints at once so the new text shows without waiting for the next paint.
            set
            {
                textBox.Text = value;
                this.Refresh();
            }
        }
        #endregion

        #region Change Color
        private void textBox_Enter(object sender, EventArgs e)
        {
            this.SetColorScheme();
            // Focus entering the text box applies the selected pair, for example DeepSkyBlue on
            // White in the normal scheme.
            this._textColor = this._textColorEnabledSelected;
            this._backgroundColor = this._backgroundColorEnabledSelected;
            this.DrawColors();
        }

        private void textBox_Leave(object sender, EventArgs e)
        {
            // Leaving restores the unfocused pair of whatever scheme is current at that moment.
            this.SetColorScheme();
            this._textColor = this._textColorEnabledNotSelected;
            this._backgroundColor = this._backgroundColorEnabledNotSelected;
            this.DrawColors();
        }

        private void DrawColors()
        {
            // This goes through the overridden BackColor setter, which also passes the colour to
            // base.BackColor so the frame matches the child boxes.
            this.BackColor = _backgroundColor;
            this.textBox.BackColor = _backgroundColor;
            this.textBox.ForeColor = _textColor;
            this.unitTextBox.BackColor = _backgroundColor;
            this.unitTextBox.ForeColor = _textColor;
            this.Refresh();
        }
        #endregion

        #region Resizing

        [Bindable(true)]
        [EditorBrowsable(EditorBrowsableState.Always)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Category("Velrolio Properties")]
        [Browsable(true)]
        [Description("Font size")]
        public float FontSize
        {
            get
            {
                return this.textBox.Font.Size;
            }
            // Replaces both fonts with Microsoft Sans Serif Regular at the new size, so any other
            // family or style set elsewhere is lost. Both boxes get the same size so their heights
            // agree, and UpdateLayout derives the control height from the text box.
            set
            {
                this.textBox.Font = new Font("Microsoft Sans Serif", value, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
                this.unitTextBox.Font = new Font("Microsoft Sans Serif", value, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
                UpdateLayout();
            }
        }

        private void VelrolioTextBox_SizeChanged(object sender, EventArgs e)
        {
            // Keeps child widths tied to the control width.
            this.UpdateLayout();

        }

        private void textBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Raises the control's own KeyPress with the same arguments, so outside handlers see
            // each key typed into the inner box before Return is handled here.
            base.OnKeyPress(e);
            // Return is character 13. Marking it handled keeps it from reaching the text box
            // before focus is asked to move away.
            if (e.KeyChar == Convert.ToChar(Keys.Return))
            {
                e.Handled = true;
                this.dummyLabel.Focus();
            }
        }

        /// <summary>
        /// Example with the unit shown: Width 242 and a measured unit width of 30 give a text box
        /// width of 242 - 30 - 16 - 5 = 191. The unit box is placed at x = 191 + 8 + 5 = 204 and
        /// ends at 234, leaving an 8-pixel right margin. A 16-pixel text box gives a height of 32.
        /// </summary>
        private void UpdateLayout()
        {
            int xyStandPoint = 8;
            int textBoxPadding = 5;

            if (this._showLabel == YesNoAnswer.No)
            {
                this.textBox.Location = new Point(xyStandPoint, xyStandPoint);
                this.textBox.Width = this.Width - 2 * xyStandPoint;
                // The height follows the text box, so a larger font grows the control. Setting
                // Height can raise SizeChanged and Layout, which call back here with the same
                // inputs.
                this.Height = this.textBox.Height + 2 * xyStandPoint;
            }
            else
            {
                // Measures with the unit box's own font. The cast truncates the fractional width,
                // and the Graphics object is disposed straight after use.
                Graphics g = this.unitTextBox.CreateGraphics();
                int newUnitTextBoxWidth = (int)g.MeasureString(this.unitTextBox.Text, this.unitTextBox.Font).Width;
                g.Dispose();

                this.unitTextBox.Width = newUnitTextBoxWidth;

                this.textBox.Location = new Point(xyStandPoint, xyStandPoint);
                this.textBox.Width = this.Width - this.unitTextBox.Width - 2 * xyStandPoint - textBoxPadding;
                this.unitTextBox.Location = new Point(this.textBox.Width + xyStandPoint + textBoxPadding, xyStandPoint);
                this.Height = this.textBox.Height + 2 * xyStandPoint;
            }
            this.Refresh();
        }


        /// <summary>
        /// Every layout pass, including those the control triggers itself, recomputes child
        /// positions.
        /// </summary>
        private void VelrolioTextBox_Layout(object sender, LayoutEventArgs e)
        {
            this.UpdateLayout();
        }
        #endregion

        #region Foucs
        // No Focus on the textbox shall be possible
        private void labelTextBox_Enter(object sender, EventArgs e)
        {
            // Entering the unit box, for example by Tab, sends focus on to dummyLabel instead.
            this.dummyLabel.Focus();
        }
        #endregion


    }
}
