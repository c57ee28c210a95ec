/*
 * Runs as a Windows service that creates and starts a Scheduler with the shared AutoResetEvent on
 * start and on continue, and stops it on stop and on pause. The constructor stores the most
 * recently created instance in a static property.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using BackgroundLogging;

namespace SelbeRia {
    public class SelbeRia : ServiceBase {
        Scheduler _scheduler = null;
        AutoResetEvent BackendWaiter = null;
        public static SelbeRia Instance
        {
            get { return _instance; }
            set { _instance = value; }
        }
        private static SelbeRia _instance;

        /// <summary>
        /// waiter is handed to every Scheduler this service creates.
        /// </summary>
        public SelbeRia(AutoResetEvent waiter) {
            BackendWaiter = waiter;
            _instance = this;
        }

        protected override void OnStart(string[] args) {
            base.OnStart(args);
            try {
                _scheduler = new Scheduler(BackendWaiter, false);
                _scheduler.Start();
            } catch (Exception _ex) {
                // Exceptions are logged and not rethrown, so the service still reports as started.
                FileLogger.Append("SelbeRia.OnStart", "Exception catched in OnStart.", false);
                FileLogger.LogMessage(_ex.Message, false);
                FileLogger.LogMessage(_ex.StackTrace, false);
            }
        }

        protected override void OnStop() {
            base.OnStop();
            try {
                if (_scheduler != null) {
                    _scheduler.Stop();
                }
            } catch (Exception _ex) {
                FileLogger.Append("SelbeRia.OnStop", "Exception catched in OnStop.", false);
                FileLogger.LogMessage(_ex.Message, false);
                FileLogger.LogMessage(_ex.StackTrace, false);
            }            
        }

        protected override void OnPause() {
            base.OnPause();
            if( _scheduler != null) {
                _scheduler.Stop();
            }
        }

        protected override void OnContinue() {
            base.OnContinue();            
            // A fresh Scheduler replaces the stopped one; unlike in OnStart, an exception here is
            // not caught.
            _scheduler = new Scheduler(BackendWaiter, false);
            _scheduler.Start();
        }

    }
}
