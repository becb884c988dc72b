/*
 * Tests the collector's rules by reaching the private members of _64bitProgram.Program and its
 * non-public nested InstanceCounters type through reflection. Some tests write the program's
 * static AppDataFolder or DbConnection fields before calling its methods, and these values stay
 * set in the test process afterwards. Tests that need the main tool or the database use a
 * Collector, which starts processes in a temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Program.Tests
{
    /// <summary>The rules the counter job rests on, through the program's own private members.</summary>
    public class RuleTests
    {
        /// <summary>
        /// One set of flags finds static fields such as AppDataFolder and instance methods such as
        /// LogCounter alike.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        private static readonly Type ProgramType = Type.GetType("_64bitProgram.Program, Program", true);
        private static readonly Type InstanceCountersType = ProgramType.GetNestedType("InstanceCounters", BindingFlags.NonPublic);

        private static object NewInstanceCounters(string serverName, string instanceOveride)
        {
            return Activator.CreateInstance(InstanceCountersType, serverName, instanceOveride);
        }

        [Fact]
        public void SettingsFileTakesSsasServersByNameAndDropsEntriesWithoutOverride()
        {
            using (Collector collector = new Collector())
            {
                // Of the four entries, c is dropped as type sql and d for lacking
                // PerfmonInstanceOveride, while b keeps its empty override; the assertion also
                // expects a before b, although b comes first in the file.
                File.WriteAllText(Path.Combine(collector.AppDataFolder, "conf.xml"),
                    "<Servers>" +
                    "<Server Name=\"b\" Type=\"ssas\" PerfmonInstanceOveride=\"\"/>" +
                    "<Server Name=\"c\" Type=\"sql\" PerfmonInstanceOveride=\"\"/>" +
                    "<Server Name=\"d\" Type=\"ssas\"/>" +
                    "<Server Name=\"a\" Type=\"ssas\" PerfmonInstanceOveride=\"X\"/>" +
                    "</Servers>");
                // The static field is set before the call so that the method reads the conf.xml
                // written above.
                ProgramType.GetField("AppDataFolder", Private).SetValue(null, collector.AppDataFolder);

                var servers = (List<KeyValuePair<string, string>>)ProgramType.GetMethod("ReadServersXMLFile", Private).Invoke(null, null);

                Assert.Equal(new[] { "a=X", "b=" }, servers.Select(s => s.Key + "=" + s.Value));
            }
        }

        [Theory]
        [InlineData("ssas", true)]
        [InlineData("sql", false)]
        public void CollectorEndsOnlyWhenAnSsasServerHasNoCounters(string type, bool ends)
        {
            using (Collector collector = new Collector())
            {
                collector.StartMainTool();
                File.WriteAllText(Path.Combine(collector.AppDataFolder, "conf.xml"),
                    "<Servers><Server Name=\"host\\inst\" Type=\"" + type + "\" PerfmonInstanceOveride=\"\"/></Servers>");
                Process process = collector.StartCollector();
                // With type ssas the collector is expected to exit within 5 s; with type sql it
                // keeps running and the Collector's Dispose kills it.
                Assert.Equal(ends, process.WaitForExit(5000));
            }
        }

        [Theory]
        [InlineData("host\\inst", "", "HOST", "INST")]
        [InlineData("host\\inst", "Other", "HOST", "Other")]
        [InlineData("host", "Other", "HOST", "Other")]
        public void ServerNameGivesMachineAndInstance(string serverName, string instanceOveride, string machine, string instance)
        {
            object counters = NewInstanceCounters(serverName, instanceOveride);
            Assert.Equal(machine, InstanceCountersType.GetField("MachineName").GetValue(counters));
            Assert.Equal(instance, InstanceCountersType.GetField("InstanceName").GetValue(counters));
        }

        [Theory]
        [InlineData("localhost")]
        [InlineData("Local\\inst")]
        [InlineData(".")]
        public void LocalAliasesBecomeTheMachineName(string serverName)
        {
            // The expected value is Environment.MachineName as it stands, not uppercased as other
            // names are in the test above.
            Assert.Equal(Environment.MachineName, InstanceCountersType.GetField("MachineName").GetValue(NewInstanceCounters(serverName, "")));
        }

        [Fact]
        public void LogCounterKeepsOneRowWithTheLatestValue()
        {
            using (Collector collector = new Collector())
            {
                collector.StartMainTool();
                SqlCeConnection connection = new SqlCeConnection(
                    string.Format("Data Source={0};Persist Security Info=False;Max Database Size=4091;", collector.AppDataFolder + "\\cs64.sdf"));
                connection.Open();
                // LogCounter writes through this static field, so the open connection is placed
                // there first.
                ProgramType.GetField("DbConnection", Private).SetValue(null, connection);

                PerformanceCounterCategory.Create("MSAS 11:Memory", "", PerformanceCounterCategoryType.SingleInstance,
                    new CounterCreationDataCollection { new CounterCreationData("Quota KB", "", PerformanceCounterType.NumberOfItems64) });
                PerformanceCounter counter = new PerformanceCounter("MSAS 11:Memory", "Quota KB", false);
                object instance = NewInstanceCounters("host\\inst", "");
                MethodInfo logCounter = InstanceCountersType.GetMethod("LogCounter", Private);

                // Logging 42 and then 43 for the same counter must leave one row holding 43, so a
                // later value replaces the earlier row instead of adding one.
                foreach (long value in new long[] { 42, 43 })
                {
                    counter.RawValue = value;
                    // The server is passed as host, yet the row is expected to hold HOST, and the
                    // value comes back as 43.0.
                    logCounter.Invoke(instance, new object[] { counter, "host", "MSAS 11:Memory", "Quota KB" });
                }

                Assert.Equal(1L, collector.Sql("select count(*) from counters"));
                Assert.Equal("HOST|MSAS 11:Memory|Quota KB|43.0", collector.Sql("select serverinstance || '|' || category || '|' || counter || '|' || value from counters"));
                string logtime = collector.Sql("select logtime from counters").ToString();
                Assert.Matches("^[0-9]{14}$", logtime);
                Assert.InRange(DateTime.ParseExact(logtime, "yyyyMMddHHmmss", CultureInfo.InvariantCulture), DateTime.Now.AddMinutes(-1), DateTime.Now);
            }
        }
    }
}
