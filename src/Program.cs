/*
 * Starts the Windows Forms app, telling MainForm whether --preview was given.
 */
using System;
using System.Linq;
using System.Windows.Forms;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        Application.Run(new MainForm(args.Contains("--preview")));
    }
}
