/*
 * Window that runs one code generation as soon as it is shown. It lists each progress message in a
 * list box and mirrors the lines to a log file beside the project. The Shown handler opens the
 * log, builds a GeneratorMaster from the project's configuration and folder, subscribes to its
 * messages and runs it, then logs completion and closes the file. A context menu copies all listed
 * lines to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;

namespace WelbeRen
{
  public class GenerateForm : Form
  {
    // ========================================================================
    protected string mProject;
    private ListBox lboxLog;
    private ContextMenuStrip menuContext;
    private ToolStripMenuItem mitmCopy;
    /// <summary>
    /// Stays null when the log file cannot be opened, and Log then writes to the list box only.
    /// </summary>
    protected StreamWriter mLogFile = null;
    private IContainer components = null;

    // ========================================================================
    public GenerateForm( string aProject )
    {
      InitializeComponent(); mProject = aProject;
    }
    // ========================================================================
    protected void Log( string aMsg = "" )
    {
      // Selecting the new item scrolls the list to the latest message.
      lboxLog.SelectedIndex = lboxLog.Items.Add( aMsg );
      if (mLogFile != null)
        mLogFile.WriteLine(aMsg);
    }
    // ========================================================================
    protected void LogOpen()
    {
      // A project x.ctp gives x.ctp.log in the same folder, and the file is overwritten on each
      // run.
      var lFile = Path.ChangeExtension(mProject, ".ctp.log");
      try
      {
        mLogFile = new StreamWriter(lFile, false);
      }
      catch (Exception)
      {
        // The file failed to open, so this warning appears only in the list box.
        Log("WARNING: Cannot write to " + lFile);
      }
    }
    // ========================================================================
    protected void LogClose()
    {
      if (mLogFile != null)
        mLogFile.Close();
    }

    // ========================================================================
    private void GenerateForm_Shown( object sender, EventArgs e )
    {
      LogOpen();
      Log( "Starting Generation @ " + DateTime.Now.ToString( "U" ) );
      Log();
      try
      {
        // The run's messages come from this master's OnMessage; disposing it frees the single
        // generator slot for the next run.
        using (var lMaster = new GeneratorMaster(new ConfigurationFile( mProject, true ), Path.GetDirectoryName( mProject )))
        {
          lMaster.OnMessage += GeneratorMaster_OnMessage;
          lMaster.Generate();
        }
      }
      finally
      {
        // Runs even when generation throws, so the log file is closed; the exception still
        // propagates afterwards.
        Log();
        Log( "Completed" );
        LogClose();
      }
    }

    // ========================================================================
    private void GeneratorMaster_OnMessage( string aMsg )
    {
      Log( aMsg );
    }

    // ========================================================================
    private void mitmCopy_Click( object sender, EventArgs e )
    {
      var sb = new StringBuilder();
      // Every item was added by Log as a string, so the cast holds.
      foreach (string lMsg in lboxLog.Items)
        sb.AppendLine(lMsg);
      Clipboard.SetText(sb.ToString());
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
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GenerateForm));
      this.lboxLog = new System.Windows.Forms.ListBox();
      this.menuContext = new System.Windows.Forms.ContextMenuStrip(this.components);
      this.mitmCopy = new System.Windows.Forms.ToolStripMenuItem();
      this.menuContext.SuspendLayout();
      this.SuspendLayout();
      // 
      // lboxLog
      // 
      this.lboxLog.ContextMenuStrip = this.menuContext;
      this.lboxLog.Dock = System.Windows.Forms.DockStyle.Fill;
      this.lboxLog.FormattingEnabled = true;
      this.lboxLog.Location = new System.Drawing.Point(0, 0);
      this.lboxLog.Name = "lboxLog";
      this.lboxLog.ScrollAlwaysVisible = true;
      this.lboxLog.Size = new System.Drawing.Size(420, 359);
      this.lboxLog.TabIndex = 0;
      // 
      // menuContext
      // 
      this.menuContext.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mitmCopy});
      this.menuContext.Name = "menuContext";
      this.menuContext.Size = new System.Drawing.Size(195, 48);
      // 
      // mitmCopy
      // 
      this.mitmCopy.Name = "mitmCopy";
      this.mitmCopy.Size = new System.Drawing.Size(194, 22);
      this.mitmCopy.Text = "Copy Log to Clipboard";
      this.mitmCopy.Click += new System.EventHandler(this.mitmCopy_Click);
      // 
      // GenerateForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(420, 359);
      this.Controls.Add(this.lboxLog);
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MinimizeBox = false;
      this.Name = "GenerateForm";
      this.Text = "Generating Classes";
      this.Shown += new System.EventHandler(this.GenerateForm_Shown);
      this.menuContext.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    #endregion
  }
}
