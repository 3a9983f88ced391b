/*
 * Start window for an existing project file, showing its path and offering two actions. Modify
 * opens the edit window modally and returns here. Generate hides this window, runs the generation
 * window modally, and then closes this one.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WelbeRen
{
  public class OpenForm : Form
  {
    // ========================================================================
    protected string mProject;
    private Button butnGenerate;
    private Label label1;
    private Button butnModify;
    private Label label2;
    private Label lablCurrentProject;
    private IContainer components = null;

    // ========================================================================
    public OpenForm( string aProject )
    {
      InitializeComponent(); mProject = aProject; lablCurrentProject.Text = aProject;
    }

    // ========================================================================
    private void butnGenerate_Click( object sender, EventArgs e )
    {
      // Hidden first so only the generation window stays on screen.
      this.Hide();
      GenerateForm f = new GenerateForm( mProject );
      f.ShowDialog();
      // This form is the one passed to Application.Run, so closing it ends the program after
      // generation.
      Close();
    }

    // ========================================================================
    private void butnModify_Click( object sender, EventArgs e )
    {
      using (EditForm f = new EditForm( mProject ))
        f.ShowDialog();
    }

    // ========================================================================
    protected override void Dispose( bool disposing )
    {
      if (disposing && components != null)
        components.Dispose();
      base.Dispose( disposing );
    }

    #region Windows Form Designer generated code

    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OpenForm));
      this.butnGenerate = new System.Windows.Forms.Button();
      this.label1 = new System.Windows.Forms.Label();
      this.butnModify = new System.Windows.Forms.Button();
      this.label2 = new System.Windows.Forms.Label();
      this.lablCurrentProject = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // butnGenerate
      // 
      this.butnGenerate.FlatAppearance.BorderSize = 0;
      this.butnGenerate.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.butnGenerate.Image = ((System.Drawing.Image)(resources.GetObject("butnGenerate.Image")));
      this.butnGenerate.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.butnGenerate.Location = new System.Drawing.Point(48, 169);
      this.butnGenerate.Name = "butnGenerate";
      this.butnGenerate.Size = new System.Drawing.Size(313, 59);
      this.butnGenerate.TabIndex = 2;
      this.butnGenerate.Text = "&Generate Delphi source files for this project file.";
      this.butnGenerate.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.butnGenerate.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
      this.butnGenerate.UseVisualStyleBackColor = true;
      this.butnGenerate.Click += new System.EventHandler(this.butnGenerate_Click);
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label1.ForeColor = System.Drawing.SystemColors.Highlight;
      this.label1.Location = new System.Drawing.Point(14, 16);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(137, 20);
      this.label1.TabIndex = 3;
      this.label1.Text = "Choose an action.";
      // 
      // butnModify
      // 
      this.butnModify.FlatAppearance.BorderSize = 0;
      this.butnModify.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.butnModify.Image = ((System.Drawing.Image)(resources.GetObject("butnModify.Image")));
      this.butnModify.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.butnModify.Location = new System.Drawing.Point(48, 104);
      this.butnModify.Name = "butnModify";
      this.butnModify.Size = new System.Drawing.Size(313, 59);
      this.butnModify.TabIndex = 4;
      this.butnModify.Text = "&Modify this CrossTalk Project.";
      this.butnModify.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      this.butnModify.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
      this.butnModify.UseVisualStyleBackColor = true;
      this.butnModify.Click += new System.EventHandler(this.butnModify_Click);
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(45, 49);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(79, 13);
      this.label2.TabIndex = 5;
      this.label2.Text = "Current project:";
      // 
      // lablCurrentProject
      // 
      this.lablCurrentProject.Location = new System.Drawing.Point(45, 62);
      this.lablCurrentProject.Name = "lablCurrentProject";
      this.lablCurrentProject.Size = new System.Drawing.Size(316, 36);
      this.lablCurrentProject.TabIndex = 6;
      this.lablCurrentProject.Text = "Current project:";
      // 
      // OpenForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(401, 235);
      this.Controls.Add(this.lablCurrentProject);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.butnModify);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.butnGenerate);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.Name = "OpenForm";
      this.Text = "CrossTalk Project Manager";
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion
  }
}
