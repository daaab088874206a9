/*
 * Appends leveled lines to one file per day, log-yyyy-MM-dd.log, inside logFolder, which must end
 * with a path separator because names are joined by plain concatenation. The LOGGER_LEVEL given at
 * construction decides which calls are written, and the constructor itself records a line when
 * that level is not a known value. deleteOlder prunes old files by creation time.
 */
using System;
using System.IO;

namespace SyncOCI.Core
{
    class Logger
    {

        private string logFolder;
        private String DELETE_OLDER_THAN_DAYS;
        private String VERSION;
        private String LOGGER_LEVEL;

        public Logger(string logFolder, String DELETE_OLDER_THAN_DAYS, String VERSION, String LOGGER_LEVEL)
        {
            this.logFolder = logFolder;
            this.DELETE_OLDER_THAN_DAYS = DELETE_OLDER_THAN_DAYS;
            this.VERSION = VERSION;
            this.LOGGER_LEVEL = LOGGER_LEVEL;
            MessageLoggerlevel();
        }



        /// <summary>
        /// Levels are compared case-sensitively: ERROR writes only ERROR entries, INFO writes ERROR
        /// and INFO, DEBUG writes all, and OFF or any other value writes nothing. With level INFO,
        /// a DEBUG call is dropped.
        /// </summary>
        public void Log(string logType, string textToLog, int counter = 0)
        {
            try
            {
                string date = DateTime.Now.ToString("yyyy-MM-dd");
                string path = logFolder + "log-" + date + ".log";

                if (LOGGER_LEVEL == "ERROR" && logType.Equals("ERROR")
                     || LOGGER_LEVEL == "INFO" && (logType.Equals("ERROR") || logType.Equals("INFO"))
                     || LOGGER_LEVEL == "DEBUG")
                {
                    using (StreamWriter w = new System.IO.StreamWriter(path, true))
                    {
                        w.WriteLine("V." + VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + "[" + logType + "]: " + textToLog);
                        w.Close();
                    }
                }
            }
            catch (IOException)
            {
                // An IOException, such as the file held by another writer, retries at once with
                // counter+1; starting from 0 that gives at most 11 attempts before the line is
                // lost. Other exceptions propagate.
                if (counter < 10)
                    Log(logType, textToLog, counter + 1);
            }
        }

        /// <summary>
        /// With DELETE_OLDER_THAN_DAYS 7, any file in the folder created more than 7 days before
        /// now is deleted; int.Parse throws if the setting is null or not a whole number.
        /// </summary>
        public void deleteOlder()
        {
            var files = Directory.GetFiles(logFolder);
            for (var index = 0; index < files.Length; index++)
            {
                var file = files[index];
                FileInfo fi = new FileInfo(file);
                if ((fi.CreationTime) < DateTime.Now.AddDays(-(int.Parse(DELETE_OLDER_THAN_DAYS))))
                {
                    fi.Delete();
                }
            }
        }


        /// <summary>
        /// Take the value inside .config file for logger_level nad check if it exist
        /// </summary>
        private void MessageLoggerlevel()
        {
            string date = DateTime.Now.ToString("yyyy-MM-dd");
            string path = logFolder + "log-" + date + ".log";
            // This write runs outside any try block, so an I/O failure here propagates out of the
            // constructor.
            if (LOGGER_LEVEL != "ERROR" && LOGGER_LEVEL != "INFO" && LOGGER_LEVEL != "DEBUG" && LOGGER_LEVEL != "OFF")
            {
                using (StreamWriter w = new System.IO.StreamWriter(path, true))
                {
                    w.WriteLine("V." + VERSION + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + " [ERROR]:" + $" The attribute \"LOGGER_LEVEL\" in the .config is not valid");
                    w.Close();
                }
            }
        }
    }
}
