/*
 * Base for all panels; Refresh does nothing unless overridden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ClassGenUI.Panels {
  public class Panel : UserControl {

    public virtual void Refresh() {}

  }
}
