// Stand-in for the main database tool that the collector runs beside.
using Microsoft.Data.Sqlite;

string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "miniDBA");
string database = Path.Combine(folder, "cs64.sdf");
if (!File.Exists(database))
{
    Directory.CreateDirectory(folder);
    using var connection = new SqliteConnection("Data Source=" + database);
    connection.Open();
    using var command = connection.CreateCommand();
    command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "counters.sql"));
    command.ExecuteNonQuery();
}
Thread.Sleep(Timeout.Infinite);
