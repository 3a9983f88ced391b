using System.Windows.Controls;

namespace Torrerix.WPF.Controls.Rating
{
    // The five steps of Rating: blank placeholders for their art.
    public class Rating1 : UserControl { }
    public class Rating2 : UserControl { }
    public class Rating3 : UserControl { }
    public class Rating4 : UserControl { }
    public class Rating5 : UserControl { }
}
