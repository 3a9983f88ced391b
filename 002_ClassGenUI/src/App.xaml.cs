using System.Windows;
using Torrerix.WPF;
using WelbeRen;

namespace ClassGenUI {
  public partial class App : Application {
    /// <summary>
    /// The open project.
    /// </summary>
    public static ConfigurationFile Config;

    public static new MainWindow MainWindow;

    /// <summary>
    /// Lets the shown panel rebuild itself after a change to the project.
    /// </summary>
    public static void Refresh() {
      if (MainWindow != null && MainWindow.Panel != null) MainWindow.Panel.Refresh();
    }


    /// <summary>
    /// Opens the project named by the first argument, else the one chosen in a dialog.
    /// </summary>
    void Application_Startup(object sender, StartupEventArgs e) {
      var xProject = e.Args.Length > 0 ? e.Args[0]
        : Dialogs.OpenFile("Open CrossTalk Project", ".ctp", "CrossTalk Projects|*.ctp", true);
      if (xProject == null) {
        Shutdown();
        return;
      }
      Config = new ConfigurationFile(xProject, true);
      MainWindow = new MainWindow();
      MainWindow.Show();
    }
  }
}
