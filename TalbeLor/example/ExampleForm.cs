/*
 * Form that only builds the designer-laid-out VelrolioTextBox demo controls.
 */
using System.Windows.Forms;

namespace TalbeLorExample
{
    public partial class ExampleForm : Form
    {
        public ExampleForm()
        {
            InitializeComponent();
        }
    }
}
