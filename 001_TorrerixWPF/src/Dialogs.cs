using System.Windows;
using Microsoft.Win32;

namespace Torrerix.WPF
{
    public static class Dialogs
    {
        /// <summary>
        /// True when the user answers Yes.
        /// </summary>
        public static bool YesNo(string aTitle, string aText)
        {
            return MessageBox.Show(aText, aTitle, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// The chosen file's path, or null when cancelled.
        /// </summary>
        public static string OpenFile(string aTitle, string aDefaultExt, string aFilter, bool aMustExist)
        {
            var xDialog = new OpenFileDialog { Title = aTitle, DefaultExt = aDefaultExt, Filter = aFilter, CheckFileExists = aMustExist };
            return xDialog.ShowDialog() == true ? xDialog.FileName : null;
        }
    }
}
