/*
 * Runs the handlers of the Run event on a new STA thread, which WPF objects need; call Start
 * before Join, since Join waits on that thread.
 */
using System;
using System.Threading;

namespace CrossTalkRight {
    public class STAThread {
        private Thread _t;

        public event EventHandler Run;

        public void Start(bool background) {
            _t = new Thread(ThreadStart);
            _t.IsBackground = background;
            // Must come before Start, because the apartment state can't change once the thread
            // runs.
            _t.SetApartmentState(ApartmentState.STA);
            _t.Start();
        }
        
        private void ThreadStart() {
            if(Run != null) {
                Run(this, EventArgs.Empty);
            }
        }
        
        public void Join() {
            _t.Join();
        }
    }
}
