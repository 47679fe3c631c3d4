/*
 * Shows a fixed dialog of detected ports. The caller fills it through loadPortSuggestions, OK
 * copies the highlighted entry into selectedPort, and Cancel leaves that field untouched.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Lens_Driver_Firmware_Flash_Utility.Forms
{
    /// <summary>
    /// Lets the user pick one of several detected lens driver ports.
    /// </summary>
    public partial class ComPortChooser : Form
    {
        public string selectedPort;

        public ComPortChooser()
        {
            InitializeComponent();
        }

        public void loadPortSuggestions(List<string> ports)
        {
            portListBox.Items.Clear();
            portListBox.Items.AddRange(ports.ToArray());
            // Preselecting the first entry lets OK return a port without a click. With an empty
            // list, OK sets selectedPort to null.
            if (portListBox.Items.Count > 0)
                portListBox.SelectedIndex = 0;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            selectedPort = (string)portListBox.SelectedItem;
        }
    }
}
