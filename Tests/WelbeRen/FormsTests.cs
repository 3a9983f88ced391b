/*
 * Drives the WinForms front end in-process: the New, Open, Edit, TypeInfo and Generate forms, the
 * program's entry point and Helper.ShowEditForm. Modal dialogs and message boxes block the calling
 * thread, so WhileShown runs a timer that finds each newly visible form and hands it to a callback
 * that closes or answers it, letting the blocking call return. Find looks controls up by designer
 * name, and Invoke calls private event handlers by reflection, so renaming either breaks these
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using WelbeRen;
using Xunit;

namespace Tests.WelbeRen
{
  public class FormsTests
  {
    /// <summary>
    /// Runs aAction, handing each form that it shows to aOnForm (which closes it); returns them.
    /// </summary>
    static List<Form> WhileShown(Action aAction, Action<Form> aOnForm)
    {
      // Forms open beforehand are excluded, so only forms opened by the action are reported.
      var xBefore = Application.OpenForms.Cast<Form>().ToList();
      var xSeen = new List<Form>();
      // A WinForms timer ticks on the UI thread inside the modal message loop of a dialog shown by
      // aAction, which is how it reaches that dialog.
      var xTimer = new Timer { Interval = 200 };
      xTimer.Tick += (s, e) =>
      {
        // Except(xSeen) stops a form still open on a later tick from being handed over twice.
        // ToList takes a copy because closing a form changes OpenForms.
        foreach (var xForm in Application.OpenForms.Cast<Form>().Except(xBefore).Except(xSeen).Where(q => q.Visible).ToList())
        {
          xSeen.Add(xForm);
          aOnForm(xForm);
        }
      };
      xTimer.Start();
      try
      {
        aAction();
      }
      finally
      {
        // Disposing stops the timer so it cannot act on forms opened by later tests.
        xTimer.Dispose();
      }
      return xSeen;
    }

    static T Find<T>(Form aForm, string aName) where T : Control
    {
      // Searches nested containers too; Single throws if the name matches no control or more than
      // one.
      return (T)aForm.Controls.Find(aName, true).Single();
    }

    static void Invoke(Form aForm, string aHandler)
    {
      // The form itself is passed as the sender, with empty event arguments.
      aForm.GetType().GetMethod(aHandler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(aForm, new object[] { aForm, EventArgs.Empty });
    }

    [Fact]
    public void NewFormCreatesAProjectForTheEditor()
    {
      using (var xForm = new NewForm())
      {
        Assert.NotNull(Find<Button>(xForm, "butnNew").Image);
        Assert.NotNull(xForm.Icon);
      }
      var xPath = Path.Combine(TestProject.Dir(), "new.ctp");
      ConfigurationFile.CreateProject(xPath);
      using (var xEdit = new EditForm(xPath))
      {
        // The editor shows the one assembly that CreateProject writes.
        Assert.Equal(new[] { "mscorlib" }, Find<ListBox>(xEdit, "lboxAssemblies").Items.Cast<object>().Select(q => q.ToString()));
      }
    }

    [Fact]
    public void StartOpensTheProjectOrSaysItIsMissing()
    {
      var xProject = TestProject.Sample();
      using (var xForm = new OpenForm(xProject))
      {
        Assert.Equal(xProject, Find<Label>(xForm, "lablCurrentProject").Text);
        Assert.NotNull(Find<Button>(xForm, "butnGenerate").Image);
      }

      // EntryPoint is the program's Main. With a project path it shows OpenForm, and with a
      // missing file it shows a message box. WhileShown closes each one so Main returns.
      var xMain = typeof(OpenForm).Assembly.EntryPoint;
      var xShown = WhileShown(() => xMain.Invoke(null, new object[] { new[] { xProject } }), q => q.Close());
      Assert.IsType<OpenForm>(xShown.Single());
      xShown = WhileShown(() => xMain.Invoke(null, new object[] { new[] { "missing.ctp" } }), q => q.Close());
      Assert.Contains("MessageBox", xShown.Single().GetType().Name);
    }

    [Fact]
    public void EditFormChangesAssembliesAndTypes()
    {
      var xProject = TestProject.Sample();
      using (var xForm = new EditForm(xProject))
      {
        xForm.Show();
        var xAsms = Find<ListBox>(xForm, "lboxAssemblies");
        var xTypes = Find<CheckedListBox>(xForm, "lboxTypes");
        var xRemove = Find<Button>(xForm, "butnRemove");
        // Sample names System.Xml and Fixture, and mscorlib is added on load.
        Assert.Equal(3, xAsms.Items.Count);

        xForm.AddAssembly(typeof(Uri).Assembly.FullName, true);
        // Adding System twice and Fixture again leaves one entry each, so only System is new.
        xForm.AddAssembly(typeof(Uri).Assembly.FullName, true);
        xForm.AddAssembly(TestProject.FixturePath, false);
        Assert.Equal(new[] { "System.Xml", "Fixture", "mscorlib", "System" }, xAsms.Items.Cast<object>().Select(q => q.ToString()));

        xAsms.SelectedIndex = 2;
        // Remove is disabled while mscorlib, at index 2, is selected.
        Assert.False(xRemove.Enabled);
        xAsms.SelectedIndex = 3;
        xRemove.PerformClick();
        Assert.Equal(3, xAsms.Items.Count);

        xAsms.SelectedIndex = 1;
        var xFixture = (ConfigurationFile.AsmRef)xAsms.SelectedItem;
        // Sample's Fixture block lists Counter and Shade, both shown checked. Unchecking Shade
        // updates the AsmRef's Types at once.
        Assert.Contains("Fixture.Counter", xTypes.CheckedItems.Cast<string>());
        xTypes.SetItemChecked(xTypes.Items.IndexOf("Fixture.Shade"), false);
        Assert.Equal(new[] { "Fixture.Counter" }, xFixture.Types);
        Find<CheckBox>(xForm, "chckAllTypes").Checked = true;
        Assert.True(xFixture.GenerateAllTypes);
        // Turning on all types disables the per-type list.
        Assert.False(xTypes.Enabled);

        Find<Button>(xForm, "butnSave").PerformClick();
        Assert.Contains("USER:..\\Fixture.dll\n*\n", File.ReadAllText(xProject));
        // The prefix "GAC:System," tells the removed System apart from System.Xml.
        Assert.DoesNotContain("GAC:System,", File.ReadAllText(xProject));

        // An assembly name that cannot be resolved shows a message box instead of throwing.
        var xShown = WhileShown(() => xForm.AddAssembly("No.Such.Assembly", true), q => q.Close());
        Assert.Contains("MessageBox", xShown.Single().GetType().Name);
      }
    }

    [Fact]
    public void ClosingWithChangesAsksToSave()
    {
      var xProject = TestProject.Sample();
      var xForm = new EditForm(xProject);
      xForm.Show();
      xForm.AddAssembly(typeof(Uri).Assembly.FullName, true);
      // Setting DialogResult on the modal prompt closes it with Yes, and the project is then saved
      // before the form closes.
      var xShown = WhileShown(() => xForm.Close(), q => q.DialogResult = DialogResult.Yes);
      Assert.Single(xShown);
      Assert.Contains("GAC:" + typeof(Uri).Assembly.FullName, File.ReadAllText(xProject));
    }

    [Fact]
    public void TypeInfoShowsMembersWithSkipReasons()
    {
      using (var xForm = new TypeInfoForm(typeof(Fixture.Counter)))
      {
        Assert.Equal("Fixture.Counter", xForm.Text);
        var xProps = Find<ListView>(xForm, "lstvProps").Items.Cast<ListViewItem>().ToList();
        var xHistory = xProps.Single(q => q.Text == "History");
        // SubItems[2] holds the skip reason, and skipped members are drawn red.
        Assert.Equal("Generic Type", xHistory.SubItems[2].Text);
        Assert.Equal(System.Drawing.Color.Red, xHistory.ForeColor);
        Assert.NotEqual(System.Drawing.Color.Red, xProps.Single(q => q.Text == "Value").ForeColor);
        var xMethods = Find<ListView>(xForm, "lstvMethods").Items.Cast<ListViewItem>().Select(q => q.Text).ToList();
        Assert.Contains("Point", xMethods);
        // The IntPtr and UIntPtr overloads are listed under separate names.
        Assert.Contains("Point2", xMethods);
        Assert.Contains("Step", Find<ListView>(xForm, "lstvFields").Items.Cast<ListViewItem>().Select(q => q.Text));
        Assert.Equal("Changed", Find<ListView>(xForm, "lstvEvents").Items[0].Text);
      }

      using (var xEdit = new EditForm(TestProject.Sample()))
      {
        xEdit.Show();
        Find<ListBox>(xEdit, "lboxAssemblies").SelectedIndex = 1;
        Find<CheckedListBox>(xEdit, "lboxTypes").SelectedItem = "Fixture.Counter";
        // Calls the double-click handler directly; it opens TypeInfoForm for the selected type.
        var xShown = WhileShown(() => Invoke(xEdit, "lboxTypes_DoubleClick"), q => q.Close());
        Assert.Equal("Fixture.Counter", ((TypeInfoForm)xShown.Single()).Text);
      }
    }

    [Fact]
    public void GenerateFormWritesUnitsAndLog()
    {
      var xProject = TestProject.Sample();
      using (var xForm = new GenerateForm(xProject))
      {
        xForm.Show();
        // One DoEvents pass after Show is enough for the log to end with Completed.
        Application.DoEvents();
        var xLog = Find<ListBox>(xForm, "lboxLog");
        Assert.Equal("Completed", xLog.Items[xLog.Items.Count - 1]);
        Assert.Contains("  Using Counter", xLog.Items.Cast<string>());
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(xProject), "NET.Fixture.pas")));
        // This form names its log by adding .log to the whole project path, while the console
        // changes the extension instead.
        Assert.Contains("  Using Counter", File.ReadAllText(xProject + ".log"));

        // The first context-menu item copies the log to the clipboard.
        xLog.ContextMenuStrip.Items[0].PerformClick();
        Assert.Contains("  Using Counter", Clipboard.GetText());
      }
    }

    [Fact]
    public void ShowEditFormTakesTheTitle()
    {
      // ShowEditForm runs until the editor is closed, so the form is taken from WhileShown's list.
      var xShown = WhileShown(() => Helper.ShowEditForm(TestProject.Sample(), "My title"), q => q.Close());
      Assert.Equal("My title", ((EditForm)xShown.Single()).Text);
    }
  }
}
