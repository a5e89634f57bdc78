/*
 * Starts the main window, passing the first command-line argument as the port name, or an empty
 * string.
 */
using System;
using System.Windows.Forms;

namespace AUAVEval
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new MainForm(args.Length > 0 ? args[0] : ""));
        }
    }
}
