/*
 * Shows one panel at a time in ctrlPanel; the buttons replace it with a new Assemblies, Types or
 * Generate panel, and Save writes App.Config. The constructor reads App.Config.Project for the
 * title, so Application_Startup must set App.Config before building the window.
 */
using System.Windows;
using ClassGenUI.Panels;

namespace ClassGenUI {
  public partial class MainWindow : Window {
    public MainWindow() {
      InitializeComponent();
      Title = App.Config.Project;
      LoadPanel(new Assemblies(Assemblies.AsmTypes.All));
    }


    /// <summary>
    /// The panel now shown.
    /// </summary>
    public Panels.Panel Panel { get { return ctrlPanel.Content as Panels.Panel; } }


    public void LoadPanel(Panels.Panel aPanel) {
      ctrlPanel.Content = aPanel;
    }


    void butnAll_Click(object sender, RoutedEventArgs e)   { LoadPanel(new Assemblies(Assemblies.AsmTypes.All)); }
    void butnGAC_Click(object sender, RoutedEventArgs e)   { LoadPanel(new Assemblies(Assemblies.AsmTypes.GAC)); }
    void butnUser_Click(object sender, RoutedEventArgs e)  { LoadPanel(new Assemblies(Assemblies.AsmTypes.User)); }
    void butnTypes_Click(object sender, RoutedEventArgs e) { LoadPanel(new Types("Used Types", null)); }
    void butnSave_Click(object sender, RoutedEventArgs e)  { App.Config.Save(); }

    void butnGenerate_Click(object sender, RoutedEventArgs e) {
      var xPanel = new Generate();
      // The Generate panel is put in the window first and only then executed.
      LoadPanel(xPanel);
      xPanel.Execute();
    }
  }
}
