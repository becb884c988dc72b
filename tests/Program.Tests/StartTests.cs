/*
 * Judges the built collector, run as its own process, by whether it exits within a fixed wait, by
 * the rows left in the database and by its error log. The attribute turns off xUnit's parallel
 * runs for the whole test assembly, which RuleTests need because they set the program's static
 * fields.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    public class StartTests
    {
        [Fact]
        public void KeepsRunningBesideTheMainTool()
        {
            using (Collector collector = new Collector())
            {
                collector.StartMainTool();
                Process process = collector.StartCollector();
                Assert.False(process.WaitForExit(5000));
            }
        }

        [Fact]
        public void ClearsTheValuesOfAnEarlierRun()
        {
            using (Collector collector = new Collector())
            {
                collector.StartMainTool();
                // An old row seeded before the collector starts must be gone within 3 s while the
                // collector keeps running.
                collector.Sql("insert into counters (serverinstance, category, counter, instance, value, logtime) values ('OLD', 'MSAS 11:Memory', 'Quota KB', '', 1, 20200101000000)");
                Process process = collector.StartCollector();
                Assert.False(process.WaitForExit(3000));
                Assert.Equal(0L, collector.Sql("select count(*) from counters"));
            }
        }

        [Fact]
        public void ExitsAtOnceWithoutTheMainTool()
        {
            using (Collector collector = new Collector())
            {
                // With the tool killed, the database remains but no tool runs; the collector must
                // end within 5 s with exit code 0.
                Process mainTool = collector.StartMainTool();
                mainTool.Kill();
                mainTool.WaitForExit();
                Process process = collector.StartCollector();
                Assert.True(process.WaitForExit(5000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void LogsAFailedOpenInAFreshErrorLog()
        {
            using (Collector collector = new Collector())
            {
                string errorLog = Path.Combine(collector.AppDataFolder, "CcErrorLog.txt");
                File.WriteAllText(errorLog, "from an earlier run");
                // No main tool runs, so no database exists; the log written earlier must be
                // replaced, not appended to, and must hold the failed open.
                Process process = collector.StartCollector();
                Assert.True(process.WaitForExit(5000));
                Assert.Equal(0, process.ExitCode);
                string log = File.ReadAllText(errorLog);
                Assert.DoesNotContain("from an earlier run", log);
                Assert.Contains("|ERROR|_64bitProgram.Program|Unable to open the database file", log);
            }
        }
    }
}
