/*
 * Windows service host. OnStart builds one ConfigManager and passes it to every other object,
 * validates the license, then creates the queue, OCI, log-puller and main sync objects in
 * dependency order. It then starts four timers: log cleanup every 24 hours, config reload every
 * 180 minutes, license check every 397 minutes, and the main sync at an interval TimeExec
 * computes. Each handler stops its own timer before working and starts it again afterwards, so a
 * slow pass cannot overlap the next one. OnStop closes the queue connection and stops all four
 * timers.
 */
using SyncOCI.Core;
using SyncOCI.Licensing;
using System;
using System.ServiceProcess;
using System.Timers;

namespace SyncOCI
{
    public partial class SyncOCIService : ServiceBase
    {
        /// <summary>
        /// Shared by reference with lc, rbMQ, ocim, lp and sOci, so changes made to it here are
        /// seen by all of them.
        /// </summary>
        private ConfigManager cm;
        private Timer timerMain = null;
        private Timer timerLogs = null;
        private Timer timerConfigManager = null;
        private Timer timerLicensing = null;
        private Licensing.Licensing lc = null;
        private RabbitManager rbMQ = null;
        private OCIManager ocim = null;
        private SyncOCIMain sOci = null;
        private LogPuller lp = null;

        public SyncOCIService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// OnStart ignores args, so passing null runs the normal start path outside the service
        /// control manager.
        /// </summary>
        public void OnDebug()
        {
            OnStart(null);
        }

        private void TimerMain(object sender, ElapsedEventArgs a)
        {
            try
            {
                cm.logger.Log("INFO", "TimerMain:start");
                // Stopped first so the timer cannot fire again while a long GetElementsToSync pass
                // is still running.
                timerMain.Stop();

                sOci.GetElementsToSync();
                return;
            }
            catch (Exception e)
            {

                cm.logger.Log("ERROR", "Exception-TimerMain: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                // The rethrown Exception carries no message or inner exception, so the log line
                // above is the only record of the cause.
                throw new Exception();
            }
            finally
            {
                // Recomputed on every pass because TimeExec measures from the current time and
                // rereads DELTA_TIMER_IN_MIN, which the config reload may have changed.
                timerMain.Interval = TimeExec();
                timerMain.Start();
            }
        }

        private void TimerManagerElapsed(object sender, ElapsedEventArgs a)
        {
            cm.logger.Log("INFO", "TimerManagerElapsed:start");
            timerConfigManager.Stop();
            // The catch means a failed reload still reaches the restart below.
            try
            {
                // A fresh ConfigManager reads the settings again, and the fields below are copied
                // onto the existing cm rather than replacing it. Replacing it would leave the
                // other objects on the old instance. Only the listed fields change, and LICENSED
                // is not recomputed until the license timer runs.
                ConfigManager c = new ConfigManager();

                cm.MAIN_DOMAIN = c.MAIN_DOMAIN;
                cm.COMPARTMENT_VERSION = c.COMPARTMENT_VERSION;
                cm.AVAILABILITYDOMAIN_VERSION = c.AVAILABILITYDOMAIN_VERSION;
                cm.LOGGER_LEVEL = c.LOGGER_LEVEL;
                cm.LOG_PULLER_INTERVAL_IN_MIN = c.LOG_PULLER_INTERVAL_IN_MIN;
                cm.DELTA_TIMER_IN_MIN = c.DELTA_TIMER_IN_MIN;
                cm.MQ_AUTH_TYPE = c.MQ_AUTH_TYPE;
                cm.MQ_HOSTNAME = c.MQ_HOSTNAME;
                cm.MQ_VIRTUALHOST = c.MQ_VIRTUALHOST;
                cm.MQ_PORT = c.MQ_PORT;
                cm.MQ_USERNAME = c.MQ_USERNAME;
                cm.MQ_PASSWORD = c.MQ_PASSWORD;
                cm.MQ_EXCHANGE_NAME = c.MQ_EXCHANGE_NAME;
                cm.MQ_INTEGRATION_QUEUE_NAME = c.MQ_INTEGRATION_QUEUE_NAME;
                cm.MQ_SYNCPROXY_QUEUE_NAME = c.MQ_SYNCPROXY_QUEUE_NAME;
                cm.MQ_SYNCOCI_QUEUE_NAME = c.MQ_SYNCOCI_QUEUE_NAME;
                cm.MQ_LOGPULLER_QUEUE_NAME = c.MQ_LOGPULLER_QUEUE_NAME;
                cm.MQ_INTEGRATION_ROUTING_KEY = c.MQ_INTEGRATION_ROUTING_KEY;
                cm.MQ_SYNCPROXY_ROUTING_KEY = c.MQ_SYNCPROXY_ROUTING_KEY;
                cm.MQ_SYNCOCI_ROUTING_KEY = c.MQ_SYNCOCI_ROUTING_KEY;
                cm.MQ_LOGPULLER_ROUTING_KEY = c.MQ_LOGPULLER_ROUTING_KEY;
                cm.LICENSE = c.LICENSE;
                cm.CONNECTIONS = c.CONNECTIONS;
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "When config timer elapsed: " + ex.Message + " | " + ex.StackTrace);
            }

            timerConfigManager.Start();
        }

        /// <summary>
        /// This event is executed every x time to delete older logs
        /// </summary>
        private void TimerLogElapsed(object sender, ElapsedEventArgs e)
        {
            cm.logger.Log("INFO", "Timer Log Elapsed");
            timerLogs.Stop();
            try
            {
                cm.logger.deleteOlder();
            }
            catch (Exception ex)
            {
                cm.logger.Log("ERROR", "When log timer elapsed: " + ex.Message + " | " + ex.StackTrace);
            }
            timerLogs.Start();
        }

        private void TimerLicensingElapsed(object sender, ElapsedEventArgs a)
        {
            cm.logger.Log("INFO", "TimerLicensingElapsed:start");
            timerLicensing.Stop();

            // There is no try here: an exception from ValidateLicense skips the restart below,
            // leaving the license timer stopped.
            lc.ValidateLicense();

            timerLicensing.Start();
        }

        protected override void OnStart(string[] args)
        {
            #region Initializing parameters
            // Created first because the logger and every object built after it come from this
            // instance.
            cm = new ConfigManager();
            cm.logger.Log("INFO", "OnStart Service loading the configuration");
            cm.logger.Log("INFO", "ConfigManager Singleton created");
            lc = new Licensing.Licensing(ref cm);
            cm.logger.Log("INFO", "Licensing Singleton created");
            // Runs before the other objects are built and sets the LICENSED flag read at the end
            // of OnStart; an exception here ends startup.
            lc.ValidateLicense();
            rbMQ = new RabbitManager(cm);
            cm.logger.Log("INFO", "RabbitManager Singleton created");
            ocim = new OCIManager(cm);
            cm.logger.Log("INFO", "OCIManager Singleton created");
            // LogPuller needs rbMQ, and SyncOCIMain needs rbMQ, ocim and lp, so this order must be
            // kept.
            lp = new LogPuller(cm, rbMQ);
            cm.logger.Log("INFO", "logPuller Singleton created");
            sOci = new SyncOCIMain(cm, rbMQ, ocim, lp);
            cm.logger.Log("INFO", "SyncOCI Singleton created");
            #endregion

            this.timerLogs = new Timer(TimeSpan.FromHours(24).TotalMilliseconds);
            this.timerLogs.Elapsed += new ElapsedEventHandler(this.TimerLogElapsed);
            this.timerLogs.Start();

            this.timerConfigManager = new Timer(TimeSpan.FromMinutes(180).TotalMilliseconds);
            this.timerConfigManager.Elapsed += new ElapsedEventHandler(this.TimerManagerElapsed);
            this.timerConfigManager.Start();


            this.timerLicensing = new Timer(TimeSpan.FromMinutes(397).TotalMilliseconds);
            this.timerLicensing.Elapsed += new ElapsedEventHandler(this.TimerLicensingElapsed);
            this.timerLicensing.Start();

            # region TimerMain

            // TimeExec throws if DELTA_TIMER_IN_MIN is not a number from 0 to 59, which ends
            // startup here.
            this.timerMain = new Timer(TimeExec());
            this.timerMain.Elapsed += new ElapsedEventHandler(this.TimerMain);
            this.timerMain.Start();
            #endregion


            #region SyncOCI main start
            sOci.ReaderSyncConfiguration();
            // This check runs after all four timers have started, so an unlicensed start only logs
            // and leaves the timers running.
            if (!cm.LICENSED)
            {
                cm.logger.Log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licensing.example");
                return;
            }
            else
            {
                cm.logger.Log("INFO", "Set new timer. Wait to Sync");
            }
            #endregion
            return;
        }

        /// <summary>
        /// Returns milliseconds until minute DELTA_TIMER_IN_MIN, second 10, of the next hour. With
        /// "15" at 10:42:30 the target is 10:15:10 plus one hour, 11:15:10, which gives 1,960,000
        /// ms. The result ranges from about 10 seconds to just under two hours, because the current
        /// hour's slot is always skipped.
        /// </summary>
        private double TimeExec()
        {
            cm.logger.Log("DEBUG", "start TimeExec");
            try
            {
                DateTime lastTime = DateTime.Now;
                DateTime nextTime = DateTime.Now;

                if (!string.IsNullOrEmpty(cm.DELTA_TIMER_IN_MIN))
                {
                    if (int.TryParse(cm.DELTA_TIMER_IN_MIN, out int minutes))
                    {
                        // DateTime's constructor throws for a minute outside 0 to 59, so the range
                        // is checked first to log a clear message.
                        if (minutes < 0 || minutes > 59)
                        {
                            cm.logger.Log("ERROR", "TimeExec: DELTA_TIMER_IN_MIN must be between 0 and 59.");
                            throw new ArgumentOutOfRangeException("DELTA_TIMER_IN_MIN", "DELTA_TIMER_IN_MIN must be between 0 and 59.");
                        }

                        nextTime = new DateTime(lastTime.Year, lastTime.Month, lastTime.Day, lastTime.Hour, minutes, 10);
                        nextTime = nextTime.AddHours(1);

                    }
                    else
                    {
                        cm.logger.Log("ERROR", "TimeExec: DELTA_TIMER_IN_MIN is not a valid number in .config file setup");
                        throw new ArgumentException("DELTA_TIMER_IN_MIN is not a valid number.");
                    }
                }
                else
                {
                    // An empty setting is only logged, and the next pass comes one hour from now.
                    cm.logger.Log("ERROR", "TimeExec: DELTA_TIMER_IN_MIN value is empty in .config file setup");
                    nextTime = lastTime.AddHours(1);
                }

                // Subtracting from lastTime, not a second DateTime.Now, keeps the interval
                // consistent with the time that was logged.
                double res = nextTime.Subtract(lastTime).TotalMilliseconds;
                cm.logger.Log("INFO", "TimeExec: current datetime;" + lastTime.ToString() + ". Next hour to sync: " + nextTime.ToString());

                return res;
            }
            catch (Exception e)
            {
                cm.logger.Log("ERROR", "Exception-TimeExec: " + e.Message + " | " + e.StackTrace + " [ " + e.GetType().ToString() + "]");
                // Like TimerMain, this rethrows a bare Exception, so the logged message and type
                // are the only record of what failed.
                throw new Exception();
            }
        }

        protected override void OnStop()
        {
            // Stop does not wait for a handler already running, so a pass in progress may still
            // use these objects.
            rbMQ.CloseRabbitConnection();
            timerMain.Stop();
            timerLogs.Stop();
            timerConfigManager.Stop();
            timerLicensing.Stop();
            cm.logger.Log("DEBUG", "Timer stopped");
            cm.logger.Log("INFO", "Service Stopped");
        }
    }
}
