/*
 * Loads the service's settings at construction: key = value lines from syncoci.config fill the
 * public string fields, then a JSON file supplies named connections with their private key text,
 * and only after both is the shared Logger created. Fields the file does not set keep their
 * initializer or stay null, and numeric-looking settings stay strings for callers to parse. Other
 * classes read these public fields and the logger directly, so the constructor must finish before
 * they use them. CopyData is a separate static helper that carries values from an older config
 * file into a newer one.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;


namespace SyncOCI.Core
{
    internal class ConfigManager
    {
        public String PRODUCT_NAME = "SyncOCI";
        public String VERSION = "1.0";

        private readonly string configFile;
        private readonly string connOCIFile;
        private string defaultLogFile = "SyncOCILog.txt";
        private string configFileInternal;

        public string DEFAULT_TIMESTAMP_FORMAT = "dd/MM/yyyy HH:mm:ss";
        public string INSTALLATION_PATH;
        public Logger logger;       // logging component
        public bool LICENSED;       // bool flag to determine if the product is licensed or not
        public String DELETE_OLDER_THAN_DAYS;
        public String LOGGER_LEVEL;
        public String LOG_PULLER_INTERVAL_IN_MIN;
        public String DELTA_TIMER_IN_MIN;
        /////CONFIG
        public String MAIN_DOMAIN = "oraclecloud.com";
        public String COMPARTMENT_VERSION = "20160918";
        public String AVAILABILITYDOMAIN_VERSION = "20160918";

        public string MQ_AUTH_TYPE;
        public string MQ_HOSTNAME;
        public string MQ_VIRTUALHOST;
        public string MQ_PORT;
        public string MQ_USERNAME;
        public string MQ_PASSWORD;

        public string MQ_EXCHANGE_NAME = "ZenrorioHUBExchange";

        public string MQ_INTEGRATION_QUEUE_NAME = "ZenrorioHUB_IntegrationQueue";
        public string MQ_SYNCPROXY_QUEUE_NAME = "ZenrorioHUB_SyncProxyQueue";
        public string MQ_SYNCOCI_QUEUE_NAME = "ZenrorioHUB_SyncOCIQueue";
        public string MQ_LOGPULLER_QUEUE_NAME = "ZenrorioHUB_LogPullerQueue";

        public string MQ_INTEGRATION_ROUTING_KEY = "ZenrorioHUB_Integration";
        public string MQ_SYNCPROXY_ROUTING_KEY = "ZenrorioHUB_SyncProxy";
        public string MQ_SYNCOCI_ROUTING_KEY = "ZenrorioHUB_SyncOCI";
        public string MQ_LOGPULLER_ROUTING_KEY = "ZenrorioHUB_LogPuller";

        public string LICENSE;

        /// <summary>
        /// Keyed by each connection's NAME; the inner map holds tenancy_ocid, user_ocid,
        /// fingerprint and private_key, the last being the key file's contents rather than its
        /// path.
        /// </summary>
        public Dictionary<string, Dictionary<string,string>> CONNECTIONS;
        public List<String> COMPARTMENTIDS;
        public Dictionary<string, string> AVAILABILITYDOMAINS;

        public string NAMESPACE;

        /// <summary>
        /// All three files are looked up next to the executable through BaseDirectory, not the
        /// current working directory.
        /// </summary>
        public ConfigManager()
        {
            defaultLogFile = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + @"\" + defaultLogFile;
            INSTALLATION_PATH = AppDomain.CurrentDomain.BaseDirectory;
            configFile = INSTALLATION_PATH + @"\syncoci.config";
            connOCIFile = INSTALLATION_PATH + @"\ociconnection.config";
            configFileInternal = INSTALLATION_PATH + @"\internal.config";
            // The logger is still null while the config file is read, so OpenFile logs a failure
            // through an ERROR-level logger on the same logs folder.
            OpenFile(configFile, 1);

            // Unlike the settings read, this call has no try, so a missing or malformed connection
            // file, or an unreadable key file, makes the constructor throw before any logger is
            // assigned.
            GetConnectionsAuthData(connOCIFile);
            // Built only now because it needs DELETE_OLDER_THAN_DAYS and LOGGER_LEVEL from the
            // settings file; if that file could not be read both are null, and the Logger then
            // writes its invalid-level line and nothing else.
            logger = new Logger(INSTALLATION_PATH + @"\logs\", DELETE_OLDER_THAN_DAYS, VERSION, LOGGER_LEVEL);
            logger.Log("INFO", "ConfigManager initialized successfully");
        }

        /// <summary>
        /// Only procesLineMethod 1 hands lines to ProcessLine, so any other value reads the file
        /// without effect. Any exception, such as a missing file, is logged and swallowed, leaving
        /// every field at its prior value.
        /// </summary>
        private void OpenFile(String file, int procesLineMethod)
        {
            try
            {
                // The using block closes the reader even when reading throws.
                using (StreamReader sr = new StreamReader(file))
                {
                    String line = sr.ReadLine();
                    while (line != null)
                    {
                        line = line.Trim();
                        if (procesLineMethod == 1)
                        {
                            ProcessLine(line);
                        }
                        line = sr.ReadLine();
                    }
                }
            }
            catch (Exception e)
            {
                (logger ?? new Logger(INSTALLATION_PATH + @"\logs\", DELETE_OLDER_THAN_DAYS, VERSION, "ERROR")).Log("ERROR", "When opening configuration file: " + e.Message + " | " + e.StackTrace);
            }
        }

        private void ProcessLine(String line)
        {
            // Lines are trimmed before this point, so indented comments and whitespace-only lines
            // are skipped too, and so is a line with no '='.
            if (!line.Equals("") && !line.StartsWith("#") && line.Contains("="))
            {
                // The limit of 2 keeps any later '=' inside the value, so "A = x=y" gives "x=y".
                string[] fields = line.Split(new[] { '=' }, 2);
                string fieldName = fields[0];
                string fieldValue = fields[1];
                fieldName = fieldName.Trim();
                fieldValue = fieldValue.Trim();
                // Keys match exactly and case-sensitively; unknown keys fall to default and are
                // ignored, and a key repeated later in the file overwrites the earlier value. An
                // empty value such as "LOGGER_LEVEL =" stores an empty string.
                switch (fieldName)
                {
                    case "MAIN_DOMAIN":
                        MAIN_DOMAIN = fieldValue;
                        break;
                    case "COMPARTMENT_VERSION":
                        COMPARTMENT_VERSION = fieldValue;
                        break;
                    case "AVAILABILITYDOMAIN_VERSION":
                        AVAILABILITYDOMAIN_VERSION = fieldValue;
                        break;
                    case "DELETE_OLDER_THAN_DAYS":
                        DELETE_OLDER_THAN_DAYS = fieldValue;
                        break;
                    case "LOGGER_LEVEL":
                        LOGGER_LEVEL = fieldValue;
                        break;
                    case "LOG_PULLER_INTERVAL_IN_MIN":
                        LOG_PULLER_INTERVAL_IN_MIN = fieldValue;
                        break;

                    case "MQ_AUTH_TYPE":
                        MQ_AUTH_TYPE = fieldValue;
                        break;
                    case "MQ_USERNAME":
                        MQ_USERNAME = fieldValue;
                        break;
                    case "MQ_PASSWORD":
                        MQ_PASSWORD = fieldValue;
                        break;
                    case "MQ_VIRTUALHOST":
                        MQ_VIRTUALHOST = fieldValue;
                        break;
                    case "MQ_HOSTNAME":
                        MQ_HOSTNAME = fieldValue;
                        break;
                    case "MQ_PORT":
                        MQ_PORT = fieldValue;
                        break;
                    case "MQ_EXCHANGE_NAME":
                        MQ_EXCHANGE_NAME = fieldValue;
                        break;
                    case "MQ_INTEGRATION_QUEUE_NAME":
                        MQ_INTEGRATION_QUEUE_NAME = fieldValue;
                        break;
                    case "MQ_SYNCPROXY_QUEUE_NAME":
                        MQ_SYNCPROXY_QUEUE_NAME = fieldValue;
                        break;
                    case "MQ_SYNCOCI_QUEUE_NAME":
                        MQ_SYNCOCI_QUEUE_NAME = fieldValue;
                        break;
                    case "MQ_LOGPULLER_QUEUE_NAME":
                        MQ_LOGPULLER_QUEUE_NAME = fieldValue;
                        break;
                    case "MQ_INTEGRATION_ROUTING_KEY":
                        MQ_INTEGRATION_ROUTING_KEY = fieldValue;
                        break;
                    case "MQ_SYNCPROXY_ROUTING_KEY":
                        MQ_SYNCPROXY_ROUTING_KEY = fieldValue;
                        break;
                    case "MQ_SYNCOCI_ROUTING_KEY":
                        MQ_SYNCOCI_ROUTING_KEY = fieldValue;
                        break;
                    case "MQ_LOGPULLER_ROUTING_KEY":
                        MQ_LOGPULLER_ROUTING_KEY = fieldValue;
                        break;
                    case "LICENSE":
                        LICENSE = fieldValue;
                        break;
                    case "DELTA_TIMER_IN_MIN":
                        DELTA_TIMER_IN_MIN = fieldValue;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the file's first line untrimmed, null for an empty file, or an empty string when
        /// opening fails. It logs through logger, so it relies on the constructor having finished.
        /// </summary>
        public String OpenFileOneLine(string file)
        {
            String line = "";
            try
            {
                StreamReader sr = new StreamReader(file);
                line = sr.ReadLine();
                sr.Close();
            }
            catch (Exception e)
            {
                logger.Log("ERROR", "When opening configuration file: " + e.Message + " | " + e.StackTrace);
            }
            return line;
        }

        /// <summary>
        /// Rewrites the new file in place: its comments, blank lines and order are kept, and each
        /// setting whose name also appears in the old file takes the old value. Names present only
        /// in the old file are dropped. Nothing is written if either read fails.
        /// </summary>
        public static void CopyData(string oldConfigFilePath, string newConfigFilePath)
        {
            // Read the old config file and store the entries in a dictionary
            String[] oldLines = File.ReadAllLines(oldConfigFilePath);
            Dictionary<string, string> fieldValues = new Dictionary<string, string>();
            foreach (var line in oldLines)
            {
                // These lines are not trimmed first, so an indented '#' line is parsed as a
                // setting, unlike in ProcessLine; a line with no '=' is skipped, as there.
                if (!line.Equals("") && !line.StartsWith("#") && line.Contains("="))
                {
                    string[] fields = line.Split(new[] { '=' }, 2);
                    string fieldName = fields[0];
                    string fieldValue = fields[1];
                    fieldName = fieldName.Trim();
                    fieldValue = fieldValue.Trim();
                    // Add throws when a name appears twice in the old file, ending the call before
                    // the new file is touched.
                    fieldValues.Add(fieldName, fieldValue);
                }
            }

            // Read the new config file and update the values that are already existing in the old file
            String[] newLines = File.ReadAllLines(newConfigFilePath);
            List<string> updatedLines = new List<string>();
            foreach (var line in newLines)
            {
                // Every kept line is trimmed, so indentation in the new file is not preserved.
                string updatedLine = line.Trim();
                if (updatedLine.Equals("") || updatedLine.StartsWith("#"))
                {
                    updatedLines.Add(updatedLine);
                    continue;
                }
                // A line with no '=' yields the whole line as its name, so it is replaced only if
                // an old setting has exactly that name.
                string fieldName = updatedLine.Split(new[] { '=' }, 2)[0];
                fieldName = fieldName.Trim();
                if (fieldValues.ContainsKey(fieldName))
                {
                    // Matched lines are rebuilt in one format: a new line "LOGGER_LEVEL=INFO" with
                    // old value DEBUG becomes "LOGGER_LEVEL = DEBUG", so the old value wins even
                    // where the new file set a different one.
                    updatedLines.Add(fieldName + " = " + fieldValues[fieldName]);
                }
                else
                {
                    updatedLines.Add(updatedLine);
                }
            }

            // Write down the updated values to the new config file
            File.WriteAllLines(newConfigFilePath, updatedLines);
        }

        /// <summary>
        /// Expects a JSON object with a Connections array whose items carry NAME, TENANCY_OCID,
        /// USER_OCID, FINGERPRINT and PRIVATE_KEY; the last is a path whose file is read here, so
        /// key files must exist at startup.
        /// </summary>
        private void GetConnectionsAuthData(string pathText)
        {
            dynamic jsonData = JsonConvert.DeserializeObject(File.ReadAllText(pathText));
            Dictionary<string, Dictionary<string,string>> connections = new Dictionary<string, Dictionary<string, string>>();
            foreach (var connection in jsonData.Connections)
            {
                Dictionary<string, string> innerConnetion = new Dictionary<string, string>()
                {
                    {"tenancy_ocid",(string)connection.TENANCY_OCID },
                    {"user_ocid",(string)connection.USER_OCID },
                    {"fingerprint",(string)connection.FINGERPRINT },
                    {"private_key",GetPrivateKey((string)connection.PRIVATE_KEY) },
                };
                // Dictionary.Add throws on a repeated NAME, which aborts the whole load and so the
                // constructor.
                connections.Add((string)connection.NAME, innerConnetion);
            }
            // The field is assigned only after every entry succeeds, so it is either fully built
            // or left at its prior value.
            this.CONNECTIONS = connections;
        }

       

        /// <summary>
        /// An empty path stays empty, so SyncOCIMain.GetConnectionData reports the missing
        /// PRIVATE_KEY at sync time.
        /// </summary>
        private string GetPrivateKey(string pemFilePath)
        {
            // A non-empty path is read whole as text; a relative path resolves against the
            // process's current directory, not INSTALLATION_PATH.
            return string.IsNullOrEmpty(pemFilePath) ? pemFilePath : File.ReadAllText(pemFilePath);
           
        }

    }
}
