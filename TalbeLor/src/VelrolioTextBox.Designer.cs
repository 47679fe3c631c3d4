namespace TalbeLor
{
    partial class VelrolioTextBox
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.textBox = new System.Windows.Forms.TextBox();
            this.unitTextBox = new System.Windows.Forms.TextBox();
            this.dummyLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // textBox
            // 
            this.textBox.BackColor = System.Drawing.Color.WhiteSmoke;
            this.textBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.textBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.textBox.ForeColor = System.Drawing.Color.DimGray;
            this.textBox.Location = new System.Drawing.Point(8, 8);
            this.textBox.Margin = new System.Windows.Forms.Padding(8);
            this.textBox.Name = "textBox";
            this.textBox.Size = new System.Drawing.Size(169, 16);
            this.textBox.TabIndex = 0;
            this.textBox.Text = "TextBox";
            this.textBox.Enter += new System.EventHandler(this.textBox_Enter);
            this.textBox.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBox_KeyPress);
            this.textBox.Leave += new System.EventHandler(this.textBox_Leave);
            // 
            // unitTextBox
            // 
            this.unitTextBox.BackColor = System.Drawing.Color.WhiteSmoke;
            this.unitTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.unitTextBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.unitTextBox.ForeColor = System.Drawing.Color.DimGray;
            this.unitTextBox.Location = new System.Drawing.Point(179, 8);
            this.unitTextBox.Name = "unitTextBox";
            this.unitTextBox.ReadOnly = true;
            this.unitTextBox.Size = new System.Drawing.Size(60, 16);
            this.unitTextBox.TabIndex = 1;
            this.unitTextBox.Text = "Unit";
            this.unitTextBox.Visible = false;
            this.unitTextBox.Enter += new System.EventHandler(this.labelTextBox_Enter);
            // 
            // dummyLabel
            // 
            this.dummyLabel.AutoSize = true;
            this.dummyLabel.ForeColor = System.Drawing.Color.White;
            this.dummyLabel.Location = new System.Drawing.Point(4, 4);
            this.dummyLabel.Name = "dummyLabel";
            this.dummyLabel.Size = new System.Drawing.Size(0, 13);
            this.dummyLabel.TabIndex = 2;
            // 
            // VelrolioTextBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Maroon;
            this.Controls.Add(this.dummyLabel);
            this.Controls.Add(this.unitTextBox);
            this.Controls.Add(this.textBox);
            this.Name = "VelrolioTextBox";
            this.Size = new System.Drawing.Size(242, 32);
            this.SizeChanged += new System.EventHandler(this.VelrolioTextBox_SizeChanged);
            this.Layout += new System.Windows.Forms.LayoutEventHandler(this.VelrolioTextBox_Layout);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.TextBox textBox;
        private System.Windows.Forms.TextBox unitTextBox;
        private System.Windows.Forms.Label dummyLabel;
    }
}
