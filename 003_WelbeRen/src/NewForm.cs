using System;
using System.Windows.Forms;

namespace WelbeRen
{
    /// <summary>
    /// Represents a top-level window asking the user whether to create a new project or open an existing one.
    /// </summary>
    public partial class NewForm : Form
    {
        /// <summary>
        /// Initializes a new instance of <see cref="NewForm"/>.
        /// </summary>
        public NewForm()
        {
            InitializeComponent();
        }

        // Event handlers
        private void butnOpen_Click(object sender, EventArgs e)
        {
            // Cancelling leaves this dialog open.
            if (dialogOpenProject.ShowDialog() == DialogResult.OK)
            {
                OpenForm o = new OpenForm(dialogOpenProject.FileName);
                // The window is hidden, not closed, while the modal child runs; Close follows once
                // the child returns.
                this.Hide();
                o.ShowDialog();
                Close();
            }
        }

        private void butnNew_Click(object sender, EventArgs e)
        {
            if (dialogNewProject.ShowDialog() == DialogResult.OK)
            {
                // The project is created before the editor is constructed, so the editor opens a
                // file already set up.
                ConfigurationFile.CreateProject(dialogNewProject.FileName);
                EditForm n = new EditForm(dialogNewProject.FileName);
                this.Hide();
                n.ShowDialog();
                Close();
            }
        }
    }
}
