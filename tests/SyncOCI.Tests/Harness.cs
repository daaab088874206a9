using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using SyncOCI.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyncOCI.Tests
{
    /// <summary>
    /// Joins the service's classes as OnStart does after the licence check, with settings that
    /// point at the local broker and the OCI stand-in (stubs/oci), and plays the hub's sync proxy:
    /// it sends messages to the SyncOCI queue and reads what the service publishes.
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string StubRun = Path.GetFullPath(Path.Combine(Folder, "../../../../../stubs/oci/run"));
        public static string LogFile => Path.Combine(Folder, "logs", "log-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
        public const string Tenancy = "ocid1.tenancy.oc1..testtenancy";

        public readonly ConfigManager cm;
        public readonly RabbitManager rbMQ;
        public readonly OCIManager ocim;
        public readonly SyncOCIMain sOci;
        private readonly IConnection hub;
        private readonly IModel hubChannel;
        private long logStart;

        public Harness(string settings = "")
        {
            WriteSettings(settings);
            Mark();
            cm = new ConfigManager();
            rbMQ = new RabbitManager(cm);
            foreach (string queue in new[] { cm.MQ_INTEGRATION_QUEUE_NAME, cm.MQ_SYNCPROXY_QUEUE_NAME, cm.MQ_SYNCOCI_QUEUE_NAME, cm.MQ_LOGPULLER_QUEUE_NAME })
            {
                rbMQ.readChannelSyncOCI.QueuePurge(queue);
            }
            ocim = new OCIManager(cm);
            sOci = new SyncOCIMain(cm, rbMQ, ocim, new LogPuller(cm, rbMQ));
            sOci.ReaderSyncConfiguration();
            hub = new ConnectionFactory() { HostName = "localhost" }.CreateConnection();
            hubChannel = hub.CreateModel();
        }

        /// <summary>
        /// Writes the settings files that ConfigManager reads from the test output folder; later
        /// lines in extra override the base ones. Connections: TestTenancy signs with the key the
        /// stand-in knows, WrongKey with another one, NoFingerprint lacks its fingerprint,
        /// NoPrivateKey its key path.
        /// </summary>
        public static void WriteSettings(string extra = "")
        {
            Directory.CreateDirectory(Path.Combine(Folder, "logs"));
            Directory.CreateDirectory(Path.Combine(Folder, "tmp"));
            File.WriteAllText(Path.Combine(Folder, "syncoci.config"), string.Join("\n",
                "LOGGER_LEVEL = DEBUG", "DELETE_OLDER_THAN_DAYS = 7", "DELTA_TIMER_IN_MIN = 15", "MQ_HOSTNAME = localhost",
                "MQ_PORT = 5672", "MQ_VIRTUALHOST = /", "MQ_USERNAME = guest", "MQ_PASSWORD = guest", "MAIN_DOMAIN = oci.test", extra));
            string user = "ocid1.user.oc1..testuser", fingerprint = "12:34:56:78:9a:bc:de:f0";
            File.WriteAllText(Path.Combine(Folder, "ociconnection.config"), JsonConvert.SerializeObject(new
            {
                Connections = new[]
                {
                    new { NAME = "TestTenancy", TENANCY_OCID = Tenancy, USER_OCID = user, FINGERPRINT = fingerprint, PRIVATE_KEY = Path.Combine(StubRun, "api_key.pem") },
                    new { NAME = "WrongKey", TENANCY_OCID = Tenancy, USER_OCID = user, FINGERPRINT = fingerprint, PRIVATE_KEY = Path.Combine(StubRun, "server.key") },
                    new { NAME = "NoFingerprint", TENANCY_OCID = Tenancy, USER_OCID = user, FINGERPRINT = "", PRIVATE_KEY = Path.Combine(StubRun, "api_key.pem") },
                    new { NAME = "NoPrivateKey", TENANCY_OCID = Tenancy, USER_OCID = user, FINGERPRINT = fingerprint, PRIVATE_KEY = "" },
                }
            }));
        }

        /// <summary>A SyncConfiguration (MessageType 1) for one OCI resource, due now.</summary>
        public static JObject Configuration(string service, string resource, string parentList = "", string structure = "")
        {
            var tags = new JObject
            {
                ["Synchronize every"] = "1", ["Synchronize units"] = "Hours", ["Last read at"] = "",
                ["Read data only after"] = DateTime.Now.ToString("HH") + ":00", ["Main package"] = "{PACKAGE}",
                ["Object Type"] = "Class", ["Stereotype"] = "OCI Element", ["Identity name"] = "TestTenancy",
                ["OCI Api version"] = "20160918", ["OCI Domain"] = "oci.test", ["OCI Parent List"] = parentList,
                ["OCI Region"] = "us-test-1", ["OCI Request Structure"] = structure, ["OCI Resource"] = resource,
                ["OCI Service"] = service, ["Sync timestamp tag"] = "Synced at"
            };
            return new JObject
            {
                ["MessageType"] = 1, ["Guid"] = "{CONFIGURATION}", ["ObjectID"] = 42, ["Stereotype"] = "OCI Resource",
                ["TagValues"] = tags, ["AttributeConnections"] = new JArray(), ["TagValueConnections"] = new JArray()
            };
        }

        /// <summary>
        /// A connection from a JSON value to an attribute or tag; source and target settings are
        /// "Key=Value" pairs joined by '|'.
        /// </summary>
        public static JObject Connection(string jsonPath, string targetName, string source = "", string target = "")
        {
            var sourceTags = Settings(source, "Currency symbol", "Data type", "Date format", "Decimal separator", "List separator");
            sourceTags["JSON Path"] = jsonPath;
            var targetTags = Settings("Element attribute=" + targetName + "|" + target, "Defines hierarchical folder at level", "Prefix", "Suffix", "Compare primary key with",
                "Is primary key", "Element attribute", "Date format", "Decimal separator", "Store in notes");
            return new JObject
            {
                ["Source"] = new JObject { ["Name"] = jsonPath, ["TagValues"] = sourceTags },
                ["Target"] = new JObject { ["Name"] = targetName, ["TagValues"] = targetTags }
            };
        }

        /// <summary>Tags with the given keys left empty, then the "Key=Value" pairs joined by '|'.</summary>
        public static JObject Settings(string pairs, params string[] keys)
        {
            var tags = new JObject();
            foreach (string key in keys)
            {
                tags[key] = "";
            }
            foreach (string pair in pairs.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                tags[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            }
            return tags;
        }

        public void Send(JObject message)
        {
            hubChannel.BasicPublish(cm.MQ_EXCHANGE_NAME, cm.MQ_SYNCOCI_ROUTING_KEY, null, Encoding.UTF8.GetBytes(message.ToString(Formatting.None)));
        }

        /// <summary>Takes messages off a queue until count have come or the time is up.</summary>
        public List<JObject> Read(string queue, int count, int seconds = 30)
        {
            var messages = new List<JObject>();
            DateTime end = DateTime.Now.AddSeconds(seconds);
            do
            {
                BasicGetResult result = hubChannel.BasicGet(queue, true);
                if (result == null)
                {
                    Thread.Sleep(100);
                    continue;
                }
                messages.Add(JObject.Parse(Encoding.UTF8.GetString(result.Body.ToArray())));
            } while (messages.Count < count && DateTime.Now < end);
            return messages;
        }

        /// <summary>Makes Logged look only at what is written from now on.</summary>
        public void Mark()
        {
            logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        /// <summary>True once the log written since the last mark holds text.</summary>
        public bool Logged(string text, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            do
            {
                using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    stream.Seek(logStart, SeekOrigin.Begin);
                    if (new StreamReader(stream).ReadToEnd().Contains(text))
                    {
                        return true;
                    }
                }
                Thread.Sleep(100);
            } while (DateTime.Now < end);
            return false;
        }

        /// <summary>Sends a configuration and returns the elements published for it.</summary>
        public List<JObject> Sync(JObject configuration, int expected)
        {
            Mark();
            Send(configuration);
            var elements = Read(cm.MQ_INTEGRATION_QUEUE_NAME, expected);
            Assert.True(Logged("was synced at") || Logged("ReaderSyncConfiguration-Exception", 1));
            elements.AddRange(Read(cm.MQ_INTEGRATION_QUEUE_NAME, int.MaxValue, 0));
            return elements;
        }

        /// <summary>Calls a private member, as the service's timers and the installer's events do.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
        }

        public void Dispose()
        {
            rbMQ.CloseRabbitConnection();
            hub.Close();
        }
    }
}
