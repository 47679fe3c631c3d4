namespace TalbeLorExample
{
    partial class ExampleForm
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

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.valueTextBox = new TalbeLor.VelrolioTextBox();
            this.unitTextBox = new TalbeLor.VelrolioTextBox();
            this.alertTextBox = new TalbeLor.VelrolioTextBox();
            this.disabledTextBox = new TalbeLor.VelrolioTextBox();
            this.SuspendLayout();
            // 
            // valueTextBox
            // 
            this.valueTextBox.Location = new System.Drawing.Point(20, 20);
            this.valueTextBox.Name = "valueTextBox";
            this.valueTextBox.Size = new System.Drawing.Size(242, 32);
            this.valueTextBox.TabIndex = 0;
            this.valueTextBox.Text = "Lens driver";
            // 
            // unitTextBox
            // 
            this.unitTextBox.Location = new System.Drawing.Point(20, 70);
            this.unitTextBox.Name = "unitTextBox";
            this.unitTextBox.ShowUnit = TalbeLor.VelrolioTextBox.YesNoAnswer.Yes;
            this.unitTextBox.Size = new System.Drawing.Size(242, 32);
            this.unitTextBox.TabIndex = 1;
            this.unitTextBox.Text = "125.5";
            this.unitTextBox.Unit = "mA";
            // 
            // alertTextBox
            // 
            this.alertTextBox.ControlColorScheme = TalbeLor.VelrolioTextBox.ColorScheme.alert;
            this.alertTextBox.Location = new System.Drawing.Point(20, 120);
            this.alertTextBox.Name = "alertTextBox";
            this.alertTextBox.Size = new System.Drawing.Size(242, 32);
            this.alertTextBox.TabIndex = 2;
            this.alertTextBox.Text = "Temperature too high";
            // 
            // disabledTextBox
            // 
            this.disabledTextBox.Enabled = false;
            this.disabledTextBox.Location = new System.Drawing.Point(20, 170);
            this.disabledTextBox.Name = "disabledTextBox";
            this.disabledTextBox.Size = new System.Drawing.Size(242, 32);
            this.disabledTextBox.TabIndex = 3;
            this.disabledTextBox.Text = "Disabled";
            // 
            // ExampleForm
            // 
            this.ClientSize = new System.Drawing.Size(284, 226);
            this.Controls.Add(this.valueTextBox);
            this.Controls.Add(this.unitTextBox);
            this.Controls.Add(this.alertTextBox);
            this.Controls.Add(this.disabledTextBox);
            this.Name = "ExampleForm";
            this.Text = "VelrolioTextBox";
            this.ResumeLayout(false);

        }

        #endregion

        private TalbeLor.VelrolioTextBox valueTextBox;
        private TalbeLor.VelrolioTextBox unitTextBox;
        private TalbeLor.VelrolioTextBox alertTextBox;
        private TalbeLor.VelrolioTextBox disabledTextBox;
    }
}
