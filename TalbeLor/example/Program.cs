using System;
using System.Windows.Forms;

namespace TalbeLorExample
{
    static class Program
    {
        /// <summary>
        /// Shows a form with a few VelrolioTextBoxes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new ExampleForm());
        }
    }
}
