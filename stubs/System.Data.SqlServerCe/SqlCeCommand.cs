// Stand-in for SQL Server Compact's command (SQL Server Compact can't be had here). It runs the
// T-SQL that LINQ to SQL writes on SQLite, rewriting only the forms SQLite lacks: IDENTITY
// columns, ALTER TABLE ... FOREIGN KEY (kept by triggers), SELECT TOP (n) and @@IDENTITY. Values
// always stay parameters; the parameters are SQLite's own.
using System.Data.Common;
using System.Text.RegularExpressions;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeCommand : DbCommand
    {
        internal readonly DbCommand Inner = SqlCeConnection.Sqlite.CreateCommand();

        private SqlCeConnection connection;

        private SqlCeTransaction transaction;

        private string text = "";

        public override string CommandText
        {
            get => text;
            set
            {
                text = value ?? "";
                Inner.CommandText = Translate(text);
            }
        }

        private static string Translate(string sql)
        {
            // CREATE TABLE: an IDENTITY key column becomes SQLite's AUTOINCREMENT rowid, which
            // carries the primary key itself, so the table's key constraint goes.
            var identity = Regex.Replace(sql, @"(\[\w+\]) Int NOT NULL IDENTITY", "$1 INTEGER PRIMARY KEY AUTOINCREMENT");
            if (identity != sql)
            {
                sql = Regex.Replace(identity, @",\s*CONSTRAINT \[\w+\] PRIMARY KEY \(\[\w+\]\)", "");
            }

            // SQLite can't add a foreign key to a table, so triggers keep it: the child's key must
            // exist in the parent, and a parent with children can't be deleted.
            sql = Regex.Replace(sql,
                @"^ALTER TABLE (\[\w+\])\s+ADD CONSTRAINT \[(\w+)\] FOREIGN KEY \((\[\w+\])\) REFERENCES (\[\w+\])\((\[\w+\])\)\s*$",
                "CREATE TRIGGER [${2}_i] BEFORE INSERT ON $1 WHEN NEW.$3 NOT IN (SELECT $5 FROM $4) BEGIN SELECT RAISE(ABORT, 'FOREIGN KEY ${2}'); END;\n" +
                "CREATE TRIGGER [${2}_u] BEFORE UPDATE OF $3 ON $1 WHEN NEW.$3 NOT IN (SELECT $5 FROM $4) BEGIN SELECT RAISE(ABORT, 'FOREIGN KEY ${2}'); END;\n" +
                "CREATE TRIGGER [${2}_d] BEFORE DELETE ON $4 WHEN OLD.$5 IN (SELECT $3 FROM $1) BEGIN SELECT RAISE(ABORT, 'FOREIGN KEY ${2}'); END");

            // First/FirstOrDefault: SELECT TOP (n) ... becomes SELECT ... LIMIT n.
            sql = Regex.Replace(sql, @"^SELECT TOP \((\d+)\) (.*)$", "SELECT $2 LIMIT $1", RegexOptions.Singleline);

            // The id of the row just inserted.
            return sql.Replace("CONVERT(Int,@@IDENTITY)", "last_insert_rowid()");
        }

        public override int CommandTimeout
        {
            get => Inner.CommandTimeout;
            set => Inner.CommandTimeout = value;
        }

        public override CommandType CommandType
        {
            get => Inner.CommandType;
            set => Inner.CommandType = value;
        }

        public override UpdateRowSource UpdatedRowSource
        {
            get => Inner.UpdatedRowSource;
            set => Inner.UpdatedRowSource = value;
        }

        public override bool DesignTimeVisible { get; set; }

        protected override DbConnection DbConnection
        {
            get => connection;
            set
            {
                connection = (SqlCeConnection)value;
                Inner.Connection = connection?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set
            {
                transaction = (SqlCeTransaction)value;
                Inner.Transaction = transaction?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => Inner.Parameters;

        protected override DbParameter CreateDbParameter() => Inner.CreateParameter();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new SqlCeDataReader(Inner.ExecuteReader(behavior));
        }

        public override int ExecuteNonQuery() => Inner.ExecuteNonQuery();

        public override object ExecuteScalar() => Inner.ExecuteScalar();

        public override void Prepare() => Inner.Prepare();

        public override void Cancel() => Inner.Cancel();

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
