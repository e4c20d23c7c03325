/*
 * Starts the Windows Forms app by running Form1 on an STA thread.
 */
using System;
using System.Windows.Forms;

namespace FtpServ2Print
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }
    }
}
