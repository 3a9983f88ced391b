namespace WelbeRen
{
    partial class NewForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NewForm));
            this.butnNew = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.butnOpen = new System.Windows.Forms.Button();
            this.dialogOpenProject = new System.Windows.Forms.OpenFileDialog();
            this.dialogNewProject = new System.Windows.Forms.SaveFileDialog();
            this.SuspendLayout();
            // 
            // butnNew
            // 
            this.butnNew.FlatAppearance.BorderSize = 0;
            this.butnNew.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butnNew.Image = ((System.Drawing.Image)(resources.GetObject("butnNew.Image")));
            this.butnNew.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.butnNew.Location = new System.Drawing.Point(45, 55);
            this.butnNew.Name = "butnNew";
            this.butnNew.Size = new System.Drawing.Size(313, 59);
            this.butnNew.TabIndex = 9;
            this.butnNew.Text = "Create a &new CrossTalk project.";
            this.butnNew.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.butnNew.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.butnNew.UseVisualStyleBackColor = true;
            this.butnNew.Click += new System.EventHandler(this.butnNew_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.SystemColors.Highlight;
            this.label1.Location = new System.Drawing.Point(12, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(137, 20);
            this.label1.TabIndex = 8;
            this.label1.Text = "Choose an action.";
            // 
            // butnOpen
            // 
            this.butnOpen.FlatAppearance.BorderSize = 0;
            this.butnOpen.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.butnOpen.Image = ((System.Drawing.Image)(resources.GetObject("butnOpen.Image")));
            this.butnOpen.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.butnOpen.Location = new System.Drawing.Point(45, 120);
            this.butnOpen.Name = "butnOpen";
            this.butnOpen.Size = new System.Drawing.Size(313, 59);
            this.butnOpen.TabIndex = 7;
            this.butnOpen.Text = "&Open an existing CrossTalk project.";
            this.butnOpen.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.butnOpen.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.butnOpen.UseVisualStyleBackColor = true;
            this.butnOpen.Click += new System.EventHandler(this.butnOpen_Click);
            // 
            // dialogOpenProject
            // 
            this.dialogOpenProject.DefaultExt = "ctp";
            this.dialogOpenProject.FileName = "openFileDialog1";
            this.dialogOpenProject.Filter = "CrossTalk Projects|*.ctp";
            // 
            // dialogNewProject
            // 
            this.dialogNewProject.CreatePrompt = true;
            this.dialogNewProject.DefaultExt = "ctp";
            this.dialogNewProject.Filter = "CrossTalk Projects|*.ctp";
            // 
            // NewForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(369, 198);
            this.Controls.Add(this.butnNew);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.butnOpen);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "NewForm";
            this.Text = "CrossTalk Project Manager";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button butnNew;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button butnOpen;
        private System.Windows.Forms.OpenFileDialog dialogOpenProject;
        private System.Windows.Forms.SaveFileDialog dialogNewProject;
    }
}
