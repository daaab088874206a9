using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using SyncOCI.Core;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SyncOCI.Tests
{
    /// <summary>The rules, branches and error paths that the sync and log-puller jobs rest on.</summary>
    public class RuleTests
    {
        private static JObject NamedConfiguration(string service, string resource, string parentList = "", string structure = "", string namePath = "displayName")
        {
            var configuration = Harness.Configuration(service, resource, parentList, structure);
            configuration["AttributeConnections"] = new JArray(Harness.Connection(namePath, "Name"));
            return configuration;
        }

        /// <summary>Sends the configuration, waits for the log line, and checks nothing was published.</summary>
        private static void AssertStopped(Harness harness, JObject configuration, string logLine)
        {
            harness.Mark();
            harness.Send(configuration);
            Assert.True(harness.Logged(logLine), logLine);
            Assert.Empty(harness.Read(harness.cm.MQ_INTEGRATION_QUEUE_NAME, 1, 1));
            Assert.Empty(harness.Read(harness.cm.MQ_SYNCPROXY_QUEUE_NAME, 1, 0));
        }

        /// <summary>Sets one tag of a tenancy-level configuration and checks that the message stops.</summary>
        private static void AssertTagStops(Harness harness, string tag, string value, string logLine)
        {
            var configuration = NamedConfiguration("identity", "availabilityDomains", namePath: "name");
            configuration["TagValues"][tag] = value;
            AssertStopped(harness, configuration, logLine);
        }

        [Fact]
        public void ValidatorsAndCredentialsStopTheMessage()
        {
            using (var harness = new Harness())
            {
                AssertTagStops(harness, "Main package", "", "Please fill: 'Main package'");
                AssertTagStops(harness, "Read data only after", "  :  ", "Please fill: 'Read data only after'");
                AssertTagStops(harness, "Read data only after", DateTime.Now.AddHours(1).ToString("HH") + ":00", "TimeValidator = False");
                var repeatedLevel = NamedConfiguration("identity", "availabilityDomains", namePath: "name");
                repeatedLevel["AttributeConnections"][0]["Target"]["TagValues"]["Defines hierarchical folder at level"] = "1";
                repeatedLevel["TagValueConnections"] = new JArray(Harness.Connection("id", "Id", target: "Defines hierarchical folder at level=1"));
                AssertStopped(harness, repeatedLevel, "HierarchyValidator = False");
                AssertTagStops(harness, "Identity name", "Unknown", "'Unknown'");
                AssertTagStops(harness, "Identity name", "NoFingerprint", "Please fill: 'FINGERPRINT' in ociconnection.config for 'NoFingerprint'");
                AssertTagStops(harness, "Identity name", "NoPrivateKey", "Please fill: 'PRIVATE_KEY' in ociconnection.config for 'NoPrivateKey'");
            }
        }

        [Theory]
        [InlineData("Hours", 1, true)]
        [InlineData("Hours", 0, false)]
        [InlineData("Days", 1, true)]
        [InlineData("Days", 0, false)]
        [InlineData("Weeks", 7, true)]
        [InlineData("Weeks", 6, false)]
        [InlineData("Months", 31, true)]
        [InlineData("Months", 0, false)]
        public void TimeValidatorCountsFromTheLastRead(string unit, int daysAgo, bool due)
        {
            using (var harness = new Harness())
            {
                var configuration = NamedConfiguration("identity", "availabilityDomains", namePath: "name");
                configuration["TagValues"]["Synchronize units"] = unit;
                configuration["TagValues"]["Last read at"] = DateTime.Now.AddDays(-daysAgo).ToString("dd/MM/yyyy HH") + ":00:00";
                harness.Send(configuration);
                Assert.True(harness.Logged("TimeValidator = " + due));
                Assert.Equal(due ? 2 : 0, harness.Read(harness.cm.MQ_INTEGRATION_QUEUE_NAME, 2, due ? 30 : 1).Count);
            }
        }

        [Theory]
        [InlineData("identity", "availabilityDomains", "", "", "name", "", "Test:US-TEST-1-AD-1,Test:US-TEST-1-AD-2")]
        [InlineData("identity", "compartments", "", "", "name", "", "CompA,CompC")]
        [InlineData("iaas", "bootVolumes", "availabilityDomain", "", "displayName", "", "web-1 (Boot Volume),web-2 (Boot Volume)")]
        // Two subnets, in CompA and CompC, share the name public-subnet.
        [InlineData("iaas", "privateIps", "subnet", "ApiVersion/resource/[nested-resource]", "displayName", "", "db-1-primary,web-1-primary")]
        [InlineData("iaas", "privateIps", "subnet", "ApiVersion/resource/[nested-resource]", "displayName", "displayName=web-1-primary", "web-1-primary")]
        // The namespaces shape asks the same URL once a compartment: the root and three more.
        [InlineData("loganalytics", "logAnalyticsEntities", "namespaces", "ApiVersion/namespaces/[namespace]/resource", "name",
            "OCI Api version=20200601|lifecycleState=ACTIVE", "web-1-host,web-1-host,web-1-host,web-1-host")]
        // With no query, the second of the two pages is asked for with '?page='.
        [InlineData("loganalytics", "logAnalyticsEntities", "namespaces", "ApiVersion/namespaces/[namespace]/resource", "name", "OCI Api version=20200601",
            "db-1-host,db-1-host,db-1-host,db-1-host,old-host,old-host,old-host,old-host,web-1-host,web-1-host,web-1-host,web-1-host")]
        // "exports" lies in the compartment on the second page of compartments.
        [InlineData("objectstorage", "b", "", "n/[namespace]/b/compartment", "name", "", "backups,exports")]
        [InlineData("artifacts", "container/repositories", "", "", "displayName", "", "app/db,app/web")]
        [InlineData("iaas", "instances", "", "", "displayName", "lifecycleState=STOPPED", "db-1")]
        // An array body whose text holds the word items.
        [InlineData("iaas", "volumeGroups", "", "", "displayName", "", "line-items")]
        public void EachRequestShapeGivesItsElements(string service, string resource, string parentList, string structure, string namePath, string tags, string names)
        {
            using (var harness = new Harness())
            {
                var configuration = NamedConfiguration(service, resource, parentList, structure, namePath);
                // A seventeenth tag becomes a query parameter.
                ((JObject)configuration["TagValues"]).Merge(Harness.Settings(tags));
                var elements = harness.Sync(configuration, names.Split(',').Length);
                Assert.Equal(names.Split(','), elements.Select(e => (string)e["Name"]).OrderBy(n => n, StringComparer.Ordinal));
            }
        }

        [Fact]
        public void UnauthorizedAnswerGivesNothing()
        {
            using (var harness = new Harness())
            {
                AssertTagStops(harness, "Identity name", "WrongKey", "MakesTheUrlQuery-Status Code: Unauthorized");
            }
        }

        [Fact]
        public void TraditionalRsaKeySignsAsItsPkcs8Form()
        {
            Harness.WriteSettings();
            var ocim = new OCIManager(new ConfigManager());
            string pkcs8 = File.ReadAllText(Path.Combine(Harness.StubRun, "api_key.pem"));
            var traditional = new StringWriter();
            new PemWriter(traditional).WriteObject((AsymmetricKeyParameter)new PemReader(new StringReader(pkcs8)).ReadObject());
            Assert.StartsWith("-----BEGIN RSA PRIVATE KEY-----", traditional.ToString());
            string url = "https://iaas.us-test-1.oci.test/20160918/instances?compartmentId=" + Harness.Tenancy, date = DateTime.UtcNow.ToString("r");
            Assert.Equal(ocim.GenerateSignature(url, "key", pkcs8, date), ocim.GenerateSignature(url, "key", traditional.ToString(), date));
        }

        [Fact]
        public void TagsAreConvertedByTheirSettings()
        {
            using (var harness = new Harness())
            {
                var configuration = NamedConfiguration("iaas", "instances");
                configuration["TagValueConnections"] = new JArray(
                    Harness.Connection("shapeConfig.ocpus", "Ocpus", "Data type=String|Decimal separator=.|Date format=x", "Decimal separator=,"),
                    Harness.Connection("timeCreated", "Created", "Data type=String|Date format=x", "Date format=yyyy/MM/dd"),
                    Harness.Connection("timeCreated", "Day", "Data type=Date", "Date format=dd-MM-yyyy"),
                    Harness.Connection("timeEpoch", "Epoch day", "Data type=Unix timestamp", "Date format=dd-MM-yyyy"),
                    Harness.Connection("shape", "Shape", target: "Store in notes=True|Is primary key=True|Compare primary key with=LIKE"),
                    Harness.Connection("shapeConfig.price", "Price", "Currency symbol=$", "Is primary key=True|Compare primary key with=>"),
                    Harness.Connection("agentConfig.pluginsConfig[n].name", "Plugins", "List separator=;"),
                    Harness.Connection("vnics[n].ips[m]", "Ips", "List separator=;"),
                    Harness.Connection("shapeConfig", "Whole object"));
                var web1 = harness.Sync(configuration, 4).Single(e => (string)e["Name"] == "web-1");

                var tags = web1["TagValues"].ToDictionary(t => (string)t["Tag"], t => (string)t["Value"]);
                Assert.Equal("1,5", tags["Ocpus"]);
                Assert.Equal("2024/03/05", tags["Created"]);
                Assert.Equal("05-03-2024", tags["Day"]);
                Assert.Equal("05-03-2024", tags["Epoch day"]);
                Assert.Null(tags["Shape"]);
                Assert.Equal("VM.Standard.E4.Flex", (string)web1["TagValues"].Single(t => (string)t["Tag"] == "Shape")["Notes"]);
                Assert.Equal("12.50", tags["Price"]);
                Assert.Equal("Monitoring;Bastion", tags["Plugins"]);
                Assert.Equal("10.0.0.2;10.0.0.3;10.0.1.2", tags["Ips"]);
                Assert.False(tags.ContainsKey("Whole object"));
                Assert.Equal(new[] { "Shape", "Price" }, web1["TagValuesKey"].Values<string>());
                Assert.Equal(new[] { "LIKE", "=" }, web1["TagValuesKeyOperator"].Values<string>());

                configuration["TagValueConnections"] = new JArray(
                    Harness.Connection("shapeConfig.memoryInGBs", "Memory", "Data type=String|Decimal separator=.|Date format=x"));
                Assert.Empty(harness.Sync(configuration, 0));
            }
        }

        [Fact]
        public void ElementsOrderTenLevelsByNumberAndTakeTheTimestampWithoutTags()
        {
            using (var harness = new Harness())
            {
                string[] paths = { "id", "displayName", "compartmentId", "availabilityDomain", "shape", "lifecycleState", "timeCreated", "freeformTags.env", "shapeConfig.ocpus", "shapeConfig.memoryInGBs" };
                var configuration = NamedConfiguration("iaas", "instances");
                configuration["TagValueConnections"] = new JArray(paths.Select((path, i) =>
                    Harness.Connection(path, "Level " + (i + 1), target: "Defines hierarchical folder at level=" + (i + 1))).Reverse());
                var web1 = harness.Sync(configuration, 4).Single(e => (string)e["Name"] == "web-1");
                Assert.Equal(new[] { "ocid1.instance.oc1..inst1", "web-1", "ocid1.compartment.oc1..compa", "Test:US-TEST-1-AD-1", "VM.Standard.E4.Flex", "RUNNING" },
                    web1["PackageURL"].Values<string>().Take(6));
                Assert.Equal(new[] { "dev", "1.5", "16" }, web1["PackageURL"].Values<string>().Skip(7));

                var attributesOnly = NamedConfiguration("iaas", "instances");
                var elements = harness.Sync(attributesOnly, 4);
                Assert.Equal(4, elements.Count);
                Assert.All(elements, e => Assert.Equal("Synced at", (string)e["TagValues"].Single()["Tag"]));
            }
        }

        [Fact]
        public void LogPullerRefusesAProductNameOutsideTmp()
        {
            using (var harness = new Harness())
            {
                harness.Send(new JObject { ["MessageType"] = 2, ["ProductName"] = "../outside", ["ObjectID"] = 7 });
                Assert.True(harness.Logged("invalid product name for zip file"));
                Assert.Empty(harness.Read(harness.cm.MQ_LOGPULLER_QUEUE_NAME, 1, 1));
            }
        }
    }
}
