using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace SyncOCI.Tests
{
    /// <summary>One test for each of the service's jobs, through its classes as OnStart joins them.</summary>
    public class JobTests
    {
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
    }
}
