namespace Braribex.Tellemex.Platform.External.SQLite
{
    /// <summary>The vendored provider's connection, served by Microsoft.Data.Sqlite.</summary>
    internal class SQLiteConnection : Microsoft.Data.Sqlite.SqliteConnection
    {
        public SQLiteConnection(string connectionString) : base(connectionString)
        {
        }
    }
}
