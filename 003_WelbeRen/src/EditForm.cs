/*
 * A Windows Forms editor for one ConfigurationFile. The left list holds the project's assemblies.
 * The right checked list holds the usable types of the selected assembly, and a type is checked
 * when its full name is in that assembly's Types. ShowAssembly refills the right side whenever the
 * selection changes, with mFilling raised, and user edits go straight into the selected AsmRef.
 * Adding an assembly that is already in the project selects its entry instead. Closing with
 * IsDirty set asks whether to save, discard or stay.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace WelbeRen
{
  /// <summary>
  /// Edits one project file: its assemblies, and for each assembly all types or a checked choice
  /// of its usable types.
  /// </summary>
  public class EditForm : Form
  {
    // ========================================================================
    protected ConfigurationFile mConfig;
    // Set while the type list is filled, so its checks are not taken as edits.
    protected bool mFilling = false;
    private ListBox lboxAssemblies;
    private TextBox textGacName;
    private Button butnAddGac;
    private Button butnAddUser;
    private Button butnRemove;
    private CheckBox chckAllTypes;
    private CheckedListBox lboxTypes;
    private Button butnSave;
    private Label label1;
    private Label label2;
    private OpenFileDialog dialogAddUser;
    private IContainer components = null;

    // ========================================================================
    public EditForm( string aProject )
    {
      InitializeComponent();
      mConfig = new ConfigurationFile(aProject, true);
      Text = Text + " - " + aProject;
      // With no selection, RefreshAssemblies calls ShowAssembly directly, so the type controls
      // start empty and disabled.
      RefreshAssemblies(null);
    }

    // ========================================================================
    protected ConfigurationFile.AsmRef SelectedAsm
    {
      get { return lboxAssemblies.SelectedItem as ConfigurationFile.AsmRef; }
    }

    // ========================================================================
    protected void RefreshAssemblies( ConfigurationFile.AsmRef aSelect )
    {
      // Clearing the list drops the current selection, so a caller that wants an entry shown
      // passes it as aSelect.
      lboxAssemblies.Items.Clear();
      foreach (var lAsm in mConfig.Assemblies)
        lboxAssemblies.Items.Add(lAsm);
      lboxAssemblies.SelectedItem = aSelect;
      // A selected item is shown through SelectedIndexChanged.
      if (aSelect == null)
        ShowAssembly();
    }

    // ========================================================================
    protected void ShowAssembly()
    {
      var lAsm = SelectedAsm;
      // mFilling is raised before any control changes: setting chckAllTypes.Checked below raises
      // CheckedChanged, and both handlers return early while the flag is set instead of writing
      // into the assembly.
      mFilling = true;
      lboxTypes.BeginUpdate();
      lboxTypes.Items.Clear();
      // Remove is offered only for a selected assembly that is not in AlwaysIncludedAsms.
      butnRemove.Enabled = lAsm != null && !mConfig.AlwaysIncludedAsms.Contains(lAsm.Assembly);
      chckAllTypes.Enabled = lAsm != null;
      chckAllTypes.Checked = lAsm != null && lAsm.GenerateAllTypes;
      if (lAsm != null)
      {
        // Types are listed by full name in order. A name in lAsm.Types that GetUsableTypes does
        // not return gets no row.
        foreach (var lType in lAsm.GetUsableTypes().OrderBy(q => q.FullName))
          lboxTypes.Items.Add(lType.FullName, lAsm.Types.Contains(lType.FullName));
      }
      // The list stays disabled with no selection and while GenerateAllTypes is set.
      lboxTypes.Enabled = lAsm != null && !lAsm.GenerateAllTypes;
      lboxTypes.EndUpdate();
      mFilling = false;
    }

    // ========================================================================
    // An assembly already in the project is selected instead of being added again.
    protected bool SelectExisting( System.Reflection.Assembly aAsm )
    {
      // An entry matches when its Assembly compares equal to the one just loaded.
      var lAsm = mConfig.Assemblies.FirstOrDefault(q => q.Assembly == aAsm);
      if (lAsm != null)
        lboxAssemblies.SelectedItem = lAsm;
      return lAsm != null;
    }

    // ========================================================================
    // Adds a GAC assembly by name (AddGacAsm) or a user assembly file (AddUserAsm).
    public void AddAssembly( string aLocator, bool aFromGAC )
    {
      try
      {
        // The assembly is loaded first only to find out whether it is already listed. If it is
        // new, AddGacAsm or AddUserAsm creates the entry and RefreshAssemblies selects it. Any
        // exception from these calls ends in the message box below.
        if (!SelectExisting(mConfig.LoadAssembly(aLocator, aFromGAC)))
          RefreshAssemblies(aFromGAC ? mConfig.AddGacAsm(aLocator) : mConfig.AddUserAsm(aLocator));
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, "Cannot add " + aLocator);
      }
    }

    // ========================================================================
    private void butnAddGac_Click( object sender, EventArgs e )
    {
      // The trimmed text goes to AddAssembly as it is, even when empty.
      AddAssembly(textGacName.Text.Trim(), true);
    }

    // ========================================================================
    private void butnAddUser_Click( object sender, EventArgs e )
    {
      if (dialogAddUser.ShowDialog() == DialogResult.OK)
        AddAssembly(dialogAddUser.FileName, false);
    }

    // ========================================================================
    private void butnRemove_Click( object sender, EventArgs e )
    {
      // The button is enabled only for a selected assembly that is not always included.
      mConfig.Assemblies.Remove(SelectedAsm);
      // Nothing is selected afterwards, so the type list is emptied and disabled.
      RefreshAssemblies(null);
    }

    // ========================================================================
    private void lboxAssemblies_SelectedIndexChanged( object sender, EventArgs e )
    {
      ShowAssembly();
    }

    // ========================================================================
    private void chckAllTypes_CheckedChanged( object sender, EventArgs e )
    {
      // Programmatic changes made during ShowAssembly are ignored.
      if (mFilling || SelectedAsm == null)
        return;
      SelectedAsm.GenerateAllTypes = chckAllTypes.Checked;
      lboxTypes.Enabled = !chckAllTypes.Checked;
    }

    // ========================================================================
    private void lboxTypes_ItemCheck( object sender, ItemCheckEventArgs e )
    {
      if (mFilling || SelectedAsm == null)
        return;
      // ItemCheck fires before the check changes, so e.NewValue, not the item's current state,
      // decides whether the name is added to Types or removed from it.
      var lName = (string)lboxTypes.Items[e.Index];
      if (e.NewValue == CheckState.Checked)
        SelectedAsm.Types.Add(lName);
      else
        SelectedAsm.Types.Remove(lName);
    }

    // ========================================================================
    private void lboxTypes_DoubleClick( object sender, EventArgs e )
    {
      if (SelectedAsm == null || lboxTypes.SelectedItem == null)
        return;
      // The listed full name is turned back into a Type through the selected assembly's GetType.
      var f = new TypeInfoForm(SelectedAsm.Assembly.GetType((string)lboxTypes.SelectedItem));
      f.ShowDialog();
    }

    // ========================================================================
    private void butnSave_Click( object sender, EventArgs e )
    {
      mConfig.Save();
    }

    // ========================================================================
    private void EditForm_FormClosing( object sender, FormClosingEventArgs e )
    {
      // With no unsaved changes the form closes without asking.
      if (!mConfig.IsDirty)
        return;
      // Yes saves and then closes, No closes without saving, and Cancel sets e.Cancel to keep the
      // form open.
      switch (MessageBox.Show("Save the changes to " + mConfig.Project + "?", Text, MessageBoxButtons.YesNoCancel))
      {
        case DialogResult.Yes:
          mConfig.Save();
          break;
        case DialogResult.Cancel:
          e.Cancel = true;
          break;
      }
    }

    // ========================================================================
    protected override void Dispose( bool disposing )
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose( disposing );
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Builds the fixed-size layout and connects every event handler used above.
    /// </summary>
    private void InitializeComponent()
    {
      this.label1 = new System.Windows.Forms.Label();
      this.lboxAssemblies = new System.Windows.Forms.ListBox();
      this.textGacName = new System.Windows.Forms.TextBox();
      this.butnAddGac = new System.Windows.Forms.Button();
      this.butnAddUser = new System.Windows.Forms.Button();
      this.butnRemove = new System.Windows.Forms.Button();
      this.label2 = new System.Windows.Forms.Label();
      this.chckAllTypes = new System.Windows.Forms.CheckBox();
      this.lboxTypes = new System.Windows.Forms.CheckedListBox();
      this.butnSave = new System.Windows.Forms.Button();
      this.dialogAddUser = new System.Windows.Forms.OpenFileDialog();
      this.SuspendLayout();
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(12, 9);
      this.label1.Name = "label1";
      this.label1.Text = "Assemblies:";
      // 
      // lboxAssemblies
      // 
      this.lboxAssemblies.Location = new System.Drawing.Point(12, 25);
      this.lboxAssemblies.Name = "lboxAssemblies";
      this.lboxAssemblies.Size = new System.Drawing.Size(250, 238);
      this.lboxAssemblies.TabIndex = 0;
      this.lboxAssemblies.SelectedIndexChanged += new System.EventHandler(this.lboxAssemblies_SelectedIndexChanged);
      // 
      // textGacName
      // 
      this.textGacName.Location = new System.Drawing.Point(12, 272);
      this.textGacName.Name = "textGacName";
      this.textGacName.Size = new System.Drawing.Size(250, 20);
      this.textGacName.TabIndex = 1;
      // 
      // butnAddGac
      // 
      this.butnAddGac.Location = new System.Drawing.Point(12, 298);
      this.butnAddGac.Name = "butnAddGac";
      this.butnAddGac.Size = new System.Drawing.Size(250, 23);
      this.butnAddGac.TabIndex = 2;
      this.butnAddGac.Text = "Add &GAC assembly by name";
      this.butnAddGac.Click += new System.EventHandler(this.butnAddGac_Click);
      // 
      // butnAddUser
      // 
      this.butnAddUser.Location = new System.Drawing.Point(12, 327);
      this.butnAddUser.Name = "butnAddUser";
      this.butnAddUser.Size = new System.Drawing.Size(250, 23);
      this.butnAddUser.TabIndex = 3;
      this.butnAddUser.Text = "Add &user assembly...";
      this.butnAddUser.Click += new System.EventHandler(this.butnAddUser_Click);
      // 
      // butnRemove
      // 
      this.butnRemove.Location = new System.Drawing.Point(12, 356);
      this.butnRemove.Name = "butnRemove";
      this.butnRemove.Size = new System.Drawing.Size(250, 23);
      this.butnRemove.TabIndex = 4;
      this.butnRemove.Text = "&Remove assembly";
      this.butnRemove.Click += new System.EventHandler(this.butnRemove_Click);
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(278, 9);
      this.label2.Name = "label2";
      this.label2.Text = "Types (double-click for details):";
      // 
      // chckAllTypes
      // 
      this.chckAllTypes.AutoSize = true;
      this.chckAllTypes.Location = new System.Drawing.Point(281, 25);
      this.chckAllTypes.Name = "chckAllTypes";
      this.chckAllTypes.TabIndex = 5;
      this.chckAllTypes.Text = "&All types";
      this.chckAllTypes.CheckedChanged += new System.EventHandler(this.chckAllTypes_CheckedChanged);
      // 
      // lboxTypes
      // 
      this.lboxTypes.Location = new System.Drawing.Point(281, 48);
      this.lboxTypes.Name = "lboxTypes";
      this.lboxTypes.Size = new System.Drawing.Size(350, 304);
      this.lboxTypes.TabIndex = 6;
      this.lboxTypes.ItemCheck += new System.Windows.Forms.ItemCheckEventHandler(this.lboxTypes_ItemCheck);
      this.lboxTypes.DoubleClick += new System.EventHandler(this.lboxTypes_DoubleClick);
      // 
      // butnSave
      // 
      this.butnSave.Location = new System.Drawing.Point(556, 356);
      this.butnSave.Name = "butnSave";
      this.butnSave.Size = new System.Drawing.Size(75, 23);
      this.butnSave.TabIndex = 7;
      this.butnSave.Text = "&Save";
      this.butnSave.Click += new System.EventHandler(this.butnSave_Click);
      // 
      // dialogAddUser
      // 
      this.dialogAddUser.Filter = "Assemblies|*.dll;*.exe";
      // 
      // EditForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(643, 391);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.lboxAssemblies);
      this.Controls.Add(this.textGacName);
      this.Controls.Add(this.butnAddGac);
      this.Controls.Add(this.butnAddUser);
      this.Controls.Add(this.butnRemove);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.chckAllTypes);
      this.Controls.Add(this.lboxTypes);
      this.Controls.Add(this.butnSave);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.Name = "EditForm";
      this.Text = "CrossTalk Project Editor";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EditForm_FormClosing);
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion
  }
}
