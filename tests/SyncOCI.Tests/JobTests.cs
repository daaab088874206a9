using Newtonsoft.Json.Linq;
using SyncOCI.Core;
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using Xunit;

namespace SyncOCI.Tests
{
    /// <summary>One test for each of the service's jobs, through its classes as OnStart joins them.</summary>
    public class JobTests
    {
        private static readonly string KeyFile = Path.Combine(Harness.Folder, "OCISYNC.key");

        [Fact]
        public void StartStopsAtTheLicenceWithoutAKeyFile()
        {
            string source = Path.Combine(Harness.Folder, "../../../../../src");
            File.Copy(Path.Combine(source, "syncoci.config"), Path.Combine(Harness.Folder, "syncoci.config"), true);
            File.Copy(Path.Combine(source, "ociconnection.config"), Path.Combine(Harness.Folder, "ociconnection.config"), true);
            File.Delete(KeyFile);
            long logStart = File.Exists(Harness.LogFile) ? new FileInfo(Harness.LogFile).Length : 0;

            Assert.ThrowsAny<Exception>(() => new SyncOCIService().OnDebug());

            string log = File.ReadAllText(Harness.LogFile).Substring((int)logStart);
            Assert.Contains("ConfigManager initialized successfully", log);
            Assert.Contains("OCISYNC.key", log);
            Assert.DoesNotContain("RabbitManager Singleton created", log);
        }

        [Fact]
        public void LicenceRefusesAKeyEncryptedWithAnotherPassphrase()
        {
            Harness.WriteSettings();
            var cm = new ConfigManager();
            File.WriteAllText(KeyFile, LicenceTests.Encrypt("ExpirationDate=31/12/2099\nSalt=x", "another passphrase"));
            try
            {
                Assert.ThrowsAny<Exception>(() => new Licensing.Licensing(ref cm).ValidateLicense());
                Assert.False(cm.LICENSED);
            }
            finally
            {
                File.Delete(KeyFile);
            }
        }

        [Fact]
        public void SettingsAreReadAndReloadedIntoTheSameConfigManager()
        {
            Harness.WriteSettings("# MQ_HOSTNAME = commented\n   MQ_EXCHANGE_NAME = TestExchange\nLICENSE = a=b=c\nDELTA_TIMER_IN_MIN = 20\nDELTA_TIMER_IN_MIN = 30\nMQ_SYNCPROXY_ROUTING_KEY = Proxy");
            var cm = new ConfigManager();
            Assert.Equal("localhost", cm.MQ_HOSTNAME);
            Assert.Equal("TestExchange", cm.MQ_EXCHANGE_NAME);
            Assert.Equal("a=b=c", cm.LICENSE);
            Assert.Equal("30", cm.DELTA_TIMER_IN_MIN);
            Assert.Equal("Proxy", cm.MQ_SYNCPROXY_ROUTING_KEY);
            Assert.Equal(Harness.Tenancy, cm.CONNECTIONS["TestTenancy"]["tenancy_ocid"]);
            Assert.StartsWith("-----BEGIN PRIVATE KEY-----", cm.CONNECTIONS["TestTenancy"]["private_key"]);

            var service = new SyncOCIService();
            Harness.Set(service, "cm", cm);
            Harness.Set(service, "timerConfigManager", new Timer(60000));
            Harness.WriteSettings("DELTA_TIMER_IN_MIN = 45\nMQ_SYNCPROXY_QUEUE_NAME = ProxyQueue");
            Harness.Call(service, "TimerManagerElapsed", null, null);
            Assert.Equal("45", cm.DELTA_TIMER_IN_MIN);
            Assert.Equal("ProxyQueue", cm.MQ_SYNCPROXY_QUEUE_NAME);
            Assert.Equal("ZenrorioHUB_SyncProxy", cm.MQ_SYNCPROXY_ROUTING_KEY);

            File.Delete(Path.Combine(Harness.Folder, "syncoci.config"));
            long logStart = new FileInfo(Harness.LogFile).Length;
            Assert.Null(new ConfigManager().LOGGER_LEVEL);
            Assert.Contains("[ERROR]: When opening configuration file: Could not find file", File.ReadAllText(Harness.LogFile).Substring((int)logStart));
        }

        [Fact]
        public void LoggingKeepsItsLevelAndDeletesOldFiles()
        {
            Harness.WriteSettings("LOGGER_LEVEL = INFO\nDELETE_OLDER_THAN_DAYS = 2");
            var cm = new ConfigManager();
            long logStart = new FileInfo(Harness.LogFile).Length;
            cm.logger.Log("DEBUG", "a debug line");
            cm.logger.Log("INFO", "an info line");
            string log = File.ReadAllText(Harness.LogFile).Substring((int)logStart);
            Assert.Contains("[INFO]: an info line", log);
            Assert.DoesNotContain("a debug line", log);

            string oldFile = Path.Combine(Harness.Folder, "logs", "log-2000-01-01.log");
            File.WriteAllText(oldFile, "old");
            File.SetCreationTime(oldFile, DateTime.Now.AddDays(-3));
            // Mono takes a file's creation time from its change times, the earlier of them.
            File.SetLastWriteTime(oldFile, DateTime.Now.AddDays(-3));
            var service = new SyncOCIService();
            Harness.Set(service, "cm", cm);
            Harness.Set(service, "timerLogs", new Timer(60000));
            Harness.Call(service, "TimerLogElapsed", null, null);
            Assert.False(File.Exists(oldFile));
            Assert.True(File.Exists(Harness.LogFile));
        }

        [Fact]
        public void TimerMainAsksForTheActiveConfigurationsWhenLicensed()
        {
            using (var harness = new Harness("DELTA_TIMER_IN_MIN = 25"))
            {
                var service = new SyncOCIService();
                var timerMain = new Timer(60000);
                Harness.Set(service, "cm", harness.cm);
                Harness.Set(service, "sOci", harness.sOci);
                Harness.Set(service, "timerMain", timerMain);

                Harness.Call(service, "TimerMain", null, null);
                Assert.True(harness.Logged("This computer is not licensed"));
                harness.cm.LICENSED = true;
                DateTime before = DateTime.Now;
                Harness.Call(service, "TimerMain", null, null);
                DateTime after = DateTime.Now;
                timerMain.Stop();

                var request = harness.Read(harness.cm.MQ_SYNCPROXY_QUEUE_NAME, 2, 2).Single();
                Assert.Equal(0, (int)request["MessageType"]);
                Assert.Equal("Is active", (string)request["TagName"]);
                Assert.Equal("True", (string)request["TagValue"]);
                Assert.Equal("OCI Resource", (string)request["Stereotype"]);
                Assert.Equal(harness.cm.MQ_SYNCOCI_ROUTING_KEY, (string)request["RoutingKey"]);
                Assert.Equal(harness.cm.MQ_SYNCOCI_QUEUE_NAME, (string)request["QueueName"]);
                Assert.Equal("SyncOCI", (string)request["ProductName"]);
                Assert.Equal(new[] { "Attribute", "Tag Value" }, request["PortRules"].Select(r => (string)r["StereotypeTarget"]));
                Assert.All(request["PortRules"], r => Assert.Equal("JSON value", (string)r["StereotypeSource"]));

                DateTime next = new DateTime(before.Year, before.Month, before.Day, before.Hour, 25, 10).AddHours(1);
                Assert.InRange(timerMain.Interval, (next - after).TotalMilliseconds, (next - before).TotalMilliseconds);
                harness.cm.DELTA_TIMER_IN_MIN = "";
                Assert.InRange((double)Harness.Call(service, "TimeExec"), 3599000, 3600000);
                harness.cm.DELTA_TIMER_IN_MIN = "60";
                Assert.ThrowsAny<Exception>(() => Harness.Call(service, "TimeExec"));
            }
        }

        [Fact]
        public void SyncPublishesOneElementPerOciItemThenTheLastReadTime()
        {
            using (var harness = new Harness())
            {
                var configuration = Harness.Configuration("iaas", "instances");
                configuration["AttributeConnections"] = new JArray(
                    Harness.Connection("displayName", "Name", target: "Is primary key=True|Defines hierarchical folder at level=2"));
                configuration["TagValueConnections"] = new JArray(
                    Harness.Connection("shape", "Shape", target: "Defines hierarchical folder at level=1"),
                    Harness.Connection("lifecycleState", "State", target: "Prefix=[|Suffix=]"));

                var elements = harness.Sync(configuration, 4);

                Assert.Equal(new[] { "batch-1", "db-1", "web-1", "web-2" }, elements.Select(e => (string)e["Name"]).OrderBy(n => n));
                var web1 = elements.Single(e => (string)e["Name"] == "web-1");
                Assert.True((bool)web1["NameIsKey"]);
                Assert.Equal("Class", (string)web1["Type"]);
                Assert.Equal("OCI Element", (string)web1["Stereotype"]);
                Assert.Equal("{PACKAGE}", (string)web1["PackageGUID"]);
                Assert.Equal(new[] { "VM.Standard.E4.Flex", "web-1" }, web1["PackageURL"].Values<string>());
                Assert.Equal(new[] { "Shape", "State", "Synced at" }, web1["TagValues"].Select(t => (string)t["Tag"]));
                Assert.Equal("[RUNNING]", (string)web1["TagValues"][1]["Value"]);
                Assert.Equal(DateTime.Now.Date, DateTime.ParseExact((string)web1["TagValues"][2]["Value"], "dd/MM/yyyy HH:mm:ss", null).Date);

                var lastRead = harness.Read(harness.cm.MQ_SYNCPROXY_QUEUE_NAME, 1).Single();
                Assert.Equal(3, (int)lastRead["MessageType"]);
                Assert.Equal("Last read at", (string)lastRead["TagName"]);
                Assert.Equal(42, (int)lastRead["ObjectID"]);
                Assert.Equal(DateTime.Now.ToString("dd/MM/yyyy HH") + ":00:00", (string)lastRead["TagValue"]);
            }
        }

        [Fact]
        public void LogPullerSendsTheZippedLogsFolder()
        {
            using (var harness = new Harness())
            {
                harness.Send(new JObject { ["MessageType"] = 2, ["ProductName"] = "SyncOCI", ["ObjectID"] = 7 });

                var model = harness.Read(harness.cm.MQ_LOGPULLER_QUEUE_NAME, 1).Single();
                Assert.Equal(7, (int)model["ElementObjID"]);
                Assert.Equal("SyncOCI", (string)model["ModuleName"]);
                string hex = (string)model["BinContent"];
                byte[] zip = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
                using (var archive = new ZipArchive(new MemoryStream(zip)))
                {
                    Assert.Contains(Path.GetFileName(Harness.LogFile), archive.Entries.Select(e => e.Name));
                    Assert.Equal(Directory.GetFiles(Path.Combine(Harness.Folder, "logs")).Length, archive.Entries.Count);
                }

                Directory.Delete(Path.Combine(Harness.Folder, "tmp"), true);
                harness.Send(new JObject { ["MessageType"] = 2, ["ProductName"] = "SyncOCI", ["ObjectID"] = 8 });
                Assert.True(harness.Logged("Exception-ZipPreparationDB"));
                Assert.False(harness.Logged("ReaderSyncConfiguration-Exception", 1));
                Assert.Empty(harness.Read(harness.cm.MQ_LOGPULLER_QUEUE_NAME, 1, 0));
            }
        }

        [Fact]
        public void InstallerCarriesTheSettingsAcrossAnUpgradeAndClearsTheFolder()
        {
            string root = Path.Combine(Harness.Folder, "install", "Apps");
            string app = Path.Combine(root, "SyncOCI");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "SyncOCI.exe"), "exe");
            File.WriteAllText(Path.Combine(app, "syncoci.config"), "# new\nLOGGER_LEVEL = INFO\nNEW_KEY = 1\n");
            File.WriteAllText(Path.Combine(root, "syncoci.config"), "LOGGER_LEVEL = DEBUG\nLICENSE = abc\n");
            File.WriteAllText(Path.Combine(root, "ociconnection.config"), "{ \"Connections\": [] }");
            File.WriteAllText(Path.Combine(root, "OCISYNC.key"), "key");
            var installer = new ProjectInstaller();
            installer.Context = new InstallContext();
            installer.Context.Parameters["assemblyPath"] = Path.Combine(Harness.Folder, "install") + "\\Apps\\SyncOCI\\SyncOCI.exe";
            var serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();

            Harness.Call(serviceInstaller, "OnAfterInstall", new Hashtable());
            Assert.True(Directory.Exists(Path.Combine(app, "tmp")) && Directory.Exists(Path.Combine(app, "logs")));
            Assert.Equal(new[] { "# new", "LOGGER_LEVEL = DEBUG", "NEW_KEY = 1" }, File.ReadAllLines(Path.Combine(app, "syncoci.config")));
            Assert.Equal("key", File.ReadAllText(Path.Combine(app, "OCISYNC.key")));
            Assert.True(File.Exists(Path.Combine(app, "ociconnection.config")));
            Assert.Equal(new[] { "SyncOCI" }, Directory.GetFileSystemEntries(root).Select(Path.GetFileName));

            Harness.Call(serviceInstaller, "OnBeforeUninstall", new Hashtable());
            Assert.Equal("key", File.ReadAllText(Path.Combine(root, "OCISYNC.key")));
            Assert.True(File.Exists(Path.Combine(root, "syncoci.config")) && File.Exists(Path.Combine(root, "ociconnection.config")));

            Harness.Call(serviceInstaller, "OnAfterUninstall", new Hashtable());
            Assert.Equal(new[] { "SyncOCI.exe" }, Directory.GetFileSystemEntries(app).Select(Path.GetFileName));
        }
    }
}
