/*
 * Runs as a background collector that, every two seconds, reads a list of servers from conf.xml in
 * the local application data folder, samples a fixed set of performance counters from each
 * server's matching counter categories and keeps only the latest value of each counter in a SQL
 * Server Compact table named counters. Main owns the loop: ReadServersXMLFile supplies (server,
 * instance override) pairs, and one InstanceCounters object per server name connects its
 * PerformanceCounter fields on first use and writes each reading through LogCounter. All database
 * work shares one static connection, which DeleteAllValues opens and clears before the loop
 * starts. The process ends itself through Environment.Exit when another copy runs in the same
 * session, when no process name contains "priteZa", when any database step fails, or when no
 * counter has ever been read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Data.SqlServerCe;
using System.Threading;
using System.IO;
using System.Xml.Linq;

namespace _64bitProgram
{
    class Program
    {
        /// <summary>
        /// Set by LogCounter whenever any counter on any server gives a value, and never reset.
        /// Once one read succeeds, the exit check at the end of ReadCounters no longer fires for
        /// any server.
        /// </summary>
        static bool connectedToAtLeast1CounterOk = false;
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        // localdb
        static SqlCeConnection DbConnection;
        /// <summary>
        /// Shared by DeleteAllValues and DeleteOldValues to hold the SQL text just before they
        /// build a command; LogCounter uses its own locals instead.
        /// </summary>
        static string sql;

        /// <summary>
        /// Set first thing in Main. The log file paths, the conf.xml path and the database file all
        /// build on it, so nothing that reads it may run earlier.
        /// </summary>
        static string AppDataFolder;


        static void Main(string[] args)
        {
            // No trailing separator is added to the folder, so each path built from it later
            // starts with a backslash.
            AppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\miniDBA";
            // Removes the two log files left by an earlier run so each start has fresh logs. An
            // IOException skips any remaining delete but does not stop startup.
            try
            {
                string ccErrorLog = AppDataFolder + @"\CcErrorLog.txt";
                if (File.Exists(ccErrorLog)) File.Delete(ccErrorLog);
                string ccInfoLog = AppDataFolder + @"\CcInfoLog.txt";
                if (File.Exists(ccInfoLog)) File.Delete(ccInfoLog);
            }
            catch (System.IO.IOException)
            {
                // can happen if the file is already being used
            }

            // Counts loop passes rather than time. With the two-second sleep, a pass number
            // divisible by 10 comes about every 20 seconds, starting with the very first pass.
            long timeElapsed = 0;
            Stopwatch SW = new Stopwatch();
            SW.Restart();


            // SQL Server Compact connection string
            DbConnection = new SqlCeConnection(
                string.Format("Data Source={0};Persist Security Info=False;Max Database Size=4091;", AppDataFolder + "\\cs64.sdf"));


            // Clears every stored reading before sampling starts, so the table holds only values
            // from this run; on failure the process exits.
            DeleteAllValues();

            // Exits if another process with this executable's name is already running in the same
            // session.
            CheckNotRunningAlready();
            #region main loop

            // Keeps one InstanceCounters per server name across passes, so connected
            // PerformanceCounter objects are reused instead of reconnected each time. Entries for
            // servers later dropped from conf.xml stay here but are no longer read, because the
            // loop walks only the current file's list.
            List<InstanceCounters> allInstances = new List<InstanceCounters>();

            // Ends only through Environment.Exit, either here or in the methods this loop calls.
            while (true)
            {

                // read XML file to get server names
                List<KeyValuePair<string, string>> servers = ReadServersXMLFile();

                // The file is read again on every pass, so servers added to conf.xml are picked up
                // on the next pass without a restart.
                foreach (var server in servers)
                {
                    try
                    {
                        // Lookup is by exact, case-sensitive name match, so the same server
                        // spelled with different case gets its own entry. A new entry reads its
                        // counters right away, connecting each one on that first call.
                        InstanceCounters thisInstance = allInstances.Where(x => x.ServerName == server.Key).FirstOrDefault();
                        if (thisInstance == null)
                        {
                            thisInstance = new InstanceCounters(server.Key, server.Value);
                            allInstances.Add(thisInstance);
                            thisInstance.ReadCounters();
                        }
                        else
                        {
                            thisInstance.ReadCounters();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the message is logged, and the loop moves on to the next server.
                        logger.Error(ex.Message);
                    }

                }

                // True on passes 0, 10, 20 and so on, so the host check runs once at start and
                // then about every 20 seconds.
                if (timeElapsed % 10 == 0)
                {
                    try
                    {
                        // check for the main program. otherwise close this process
                        // check for any process containing priteZa

                        List<Process> processes = Process.GetProcesses().ToList();
                        // Any process whose name contains "priteZa" counts, including this
                        // collector if its own name contains it.
                        int priteZaRunning = processes.FindAll(delegate(Process y) { return y.ProcessName.Contains("priteZa"); }).Count;

                        // check for vshost too (development, debugging in VisualStudio vs a packaged and deployed exe)
                        int priteZaRunningVsHost = processes.FindAll(delegate(Process y) { return y.ProcessName.Contains("priteZa.vshost"); }).Count;

                        // Exits quietly with code 0 when no process name matches, ending
                        // collection once the watched program has closed.
                        if (priteZaRunning == 0 && priteZaRunningVsHost == 0)
                        {
                            Environment.Exit(0);
                        }
                    }
                    catch (Exception ex)
                    {
                        // process says closed, keep going
                        logger.Error(ex.Message);
                    }
                }

                // Sets the pace of the loop: one pass of reads every two seconds, plus however
                // long the reads take.
                Thread.Sleep(2000);
                timeElapsed++;
            }
            #endregion
        }

        /// <summary>
        /// Returns (Name, PerfmonInstanceOveride) pairs for every Server element anywhere in
        /// conf.xml whose Type is "ssas", sorted by Name. A missing or unreadable file gives an
        /// empty list, which makes the main loop's pass do nothing.
        /// </summary>
        static private List<KeyValuePair<string, string>> ReadServersXMLFile()
        {
            List<KeyValuePair<string, string>> theseServers = new List<KeyValuePair<string, string>>();

            // Server, InstanceOveride

            if (File.Exists(AppDataFolder + "\\conf.xml"))
            {
                try
                {
                    XElement doc = XElement.Load(AppDataFolder + "\\conf.xml");

                    // OrderBy reads the whole filtered sequence before yielding anything. So a
                    // Server lacking a Type attribute, or an "ssas" one lacking Name, throws on
                    // the first step of the foreach; the outer handler logs it and the list comes
                    // back empty.
                    IOrderedEnumerable<XElement> servers = doc.Descendants("Server").Where(server => server.Attribute("Type").Value == "ssas").OrderBy(item => item.Attribute("Name").Value);

                    foreach (XElement server in servers)
                    {
                        try
                        {
                            // Attribute returns null when the attribute is absent, so a missing
                            // PerfmonInstanceOveride throws here and only this server is left out.
                            // An empty value is kept and means no override.
                            KeyValuePair<string, string> serverInstance = new KeyValuePair<string, string>(server.Attribute("Name").Value, server.Attribute("PerfmonInstanceOveride").Value);
                            theseServers.Add(serverInstance);
                        }
                        catch (Exception)
                        {
                        }
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                }
            }


            return theseServers;
        }

        /// <summary>
        /// Used for the logtime column; LogCounter passes local time from DateTime.Now.
        /// </summary>
        private static long GetIntTimeStamp(DateTime dt)
        {
            // Gives a 14-digit number as yyyyMMddHHmmss, e.g. 20261214093005 for 09:30:05 on
            // 14 December 2026; this fits in a long.
            return long.Parse(dt.ToString("yyyyMMddHHmmss"));
        }




        /// <summary>
        /// Process names exclude path and extension, so a copy of this executable started from
        /// another folder counts too. The list includes the current process itself, hence a count
        /// above one means another copy runs in this session. Copies in other sessions do not stop
        /// this one.
        /// </summary>
        private static void CheckNotRunningAlready()
        {
            Process thisProc = Process.GetCurrentProcess();
            List<Process> allProcesses = Process.GetProcessesByName(thisProc.ProcessName).ToList();
            List<Process> inMySession = allProcesses.FindAll(delegate(Process y) { return y.SessionId == thisProc.SessionId; });
            if (inMySession.Count > 1)
            {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Opens the shared connection if needed and deletes every row of the counters table. Any
        /// failure is fatal: the message is logged and the process exits with code 0.
        /// </summary>
        private static void DeleteAllValues()
        {
            try
            {
                if (DbConnection.State != System.Data.ConnectionState.Open)
                    DbConnection.Open();
                sql = string.Format("delete from counters");
                SqlCeCommand command = new SqlCeCommand(sql, DbConnection);
                command.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Holds per-server state: the name as written in conf.xml, the machine and instance parsed
        /// from it, and one PerformanceCounter field per sampled counter. Each field stays null
        /// until LogCounter connects it, and is then reused on later passes.
        /// </summary>
        class InstanceCounters
        {
            public string ServerName;
            public string InstanceName;
            /// <summary>
            /// MinValue means no ReadCounters call on this object has finished yet. LogCounter
            /// relies on that to decide whether unconnected counters may still be tried.
            /// </summary>
            public DateTime LastSuccessfulRefresh = DateTime.MinValue;

            public bool HasError;


            /// <summary>
            /// Upper-cased host part, used for perfmon calls and as the serverinstance value stored
            /// with each reading.
            /// </summary>
            public string MachineName;

            public PerformanceCounter connectionCurrentConnectionsCounter;
            public PerformanceCounter connectionCurrentSessionsCounter;

            public PerformanceCounter cacheCurrentKbCounter;
            public PerformanceCounter cacheDirectHitRatioCounter;
            public PerformanceCounter cacheDirectHitsSecCounter;
            public PerformanceCounter cacheEvictionsSecCounter;
            public PerformanceCounter cacheInsertsSecCounter;
            public PerformanceCounter cacheKbAddedSecCounter;
            public PerformanceCounter cacheLookupsSecCounter;
            public PerformanceCounter cacheMissesSecCounter;

            public PerformanceCounter locksCurrentLockWaitsCounter;
            public PerformanceCounter locksCurrentLatchWaitsCounter;
            public PerformanceCounter locksCurrentCounter;
            public PerformanceCounter locksTotalDeadlocksCounter;

            public PerformanceCounter mdxTotalCellsCalculatedCounter;
            public PerformanceCounter mdxTotalRecomputesCounter;
            public PerformanceCounter mdxTotalSonarSubcubesCounter;

            public PerformanceCounter memoryAggCacheKbCounter;
            public PerformanceCounter memoryFileStoreKbCounter;
            public PerformanceCounter memoryFileStoreKbReadsSecCounter;
            public PerformanceCounter memoryFileStoreKbWritesSecCounter;
            public PerformanceCounter memoryUsedKbCounter;
            public PerformanceCounter memoryQuotaKbCounter;
            public PerformanceCounter memoryVertipaqMemMappedKbCounter;
            public PerformanceCounter memoryVertipaqNonPagedKbCounter;
            public PerformanceCounter memoryVertipaqPagedKbCounter;

            public PerformanceCounter procAggregationsMemBytesCounter;
            public PerformanceCounter procAggregationsRowsCreatedSecCounter;
            public PerformanceCounter procAggregationsRowsMergedSecCounter;

            public PerformanceCounter procIndexesPartitionsBeingProcessedCounter;
            public PerformanceCounter procIndexesMolapRowsSecCounter;

            public PerformanceCounter processingRowsConvertedSecCounter;
            public PerformanceCounter processingRowsReadSecCounter;
            public PerformanceCounter processingRowsWrittenSecCounter;

            public PerformanceCounter storageEngineAggHitsSecCounter;
            public PerformanceCounter storageEngineAggLookupsSecCounter;
            public PerformanceCounter storageEngineAvgQueryTimeMsCounter;
            public PerformanceCounter storageEngineBytesSentToClientSecCounter;
            public PerformanceCounter storageEngineQueriesFromCacheDirectSecCounter;
            public PerformanceCounter storageEngineQueriesFromCacheFilteredSecCounter;
            public PerformanceCounter storageEngineQueriesFromFileSecCounter;

            public PerformanceCounter threadsProcessingPoolIoCounter;
            public PerformanceCounter threadsProcessingPoolNonIoCounter;
            public PerformanceCounter threadsQueryPoolCounter;
            public PerformanceCounter storageEngineQueriesAnsweredSecCounter;

            /// <summary>
            /// Splits the configured name at the first backslash, e.g. "srv1\tab" gives MachineName
            /// "SRV1" and InstanceName "TAB". A name with no backslash leaves InstanceName empty,
            /// which makes ReadCounters select categories without an instance part.
            /// </summary>
            public InstanceCounters(string serverName, string instanceOveride)
            {
                this.ServerName = serverName;
                this.MachineName = serverName.ToUpper();  // could be overridden below
                this.InstanceName = "";

                // parse the instance name out of the server name
                int slashPos = this.ServerName.IndexOf('\\');
                if (slashPos > -1)
                {
                    this.MachineName = this.ServerName.ToUpper().Substring(0, slashPos);
                    this.InstanceName = this.ServerName.ToUpper().Substring(slashPos + 1, this.ServerName.Length - slashPos - 1);
                }

                // A non-empty override replaces the parsed instance exactly as given, without
                // upper-casing, and ReadCounters later compares it case-sensitively against
                // category names.
                if (!string.IsNullOrEmpty(instanceOveride))
                    this.InstanceName = instanceOveride;

                // Local aliases become the real machine name, so perfmon calls and stored rows use
                // a single name for this host.
                if (
                    this.MachineName.ToUpper() == "LOCALHOST"
                    || this.MachineName.ToUpper() == "LOCAL"
                    || this.MachineName == ".")
                {
                    this.MachineName = Environment.MachineName;
                }
            }

            /// <summary>
            /// Deletes stored rows whose serverinstance equals ServerName exactly as configured.
            /// Any database failure is logged and ends the process.
            /// </summary>
            private void DeleteOldValues()
            {
                try
                {
                    if (DbConnection.State != System.Data.ConnectionState.Open)
                        DbConnection.Open();
                    sql = "delete from counters where serverinstance = @serverinstance";
                    SqlCeCommand command = new SqlCeCommand(sql, DbConnection);
                    command.Parameters.AddWithValue("@serverinstance", ServerName);
                    command.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    Environment.Exit(0);
                }
            }


            /// <summary>
            /// Samples one counter and replaces its stored row. pc is passed by ref so a counter
            /// connected here stays in the caller's field for later passes. Counters are tried only
            /// while LastSuccessfulRefresh is MinValue or when already connected, so one that fails
            /// to connect during this object's first full ReadCounters pass is never tried again.
            /// </summary>
            private void LogCounter(ref PerformanceCounter pc, string serverName, string categoryName, string counterName)
            {
                float theValue = 0;

                if (LastSuccessfulRefresh == DateTime.MinValue || pc != null)
                {
                    try
                    {
                        if (pc == null)
                        {
                            pc = ConnectCounter(categoryName, counterName, serverName, null);
                            theValue = pc.RawValue;
                        }

                        // For rate counters the first NextValue on a new PerformanceCounter
                        // returns 0 because it needs two samples. The first stored value of such a
                        // counter is therefore 0, and real rates appear from the next pass.
                        theValue = pc.NextValue();
                        connectedToAtLeast1CounterOk = true;
                    }
                    catch (Exception ex)
                    {
                        // Connecting or reading failed: the message is logged and nothing is
                        // written. If the connect itself threw, pc stays null.
                        logger.Error("Perfmon error: " + ex.Message);
                        return;
                    }

                    // A row is written only when the counter was read; if connecting or reading
                    // failed, nothing is stored for that counter and any earlier row for it keeps
                    // its own value and logtime.
                    if (pc != null)
                    {
                        // Deleting then inserting keeps one row per serverinstance, category and
                        // counter for rows written here, so the table holds only the latest
                        // reading.
                        string deleteCommand =
                            "delete from counters where serverinstance = @serverinstance and category = @category and counter = @counter ";

                        string insertCommand =
                            "insert into counters (serverinstance, category, counter, instance, value, logtime) values (@serverinstance,@category,@counter,'''',@value,@logtime)";

                        // Both commands run on the shared connection that ReadCounters opened; any
                        // failure is logged and ends the process.
                        try
                        {
                            SqlCeCommand deleteCommandSql = new SqlCeCommand(deleteCommand, DbConnection);
                            // serverName is MachineName here, and both commands upper-case it so
                            // the delete matches rows the insert wrote on earlier passes.
                            deleteCommandSql.Parameters.AddWithValue("@serverinstance", serverName.ToUpper());
                            deleteCommandSql.Parameters.AddWithValue("@category", categoryName);
                            deleteCommandSql.Parameters.AddWithValue("@counter", counterName);
                            deleteCommandSql.ExecuteNonQuery();
                            deleteCommandSql.Dispose();
                            SqlCeCommand insertCommandSql = new SqlCeCommand(insertCommand, DbConnection);
                            insertCommandSql.Parameters.AddWithValue("@serverinstance", serverName.ToUpper());
                            insertCommandSql.Parameters.AddWithValue("@category", categoryName);
                            insertCommandSql.Parameters.AddWithValue("@counter", counterName);
                            insertCommandSql.Parameters.AddWithValue("@value", theValue);
                            insertCommandSql.Parameters.AddWithValue("@logtime", GetIntTimeStamp(DateTime.Now));
                            insertCommandSql.ExecuteNonQuery();
                            insertCommandSql.Dispose();
                        }
                        catch (Exception ex)
                        {
                            logger.Error("SqlCeCommand error: " + ex.Message);
                            Environment.Exit(0);
                        }

                    }
                }
            }


            /// <summary>
            /// Lists the counter categories on MachineName and keeps those whose upper-cased name
            /// contains "MSOLAP$" or "MSAS ". It picks the ones belonging to this object's instance
            /// and samples a fixed list of counters for each category group. Any exception, from
            /// perfmon or the database, is logged and ends the process. So does a call that
            /// finishes while no object has ever read a counter.
            /// </summary>
            public void ReadCounters()
            {
                try
                {
                    PerformanceCounterCategory[] categories = PerformanceCounterCategory.GetCategories(MachineName);

                    // open the database
                    if (DbConnection.State != System.Data.ConnectionState.Open)
                        DbConnection.Open();

                    foreach (PerformanceCounterCategory category in categories)
                    {
                        if (category.CategoryName.ToUpper().Contains("MSOLAP$") || category.CategoryName.ToUpper().Contains("MSAS "))
                        {
                            // instance counter category
                            bool hasInstanceInCategory = category.CategoryName.Contains("$");
                            // A category without "$" counts only when no instance is configured,
                            // and one with "$" only when its instance part matches. This way the
                            // default and named instances on one machine never read each other's
                            // categories.
                            bool readCategory = hasInstanceInCategory == false && this.InstanceName == "";

                            if (hasInstanceInCategory == true && InstanceName.Length > 0)
                            {
                                int posD = category.CategoryName.IndexOf("$");
                                int posC = category.CategoryName.IndexOf(":");
                                // Takes the text between the first "$" and the first ":", e.g.
                                // "MSOLAP$TAB:Cache" gives "TAB". The comparison with InstanceName
                                // is case-sensitive.
                                string instanceSubstr = category.CategoryName.Substring(posD + 1, posC - posD - 1);
                                if (instanceSubstr == this.InstanceName)
                                    readCategory = true;
                            }

                            if (readCategory)
                            {
                                // Takes everything after the first ":", e.g. "Cache". With no ":"
                                // it is the whole name, which matches no case below; groups not
                                // listed in the switch are ignored.
                                string counterGroup = category.CategoryName.Substring(category.CategoryName.IndexOf(':') + 1, category.CategoryName.Length - (category.CategoryName.IndexOf(':') + 1));

                                switch (counterGroup)
                                {
                                    case "Connection":
                                        // MachineName is passed as the server, so perfmon connects
                                        // to the host and rows are stored under the upper-cased
                                        // host name. The category name keeps its instance part,
                                        // which keeps rows of different instances on one host
                                        // apart.
                                        LogCounter(ref this.connectionCurrentConnectionsCounter, MachineName, category.CategoryName, "Current Connections");
                                        LogCounter(ref this.connectionCurrentSessionsCounter, MachineName, category.CategoryName, "Current user sessions");
                                        break;

                                    case "Cache":

                                        LogCounter(ref this.cacheCurrentKbCounter, MachineName, category.CategoryName, "Current KB");
                                        LogCounter(ref this.cacheDirectHitRatioCounter, MachineName, category.CategoryName, "Direct hit ratio");
                                        LogCounter(ref this.cacheDirectHitsSecCounter, MachineName, category.CategoryName, "Direct Hits/sec");
                                        LogCounter(ref this.cacheEvictionsSecCounter, MachineName, category.CategoryName, "Evictions/sec");
                                        LogCounter(ref this.cacheInsertsSecCounter, MachineName, category.CategoryName, "Inserts/sec");
                                        LogCounter(ref this.cacheKbAddedSecCounter, MachineName, category.CategoryName, "KB Added/sec");
                                        LogCounter(ref this.cacheLookupsSecCounter, MachineName, category.CategoryName, "Lookups/sec");
                                        LogCounter(ref this.cacheMissesSecCounter, MachineName, category.CategoryName, "Misses/sec");
                                        break;

                                    case "Locks":

                                        LogCounter(ref this.locksCurrentLockWaitsCounter, MachineName, category.CategoryName, "Current lock waits");
                                        LogCounter(ref this.locksCurrentLatchWaitsCounter, MachineName, category.CategoryName, "Current latch waits");
                                        LogCounter(ref this.locksCurrentCounter, MachineName, category.CategoryName, "Current locks");
                                        LogCounter(ref this.locksTotalDeadlocksCounter, MachineName, category.CategoryName, "Total deadlocks detected");



                                        break;

                                    case "MDX":

                                        LogCounter(ref this.mdxTotalCellsCalculatedCounter, MachineName, category.CategoryName, "Total cells calculated");
                                        LogCounter(ref this.mdxTotalRecomputesCounter, MachineName, category.CategoryName, "Total recomputes");
                                        LogCounter(ref this.mdxTotalSonarSubcubesCounter, MachineName, category.CategoryName, "Total Sonar subcubes");



                                        break;

                                    case "Memory":

                                        LogCounter(ref this.memoryAggCacheKbCounter, MachineName, category.CategoryName, "AggCacheKB");
                                        LogCounter(ref this.memoryFileStoreKbCounter, MachineName, category.CategoryName, "Filestore KB");
                                        LogCounter(ref this.memoryFileStoreKbReadsSecCounter, MachineName, category.CategoryName, "Filestore KB Reads/sec");
                                        LogCounter(ref this.memoryFileStoreKbWritesSecCounter, MachineName, category.CategoryName, "Filestore KB Write/sec");
                                        LogCounter(ref this.memoryUsedKbCounter, MachineName, category.CategoryName, "Memory Usage KB");
                                        LogCounter(ref this.memoryQuotaKbCounter, MachineName, category.CategoryName, "Quota KB");
                                        LogCounter(ref this.memoryVertipaqMemMappedKbCounter, MachineName, category.CategoryName, "VertiPaq Memory-Mapped KB");
                                        LogCounter(ref this.memoryVertipaqNonPagedKbCounter, MachineName, category.CategoryName, "VertiPaq Nonpaged KB");
                                        LogCounter(ref this.memoryVertipaqPagedKbCounter, MachineName, category.CategoryName, "VertiPaq Paged KB");


                                        break;

                                    case "Proc Aggregations":

                                        LogCounter(ref this.procAggregationsMemBytesCounter, MachineName, category.CategoryName, "Memory size bytes");
                                        LogCounter(ref this.procAggregationsRowsCreatedSecCounter, MachineName, category.CategoryName, "Rows created/sec");
                                        LogCounter(ref this.procAggregationsRowsMergedSecCounter, MachineName, category.CategoryName, "Rows merged/sec");
                                        break;

                                    case "Proc Indexes":

                                        LogCounter(ref this.procIndexesPartitionsBeingProcessedCounter, MachineName, category.CategoryName, "Current Partitions");
                                        LogCounter(ref this.procIndexesMolapRowsSecCounter, MachineName, category.CategoryName, "Rows/sec");

                                        break;

                                    case "Processing":
                                        LogCounter(ref this.processingRowsConvertedSecCounter, MachineName, category.CategoryName, "Rows converted/sec");
                                        LogCounter(ref this.processingRowsReadSecCounter, MachineName, category.CategoryName, "Rows read/sec");
                                        LogCounter(ref this.processingRowsWrittenSecCounter, MachineName, category.CategoryName, "Rows written/sec");
                                        break;

                                    case "Storage Engine Query":

                                        LogCounter(ref this.storageEngineAggHitsSecCounter, MachineName, category.CategoryName, "Aggregation hits/sec");
                                        LogCounter(ref this.storageEngineAggLookupsSecCounter, MachineName, category.CategoryName, "Aggregation lookups/sec");
                                        LogCounter(ref this.storageEngineAvgQueryTimeMsCounter, MachineName, category.CategoryName, "Avg time/query");
                                        LogCounter(ref this.storageEngineBytesSentToClientSecCounter, MachineName, category.CategoryName, "Bytes sent/sec");
                                        LogCounter(ref this.storageEngineQueriesFromCacheDirectSecCounter, MachineName, category.CategoryName, "Queries from cache direct/sec");
                                        LogCounter(ref this.storageEngineQueriesFromCacheFilteredSecCounter, MachineName, category.CategoryName, "Queries from cache filtered/sec");
                                        LogCounter(ref this.storageEngineQueriesFromFileSecCounter, MachineName, category.CategoryName, "Queries from file/sec");



                                        break;

                                    case "Threads":

                                        LogCounter(ref this.threadsProcessingPoolIoCounter, MachineName, category.CategoryName, "Processing pool busy I/O job threads");
                                        LogCounter(ref this.threadsProcessingPoolNonIoCounter, MachineName, category.CategoryName, "Processing pool busy non-I/O threads");
                                        LogCounter(ref this.threadsQueryPoolCounter, MachineName, category.CategoryName, "Query pool busy threads");


                                        break;

                                }
                            }
                        }
                    }


                    // Reached only if the loop finished. From now on, LogCounter skips counters
                    // that are still unconnected on this object.
                    this.LastSuccessfulRefresh = DateTime.Now;

                }
                catch (SqlCeException ex)
                {
                    logger.Error(ex.Message);
                    Environment.Exit(0);

                }
                catch (Exception ex)
                {
                    logger.Error(ex.Message);
                    Environment.Exit(0);
                    // perfmon problem probably, assume offline or not installed
                }


                // if were still connected to nothing, close
                if (connectedToAtLeast1CounterOk == false)
                {
                    // The flag is static, so this fires only if no object has ever read a counter.
                    // That includes the case where the first server read has no matching
                    // categories, which ends the process before later servers are tried.
                    Environment.Exit(0);
                }

            }

            /// <summary>
            /// Builds a PerformanceCounter for the given category, counter and machine, mapping
            /// local aliases to this machine's name; with instance null, the instance name is left
            /// unset. An InvalidOperationException is logged and thrown again, and other exceptions
            /// pass straight to the caller. LogCounter catches and logs either kind.
            /// </summary>
            private PerformanceCounter ConnectCounter(string category, string counter, string serverName, string instance = null)
            {
                try
                {

                    if (serverName.ToUpper() == "LOCALHOST"
                        || serverName.ToUpper() == "LOCAL"
                        || serverName == ".")
                    {
                        serverName = Environment.MachineName;
                    }

                    PerformanceCounter newCounter = new PerformanceCounter();

                    PerformanceCounterCategory[] categories = PerformanceCounterCategory.GetCategories();

                    newCounter.CategoryName = category;
                    newCounter.CounterName = counter;
                    newCounter.MachineName = serverName;

                    if (instance != null)
                        newCounter.InstanceName = instance;

                    newCounter.BeginInit();
                    newCounter.EndInit();

                    return newCounter;
                }
                catch (InvalidOperationException ioEx)
                {
                    logger.Error(ioEx.Message);
                    throw ioEx;
                }
            }

        }

    }


}
