using System.Linq;
using System.Windows.Media;

namespace Torrerix.WPF.Colors
{
    public static class App
    {
        public static SolidColorBrush Active
        {
            get
            {//- se le asigna un valor
                // System brushes are returned directly; these are frozen, so callers cannot modify
                // them and must clone to change a colour.
                return System.Windows.SystemColors.ActiveCaptionBrush;
            }
        }
        public static SolidColorBrush Inactive
        {
            get
            {//- se le asigna un valor
                return System.Windows.SystemColors.InactiveCaptionBrush;
            }
        }
        public static SolidColorBrush Space //- from Listener
        {
            get { return System.Windows.SystemColors.AppWorkspaceBrush; }
        }
    }

    public static class Text
    {
        public static SolidColorBrush Default
        {
            get
            {//- se le asigna un valor
                return System.Windows.SystemColors.WindowTextBrush;
            }
        }
        public static SolidColorBrush Disabled
        {
            get
            {//- se le asigna un valor
                // A new brush is parsed on every read, so callers never share one instance and
                // reference comparisons between reads fail.
                return (SolidColorBrush)(new System.Windows.Media.BrushConverter()).ConvertFrom("#A0A0A0");
            }
        }
        public static SolidColorBrush Deemphasized
        {
            get
            {//- se le asigna un valor
                // Shares the same fixed grey as Disabled, including a fresh instance per read.
                return Disabled;
            }
        }
        public static SolidColorBrush Highlight
        {
            get
            {//- se le asigna un valor
                return System.Windows.SystemColors.HighlightTextBrush;
            }
        }
    }
}
