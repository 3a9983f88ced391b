/*
 * Static wrappers that build a WPF visual tree: they set window and button content, nest elements
 * in stack panels, parse XAML into a flow document and size a reader. Each call must run on the
 * thread that owns the objects.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Markup;

namespace CrossTalkRight {
    public class WPFUtils {
        public static void SetButtonStringContent(Button b, string content) {
            b.Content = content;
        }

        public static void SetWindowButtonContent(Window w, Button b) {
            // A window holds one content object, so this replaces any earlier button or panel.
            w.Content = b;
        }
        
        public static void SetWindowStackPanelContent(Window w, StackPanel p) {
            w.Content = p;
        }
        
        public static void AddButtonToStackPanel(StackPanel p, Button b) {
            p.Children.Add(b);
        }
        
        public static void AddFlowDocumentReaderToStackPanel(StackPanel p, FlowDocumentReader d) {
            p.Children.Add(d);
        }
        
        public static void AddStackPanelToStackPanel(StackPanel parent, StackPanel child) {
            parent.Children.Add(child);    
        }
        
        public static FlowDocument ParseFlowDocument(string xaml) {
            // Malformed XAML throws from Parse, and the cast throws InvalidCastException when the
            // root element isn't a FlowDocument.
            return (FlowDocument)XamlReader.Parse(xaml);
        }
        
        public static void SetFlowDocumentReaderHeight(FlowDocumentReader r, int height) {
            r.Height = height;
        }
        
        public static void SetFlowDocumentReaderWidth(FlowDocumentReader r, int width) {
            r.Width = width;
        }
    }
}
