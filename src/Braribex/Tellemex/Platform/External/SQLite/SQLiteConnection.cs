namespace Braribex.Tellemex.Platform.External.SQLite
{
    /// <summary>
    /// The vendored provider's connection, served by Microsoft.Data.Sqlite; unpooled as that provider
    /// is, so each Open reads the file anew.
    /// </summary>
    internal class SQLiteConnection : Microsoft.Data.Sqlite.SqliteConnection
    {
        public SQLiteConnection(string connectionString) : base(connectionString + ";Pooling=False")
        {
        }
    }
}
