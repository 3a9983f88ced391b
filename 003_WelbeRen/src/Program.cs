/*
 * Entry point. With no arguments it runs the new-project window. Otherwise it treats the first
 * argument as a project file path and runs the project window for it, or shows a message if no
 * such file exists. Further arguments are ignored.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;

namespace WelbeRen
{
  static class Program
  {
    // ==========================================================================
    static void Debug()
    {
    }

    // ==========================================================================
    [STAThread]
    static void Main(string[] aArgs)
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);

      
      if (aArgs.Length == 0)
        Application.Run(new NewForm());

      if (aArgs.Length > 0)
      {
        var fName = aArgs[0];

        if (File.Exists(fName))
          Application.Run(new OpenForm(aArgs[0]));
        else
          MessageBox.Show("Project file does not exist: " + fName);
      }

      

    }
  }
}
