/*
 * Shows types in a filterable grid, in one of two modes. With an AsmRef it lists that assembly's
 * usable types, and the Used checkbox adds or removes each type's full name in that assembly's
 * Types list. With a null AsmRef it lists every type used across all configured assemblies, with
 * an Assembly column instead of options. LoadTypes rebuilds both the used-type list and the rows.
 * The grid binds to a default collection view whose Filter applies the show-only-used checkbox and
 * the text box, so those controls only refresh the view. The "generate all" checkbox writes
 * GenerateAllTypes back to the AsmRef and reloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Torrerix.WPF;

namespace ClassGenUI.Panels {
  public partial class Types : Panel {
    ObservableCollection<Item>  mItems     = new ObservableCollection<Item>();
    List<Type>                  mUsedTypes = new List<Type>();
    ICollectionView             mView;
    WelbeRen.ConfigurationFile.AsmRef mAsmRef;
    DataGridColumn              mColUsed;
    DataGridColumn              mColName;
    DataGridColumn              mColAsmName;

    /// <summary>
    /// The chckGenAll handlers are attached only after IsChecked is initialised, so setting the
    /// initial state does not write back to mAsmRef or reload. The Used column exists only with an
    /// AsmRef, which is why UpdateCheckboxes is called only then.
    /// </summary>
    public Types(string aDescr, WelbeRen.ConfigurationFile.AsmRef aAsmRef) {
      try {
        InitializeComponent();
      } catch (Exception iExc) {
        // The exception text is copied to the clipboard and shown, then rethrown so construction
        // still fails.
        Clipboard.SetText(iExc.ToString());
        MessageBox.Show(iExc.ToString());
        throw;
      }

      mAsmRef = aAsmRef;

      sitmDescr.Content = aDescr;

      if (aAsmRef == null) {
        spnlOptions.Visibility = Visibility.Collapsed;
        chckShowOnlyUsed.Visibility = Visibility.Collapsed;
      } else {
        mColUsed = dgrdTypes.AddCheckBoxColumn("Used");
        chckGenAll.IsChecked = mAsmRef.GenerateAllTypes;
        UpdateCheckboxes();
      }

      mColName = dgrdTypes.AddTextColumn("Name");

      if (aAsmRef == null) {
        mColAsmName = dgrdTypes.AddTextColumn("AssemblyName", "Assembly");
        mColAsmName.SetWidthStar();
      }

      LoadTypes();
      chckGenAll.Checked   += chckGenAll_Checked;
      chckGenAll.Unchecked += chckGenAll_Checked;

      tboxFilter.Focus();
    }


    void LoadTypes() {
      // Rebuilt from all configured assemblies on every load, so checks reflect the current
      // config. A listed name its assembly no longer holds gives a null entry, which is left out.
      mUsedTypes.Clear();
      foreach (var lAsm in App.Config.Assemblies) {
        mUsedTypes.AddRange(lAsm.GetTypes().Where(q => q != null));
      }

      mItems.Clear();
      if (mAsmRef == null) {
        foreach (var lType in mUsedTypes) {
          mItems.Add(new Item(lType, true));
        }
      } else {
        foreach (var lType in mAsmRef.GetUsableTypes()) {
          // A type is checked when the same Type object is among the used types of any configured
          // assembly.
          mItems.Add(new Item(lType, mUsedTypes.Contains(lType)));
        }
      }

      // Setting Filter on the default view is what lets RefreshGrid re-evaluate Filter for every
      // row.
      mView = CollectionViewSource.GetDefaultView(mItems);
      mView.Filter = Filter;
      dgrdTypes.ItemsSource = mView;

      mColName.SortBy();
    }


    public class Item {
      public readonly Assembly Assembly;
      public readonly Type     Type;

      public readonly string   mAssemblyName;
      public readonly string   mName;
      protected bool           mUsed;

      public Item(Type aType, bool aUsed) {
        Assembly       = aType.Assembly;
        mAssemblyName  = Assembly.FullName.Split(',')[0];
        Type           = aType;
        mUsed          = aUsed;
        // Keeps the last dot-separated segment: "A.B.C" gives "C", and a nested "A.Outer+Inner"
        // gives "Outer+Inner".
        mName          = aType.FullName.Split('.').Last();
      }


      public string AssemblyName {
        get { return mAssemblyName; }
      }


      public string Name {
        get { return mName; }
      }


      public bool Used {
        get { return mUsed; }
        // Single requires exactly one configured AsmRef for this assembly and throws otherwise.
        // The change goes into the config by FullName before mUsed is updated, and App.Refresh
        // runs in between.
        set {
          var xAsmRef = App.Config.Assemblies.Single(q => q.Assembly == Assembly);
          if (value)  xAsmRef.Types.Add(Type.FullName);
          else        xAsmRef.Types.Remove(Type.FullName);

          App.Refresh();
          mUsed = value;
        }
      }

    } // Item


    /// <summary>
    /// Text matching is case-insensitive and checks Type.Name, which excludes the namespace. For
    /// example "list" matches List`1.
    /// </summary>
    bool Filter(object aItem) {
      var xItem = aItem as Item;
      // IsChecked is nullable, so only an explicit true hides unused rows.
      if (chckShowOnlyUsed.IsChecked == true  &&  !xItem.Used) return false;

      string lFilter = tboxFilter.Text.Trim().ToLower();
      if (lFilter.Length > 0  &&  !xItem.Type.Name.ToLower().Contains(lFilter)) return false;

      return true;
    }


    void RefreshGrid() {
      mView.Refresh();
    }


    void chckShowOnlyUsed_Checked(object sender, RoutedEventArgs e) {
      RefreshGrid();
    }


    void chckShowOnlyUsed_Unchecked(object sender, RoutedEventArgs e) {
      RefreshGrid();
    }


    void tboxFilter_TextChanged(object sender, TextChangedEventArgs e) {
      RefreshGrid();
    }


    void UpdateCheckboxes() {
      bool xGenAll = chckGenAll.IsChecked.Value;
      // When all types are generated, per-type Used flags do not apply, so the column is hidden
      // and show-only-used is forced off.
      mColUsed.Visibility = xGenAll ? Visibility.Collapsed : Visibility.Visible;
      chckShowOnlyUsed.IsEnabled = !xGenAll;
      if (!chckShowOnlyUsed.IsEnabled) chckShowOnlyUsed.IsChecked = false;
    }


    /// <summary>
    /// Attached to both Checked and Unchecked, so it reads the current state instead of assuming
    /// one.
    /// </summary>
    void chckGenAll_Checked(object sender, RoutedEventArgs e) {
      UpdateCheckboxes();
      bool xGenAll = chckGenAll.IsChecked.Value;
      mAsmRef.GenerateAllTypes = xGenAll;
      LoadTypes();

      App.Refresh();
    }


    void dgrdTypes_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      // Clear grid
      foreach (UIElement lEl in gridDetails.Children) {
        if (lEl is TextBlock) {
          if (Grid.GetColumn(lEl) == 1) (lEl as TextBlock).Text = "";
        }
      }

      var xItem = dgrdTypes.SelectedItem as Item;
      if (xItem != null) {
        var xType = xItem.Type;
        tblkFullName.Text = xType.FullName;
        // BaseType is null for interfaces and for Object, and the field is then left blank.
        if (xType.BaseType != null) tblkBaseType.Text = xType.BaseType.FullName;
      }
    }


  } // Types
}
