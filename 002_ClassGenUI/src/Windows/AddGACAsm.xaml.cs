/*
 * Lists the display names of the GAC's assemblies in sorted order, and Select shows that list as a
 * modal dialog owned by the main window and returns the chosen name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;

namespace ClassGenUI.Windows {
  /// <summary>
  /// Lists the assemblies in the GAC, read through Fusion, to pick one.
  /// </summary>
  public partial class AddGACAsm : Window {
    [DllImport("fusion.dll")]
    static extern int CreateAssemblyEnum(out IAssemblyEnum ppEnum, IntPtr pUnkReserved, IAssemblyName pName,
                                         AssemblyCacheFlags flags, IntPtr pvReserved);

    public AddGACAsm() {
      InitializeComponent();
      var xNames = new List<string>();
      IAssemblyEnum xEnum;
      // A nonzero result from CreateAssemblyEnum leaves the list empty, and the loop stops at the
      // first nonzero result from GetNextAssembly.
      if (CreateAssemblyEnum(out xEnum, IntPtr.Zero, null, AssemblyCacheFlags.GAC, IntPtr.Zero) == 0) {
        IAssemblyName xName;
        while (xEnum.GetNextAssembly(IntPtr.Zero, out xName, 0) == 0) {
          int xLength = 0;
          // The first call passes no buffer and only fills xLength with the size needed; the
          // second fills a builder of that size.
          xName.GetDisplayName(null, ref xLength, (int)AssemblyNameDisplayFlags.ALL);
          var xText = new StringBuilder(xLength);
          xName.GetDisplayName(xText, ref xLength, (int)AssemblyNameDisplayFlags.ALL);
          xNames.Add(xText.ToString());
        }
      }
      xNames.Sort();
      lboxAsms.ItemsSource = xNames;
    }


    void butnOK_Click(object sender, RoutedEventArgs e) {
      // With nothing selected OK does nothing, so whenever the dialog returns true, Select has a
      // selected item to cast.
      if (lboxAsms.SelectedItem != null) DialogResult = true;
    }


    /// <summary>
    /// The chosen assembly's display name, or null when cancelled.
    /// </summary>
    public static string Select() {
      var xWindow = new AddGACAsm { Owner = Application.Current.MainWindow };
      return xWindow.ShowDialog() == true ? (string)xWindow.lboxAsms.SelectedItem : null;
    }
  }
}
