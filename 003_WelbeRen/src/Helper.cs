/*
 * Opens the project edit window for a path with the given title and waits until it closes.
 */
using System.Windows.Forms;

namespace WelbeRen
{
  public class Helper
  {
    // ========================================================================
    public static void ShowEditForm(string projPath, string title)
    {
      using (var frm = new EditForm(projPath) { Text = title })
        frm.ShowDialog();
    }
  }
}
