using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using BackgroundLogging;

namespace SelbeRia {
    public class SelbeRia : ServiceBase {
        Scheduler _checkTAQScheduler = null;
        AutoResetEvent BackendWaiter = null;
        public static SelbeRia Instance
        {
            get { return _instance; }
            set { _instance = value; }
        }
        private static SelbeRia _instance;

        public SelbeRia(AutoResetEvent waiter) {
            BackendWaiter = waiter;
            _instance = this;
        }

        protected override void OnStart(string[] args) {
            base.OnStart(args);
            try {
                _checkTAQScheduler = new Scheduler(BackendWaiter, false);
                _checkTAQScheduler.Start();
            } catch (Exception _ex) {
                FileLogger.Append("SelbeRia.OnStart", "Exception catched in OnStart.", false);
                FileLogger.LogMessage(_ex.Message, false);
                FileLogger.LogMessage(_ex.StackTrace, false);
            }
        }

        protected override void OnStop() {
            base.OnStop();
            try {
                if (_checkTAQScheduler != null) {
                    _checkTAQScheduler.Stop();
                }
            } catch (Exception _ex) {
                FileLogger.Append("SelbeRia.OnStop", "Exception catched in OnStop.", false);
                FileLogger.LogMessage(_ex.Message, false);
                FileLogger.LogMessage(_ex.StackTrace, false);
            }            
        }

        protected override void OnPause() {
            base.OnPause();
            if( _checkTAQScheduler != null) {
                _checkTAQScheduler.Stop();
            }
        }

        protected override void OnContinue() {
            base.OnContinue();            
            _checkTAQScheduler = new Scheduler(BackendWaiter, false);
            _checkTAQScheduler.Start();
        }

    }
}
