// Stand-in for SQL Server Compact's connection, connection string builder, engine and transaction,
// used because SQL Server Compact can't be had here. The data is kept by SQLite through Mono's own
// provider (invariant name "Mono.Data.Sqlite" from machine.config, no compile-time reference); the
// file named by "Data Source" is a SQLite database. Other keys (File Mode, Flush Interval, ...) are
// accepted and ignored. SQLite keeps decimals as numbers of about 15 significant digits.
using System.Data.Common;
using System.IO;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource
        {
            get => TryGetValue("Data Source", out var v) ? (string)v : "";
            set => this["Data Source"] = value;
        }

        public bool PersistSecurityInfo
        {
            get => TryGetValue("Persist Security Info", out var v) && Convert.ToBoolean(v);
            set => this["Persist Security Info"] = value;
        }

        public string FileMode
        {
            get => TryGetValue("File Mode", out var v) ? (string)v : "";
            set => this["File Mode"] = value;
        }

        public int FlushInterval
        {
            get => TryGetValue("Flush Interval", out var v) ? Convert.ToInt32(v) : 0;
            set => this["Flush Interval"] = value;
        }

        public SqlCeConnectionStringBuilder()
        {
        }

        public SqlCeConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }
    }

    // LINQ to SQL calls this by reflection from DataContext.CreateDatabase(): it makes the empty
    // file, which SQLite takes as an empty database. An existing file is an error.
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string path;

        public SqlCeEngine(string connectionString)
        {
            path = new SqlCeConnectionStringBuilder(connectionString).DataSource;
        }

        public void CreateDatabase()
        {
            new FileStream(path, System.IO.FileMode.CreateNew).Dispose();
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        internal static readonly DbProviderFactory Sqlite = DbProviderFactories.GetFactory("Mono.Data.Sqlite");

        internal readonly DbConnection Inner = Sqlite.CreateConnection();

        private string connectionString = "";

        public SqlCeConnection()
        {
        }

        public SqlCeConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                connectionString = value ?? "";
                var inner = Sqlite.CreateConnectionStringBuilder();
                inner["Data Source"] = DataSource;
                Inner.ConnectionString = inner.ToString();
            }
        }

        public override string DataSource => new SqlCeConnectionStringBuilder(connectionString).DataSource;

        public override string Database => DataSource;

        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        public override void Open() => Inner.Open();

        public override void Close() => Inner.Close();

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SqlCeTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override DbCommand CreateDbCommand() => new SqlCeCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;

        internal readonly DbTransaction Inner;

        internal SqlCeTransaction(SqlCeConnection connection, DbTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection => connection;

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        public override void Commit() => Inner.Commit();

        public override void Rollback() => Inner.Rollback();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
