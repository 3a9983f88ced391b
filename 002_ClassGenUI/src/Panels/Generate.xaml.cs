/*
 * Runs code generation on a BackgroundWorker thread and streams its progress messages into
 * lboxLog. Each message from GeneratorMaster arrives on the worker thread and is marshalled to the
 * UI thread through the static mGeneratePanel's Dispatcher. Execute must look up the list box's
 * inner ScrollViewer before any message arrives, because Log scrolls it.
 */
using WelbeRen;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ClassGenUI.Panels {
  public partial class Generate : Panel {
    /// <summary>
    /// Set by every constructor call, so the most recently created panel receives every message.
    /// </summary>
    static Generate    mGeneratePanel = null;
    ScrollViewer       mScrollViewer  = null;

    public Generate() {
      mGeneratePanel = this;
      InitializeComponent();
    }


    /// <summary>
    /// Depth-first search for the first element whose runtime type exactly equals aType, not a
    /// subclass. ApplyTemplate is called first so that templated children exist before they are
    /// counted.
    /// </summary>
    public static Visual GetDescendantByType(Visual aElement, Type aType) {
      if (aElement == null) {
        return null;
      }
      if (aElement.GetType() == aType) {
        return aElement;
      }
      Visual lFoundElement = null;

      if (aElement is FrameworkElement) {
        (aElement as FrameworkElement).ApplyTemplate();
      }

      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(aElement); i++) {
        Visual lChild = VisualTreeHelper.GetChild(aElement, i) as Visual;
        lFoundElement = GetDescendantByType(lChild, aType);
        if (lFoundElement != null) {
          break;
        }
      }

      return lFoundElement;
    }


    void Log(string aMsg) {
      lboxLog.Items.Add(aMsg);
      // Selecting the newest entry and scrolling keeps the latest message in view.
      lboxLog.SelectedIndex = lboxLog.Items.Count-1;
      mScrollViewer.ScrollToBottom();
    }


    void GeneratorMaster_OnMessage(string aMsg) {
      // Invoke blocks the worker until the line is added, so messages keep their order.
      mGeneratePanel.Dispatcher.Invoke(
        DispatcherPriority.Normal, new Action(
          delegate {
            mGeneratePanel.Log(aMsg);
          }
        )
      );
    }


    public void Execute() {
      // Must run before RunWorkerAsync, since Log uses mScrollViewer as soon as the first message
      // arrives.
      mScrollViewer = GetDescendantByType(lboxLog, typeof(ScrollViewer)) as ScrollViewer;
      var lWorker = new BackgroundWorker();
      lWorker.DoWork += (aSender, aArgs) => {
        // The using block disposes the generator even if Generate throws; the blank line and
        // "Completed" are logged only after a normal return.
        using (var lGen = new GeneratorMaster(App.Config, null)) {
          lGen.OnMessage += GeneratorMaster_OnMessage;
          lGen.Generate();
          lGen.DoOnMessage("");
          lGen.DoOnMessage("Completed");
        }
      };
      // Raised on the UI thread; a failed run logs its exception's message.
      lWorker.RunWorkerCompleted += (aSender, aArgs) => {
        if (aArgs.Error != null) {
          Log(aArgs.Error.Message);
        }
      };
      lWorker.RunWorkerAsync();
    }


  }
}
