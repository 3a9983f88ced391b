/*
 * A panel listing the configured project assemblies, narrowed to all, GAC-only or user-only by the
 * AsmTypes given to the constructor. The constructor picks the filter predicate and grid columns
 * and then calls Refresh, which rebuilds Items from App.Config.Assemblies through that predicate
 * and re-sorts by name. Adding goes through LoadAssembly: it loads the file or GAC entry, rejects
 * duplicates and assemblies whose types fail to load, then adds the assembly to the config.
 * Removing confirms first and edits the config. Both paths call App.Refresh rather than updating
 * the grid directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Torrerix.WPF;
using WelbeRen;
using ClassGenUI.Windows;

namespace ClassGenUI.Panels {
  public partial class Assemblies : Panel {
    /// <summary>
    /// The same collection is cleared and refilled on every Refresh, so the grid keeps one source
    /// object.
    /// </summary>
    ObservableCollection<Item>                    Items    = new ObservableCollection<Item>();
    AsmTypes                                      mAsmTypes;
    /// <summary>
    /// Chosen once in the constructor; Refresh depends on it being set, which is why Refresh runs
    /// only at the end of the constructor.
    /// </summary>
    Func<WelbeRen.ConfigurationFile.AsmRef,bool>mWhere;
    DataGridColumn                                mColName;


    /// <summary>
    /// Rebuilds the rows from the current config, so removals and additions made elsewhere appear
    /// after a call.
    /// </summary>
    public override void Refresh() {
      Items.Clear();
      foreach (var q in App.Config.Assemblies.Where(mWhere)) {
        Items.Add(new Item(q));
      }
      dgrdAsms.ItemsSource = Items;
      // Change sort order
      mColName.SortBy();
    }


    public Assemblies(AsmTypes aAsmTypes) {
      InitializeComponent();
      mAsmTypes = aAsmTypes;

      sitmDescr.Content = aAsmTypes.ToString();
      // Column order follows the Add calls: Types, then Type (All view only), RV, Arch and finally
      // Name.
      dgrdAsms.AddTextColumn("Types").CenterText();

      switch (aAsmTypes) {
      case AsmTypes.All:
        mWhere = q => true;
        dgrdAsms.AddTextColumn("Type");
        break;
      case AsmTypes.GAC:
        mWhere = q => q.Assembly.GlobalAssemblyCache;
        // In the GAC view only the GAC add link stays visible, and in the User view only the user
        // one.
        lablAddUser.Visibility = Visibility.Collapsed;
        break;
      case AsmTypes.User:
        mWhere = q => !q.Assembly.GlobalAssemblyCache;
        lablAddGAC.Visibility = Visibility.Collapsed;
        break;
      default:
        // Reached only for a value outside the three enum members.
        throw new Exception("Unknown Assembly Filter Type");
      }

      dgrdAsms.AddTextColumn("RuntimeVersion", "RV").CenterText();
      dgrdAsms.AddTextColumn("Architecture", "Arch").CenterText();
      // Kept so Refresh can sort by it; it must exist before the Refresh call below.
      mColName = dgrdAsms.AddTextColumn("Name");
      mColName.SetWidthStar();
      Refresh();
      App.Refresh();
    }


    /// <summary>
    /// Read-only row wrapper whose getters read through to AsmRef each time, so values reflect the
    /// current AsmRef state.
    /// </summary>
    public class Item {
      public readonly WelbeRen.ConfigurationFile.AsmRef AsmRef;

      public Item(WelbeRen.ConfigurationFile.AsmRef aAsmRef) {
        AsmRef = aAsmRef;
      }

      public string   Name           { get { return AsmRef.Name; } }
      public string   Type           { get { return AsmRef.Assembly.GlobalAssemblyCache ? "GAC" : "User"; } }
      /// <summary>
      /// "*" marks an assembly whose types are all generated; otherwise the cell is empty.
      /// </summary>
      public string   Types          { get { return AsmRef.GenerateAllTypes ? "*" : ""; } }
      public string   RuntimeVersion { get { return AsmRef.Assembly.ImageRuntimeVersion; } }
      public string   Architecture   { get { return AsmRef.Architecture; } }
    }


    private void dgrdAsms_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
      var xItem = dgrdAsms.SelectedItem as Item;
      mitmEditTypes.IsEnabled = (xItem != null);
      // Assemblies in AlwaysIncludedAsms cannot be removed, so the menu item is disabled for them.
      mitmRemove.IsEnabled    = (xItem != null)  &&  !App.Config.AlwaysIncludedAsms.Contains(xItem.AsmRef.Assembly);
      mitmRemove.Header = "Remove";
      // For example, selecting "Foo" gives the header "Remove Foo".
      if (xItem != null) mitmRemove.Header += " " + xItem.Name;
    }


    private void mitmRemove_Click(object sender, RoutedEventArgs e) {
      var xItem = dgrdAsms.SelectedItem as Item;
      // Relies on the menu item being enabled only when an Item is selected.
      if (!Dialogs.YesNo("Remove Assembly", "Remove "+xItem.Name+"?")) return;
      App.Config.Assemblies.Remove(xItem.AsmRef);
      App.Refresh();
    }


    public enum AsmTypes {
      All,
      GAC,
      User,
    }


    /// <summary>
    /// aLocator is a file path when aFromGAC is false and the string chosen in the GAC picker when
    /// it is true.
    /// </summary>
    void LoadAssembly(string aLocator, bool aFromGAC) {
      Assembly xAsm;

      try {
        xAsm = App.Config.LoadAssembly(aLocator, aFromGAC);
      } catch (BadImageFormatException) {
        // A BadImageFormatException covers both non-.NET files and a processor-architecture
        // mismatch, so the message names both.
        MessageBox.Show("The selected file is not a .NET assembly or does not match the processor architecture.");
        return;
      } catch (Exception iExc) {
        MessageBox.Show(iExc.GetType().FullName+"\r\n"
          + "Error while loading assembly.\r\n"
          + iExc.Message);
        return;
      }

      // Check for duplicates
      if (App.Config.Assemblies.SingleOrDefault(q => q.Assembly == xAsm) != null) {
        MessageBox.Show("The selected assembly is already in the project.", "Duplicate Assembly");
        return;
      }

      // Test
      string lError = null;
      try {
        // Loading every type up front catches missing dependencies now instead of later, during
        // generation.
        xAsm.GetTypes();

      } catch (ReflectionTypeLoadException iEx) {
        // Only the first loader exception is shown, though there may be several.
        lError = "[ReflectionTypeLoadException]\r\n" + iEx.LoaderExceptions[0].Message;

      } catch (Exception iEx) {
        lError = iEx.Message;
      }

      if (lError != null) {
        MessageBox.Show("Unable to load assembly:\r\n"+lError);
        return;
      }

      // Reached only when the load succeeded, the assembly is new and all its types loaded.
      App.Config.AddAsm(xAsm);
      App.Refresh();
    }


    private void dgrdAsms_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      // Clear grid
      foreach (UIElement lEl in gridDetails.Children) {
        if (lEl is TextBlock) {
          if (Grid.GetColumn(lEl) == 1) (lEl as TextBlock).Text = "";
        }
      }

      var xItem = dgrdAsms.SelectedItem as Item;
      if (xItem != null) {
        var xAsm = xItem.AsmRef.Assembly;
        tblkFullName.Text       = xAsm.FullName;
        tblkLocation.Text       = xAsm.Location;
        tblkRuntimeVersion.Text = xAsm.ImageRuntimeVersion;
        tblkArchitecture.Text   = xItem.AsmRef.Architecture;
      }
    }


    private void mitmEditTypes_Click(object sender, RoutedEventArgs e) {
      var xItem = dgrdAsms.SelectedItem as Item;
      // Opens the types editor for just this assembly; the same Types panel shows all used types
      // when given a null AsmRef.
      var xTypes = new Types(xItem.Name, xItem.AsmRef);
      App.MainWindow.LoadPanel(xTypes);
    }


    private void linkAddGAC_Click(object sender, RoutedEventArgs e) {
      var xSel = AddGACAsm.Select();
      // A null result means nothing was chosen.
      if (xSel != null) LoadAssembly(xSel, true);
    }


    private void linkAddUser_Click(object sender, RoutedEventArgs e) {
      try {
        // The final true argument is passed through to Dialogs.OpenFile; any exception it throws
        // is shown as a message box.
        var xFileName = Dialogs.OpenFile("Select .NET Assembly", ".dll",
          "Libraries|*.dll|Executables|*.exe|All Files|*.*", true
        );
        if (xFileName != null) LoadAssembly(xFileName, false);
      } catch (Exception iExc) {
        MessageBox.Show(iExc.Message);
      }
    }

  } // class
}
