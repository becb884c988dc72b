/*
 * Gives each test its own temporary folder and starts processes with XDG_DATA_HOME set to it, so
 * their LocalApplicationData, and with it miniDBA/cs64.sdf, lies inside that folder. StartMainTool
 * runs the program named by the test assembly's MainTool metadata and waits for the database file,
 * and StartCollector runs the built Program.exe under mono. Both go through Start, which records
 * each process. Dispose kills every recorded process still running before it deletes the folder.
 * Sql opens a fresh SQLite connection for each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mono.Data.Sqlite;

namespace Program.Tests
{
    /// <summary>
    /// A fresh LocalApplicationData folder for one test, and the processes the test starts in it:
    /// the stand-in main tool and the built collector under mono, as the README starts them.
    /// </summary>
    public sealed class Collector : IDisposable
    {
        public readonly string DataHome = Path.Combine(Path.GetTempPath(), "collector-" + Guid.NewGuid().ToString("N"));
        public readonly string AppDataFolder;
        private readonly List<Process> started = new List<Process>();

        public Collector()
        {
            AppDataFolder = Path.Combine(DataHome, "miniDBA");
            Directory.CreateDirectory(AppDataFolder);
        }

        public string Database
        {
            get { return Path.Combine(AppDataFolder, "cs64.sdf"); }
        }

        /// <summary>Runs one statement on the database and gives the first column of its first row.</summary>
        public object Sql(string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + Database))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                    return command.ExecuteScalar();
            }
        }

        public Process StartMainTool()
        {
            string mainTool = typeof(Collector).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "MainTool").Value;
            Process process = Start(mainTool, "");
            // Polls every 100 ms up to 100 times, about 10 s, and goes on even if the file never
            // appears; the file can exist before counters.sql has run, which the extra 500 ms
            // allows for.
            for (int i = 0; i < 100 && !File.Exists(Database); i++)
                Thread.Sleep(100);
            Thread.Sleep(500);
            return process;
        }

        public Process StartCollector()
        {
            return Start("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Program.exe") + "\"");
        }

        private Process Start(string fileName, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false };
            info.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process process = Process.Start(info);
            started.Add(process);
            return process;
        }

        public void Dispose()
        {
            foreach (Process process in started)
            {
                if (!process.HasExited)
                {
                    // Waiting for the exit lets the process let go of its files before the folder
                    // is deleted below.
                    process.Kill();
                    process.WaitForExit();
                }
            }
            Directory.Delete(DataHome, true);
        }
    }
}
