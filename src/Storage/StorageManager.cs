/*
 * Keeps a single SQL Server Compact database file in the plugin's data directory and provides
 * small read and write operations on the bonus, report and batch tables. The static singleton's
 * constructor works out the path, creates the database file if it is missing and opens one shared
 * connection. Each method then opens a short-lived OrderWithInfoDataContext over that same
 * connection, runs one query or one SubmitChanges, and disposes the context. Close closes and
 * disposes the shared connection, so it belongs after all other calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data;
using System.Data.SqlServerCe;

namespace Resto.Front.Api.SberbankPlugin.Storage
{
    internal sealed class StorageManager
    {
        /// <summary>
        /// File name only; the constructor joins it to the plugin's data storage directory.
        /// </summary>
        private const string dbName = "OrdersWithInfo.sdf";

        private readonly IDbConnection connection;

        /// <summary>
        /// Built during type initialization on first use of the class; if the constructor throws,
        /// every access to Instance fails with TypeInitializationException.
        /// </summary>
        private static readonly StorageManager instance = new StorageManager();

        internal static StorageManager Instance => instance;

        private StorageManager()
        {
            // The path is adjusted before the file name is appended, so a 32-bit process on a
            // 64-bit system gets a SysWOW64 path rather than a System32 one.
            var storagePath = EnsureStoragePath(PluginContext.Integration.GetDataStorageDirectoryPath());
            var dbPath = Path.Combine(storagePath, dbName);
            PluginContext.Log.Info(dbPath);
            // FlushInterval = 1 asks the engine to flush committed changes to the file every
            // second; "Shared Read" is the file mode the engine opens it with.
            var connectionStringBuilder = new SqlCeConnectionStringBuilder
            {
                DataSource = dbPath,
                PersistSecurityInfo = false,
                FileMode = "Shared Read",
                FlushInterval = 1
            };

            connection = new SqlCeConnection(connectionStringBuilder.ToString());

            using (var dataContext = new OrderWithInfoDataContext(connection))
            {
                // The schema is created only when the file is missing; an existing file is used as
                // it is, with no schema check.
                if (!File.Exists(dbPath))
                {
                    dataContext.CreateDatabase();
                }

                // Opened once here and shared by every later context; Close is the only place in
                // this class that closes it.
                if (connection.State != ConnectionState.Open)
                {
                    connection.Open();
                }
            }
        }

        /// <summary>
        /// Returns the path unchanged unless a 32-bit process runs on a 64-bit OS and the path has
        /// a System32 segment (matched case-insensitively). Example: "C:\Windows\System32\Data"
        /// splits into C:, Windows, System32 and Data; System32 becomes SysWOW64; C:\, C:\Windows,
        /// C:\Windows\SysWOW64 and C:\Windows\SysWOW64\Data are created if absent; and the result
        /// is "C:\Windows\SysWOW64\Data".
        /// </summary>
        private static string EnsureStoragePath(string storagePath)
        {
            if (!Environment.Is64BitOperatingSystem || Environment.Is64BitProcess)
            {
                return storagePath;
            }

            var directories = storagePath.Split(Path.DirectorySeparatorChar).Select(s => s.ToLower() == "system32" ? "SysWOW64" : s).ToArray();
            if (!directories.Contains("SysWOW64"))
            {
                return storagePath;
            }

            var directory = string.Empty;
            var first = true;
            foreach (var subFolder in directories)
            {
                // Path.Combine("", "C:") yields "C:", and combining that with "Windows" gives the
                // drive-relative "C:Windows", so the separator is inserted after the drive to keep
                // the built paths rooted; a first segment shorter than two characters makes Insert
                // throw.
                directory = Path.Combine(directory,
                    first ? subFolder.Insert(2, Path.DirectorySeparatorChar.ToString()) : subFolder);
                if (first)
                {
                    first = false;
                }

                // Creates each missing level in turn, from the root down.
                if (!Directory.Exists(directory))
                {
                    PluginContext.Log.InfoFormat("Creating '{0}'", directory);
                    Directory.CreateDirectory(directory);
                }
            }

            // Rejoins the original segments, so the drive stays "C:" and the join puts back the
            // single separator after it.
            return string.Join(Path.DirectorySeparatorChar.ToString(), directories);
        }

        /// <summary>
        /// Safe to call when the connection is already closed; after it runs, the shared connection
        /// is disposed and cannot be reused.
        /// </summary>
        public void Close()
        {
            if (connection != null)
            {
                if (connection.State == ConnectionState.Open)
                {
                    connection.Close();
                }

                connection.Dispose();
            }
        }

        #region BonusItem

        /// <summary>
        /// Returns null when the order has no bonus row.
        /// </summary>
        public BonusItem TryGetBonusItemById(Guid orderId)
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                return context.BonusItem.FirstOrDefault(i => i.OrderId == orderId);
            }
        }

        /// <summary>
        /// Does nothing when the row is missing or already processed, so the first transaction id
        /// recorded for an order is kept.
        /// </summary>
        public void SetProcessed(Guid orderId, string TransactionID)
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                var existingItem = context.BonusItem.FirstOrDefault(i => i.OrderId == orderId);
                if (existingItem == null || existingItem.IsProcessed)
                {
                    return;
                }

                existingItem.IsProcessed = true;
                existingItem.TransactionId = TransactionID;
                context.SubmitChanges();
            }
        }

        /// <summary>
        /// A null or empty card becomes "-" because the column is not nullable; a second call for
        /// the same order fails on the primary key when submitted.
        /// </summary>
        public void AddBonusItem(Guid orderId, string card, string hash, string receipt)
        {
            if (string.IsNullOrEmpty(card))
            {
                card = "-";
            }

            var item = new BonusItem
            {
                Card = card,
                Hash = hash,
                Receipt = receipt,
                OrderId = orderId,
                IsProcessed = false,
                TransactionId = "",
                SumBonus = 0,
                SumCard = 0
            };

            using (var context = new OrderWithInfoDataContext(connection))
            {
                context.BonusItem.InsertOnSubmit(item);
                context.SubmitChanges();
            }
        }

        /// <summary>
        /// Unlike the sum updates, this also changes rows that are already processed; a missing row
        /// is ignored.
        /// </summary>
        internal void ChangeReceipt(Guid orderID, string id)
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                var existingItem = context.BonusItem.FirstOrDefault(i => i.OrderId == orderID);
                if (existingItem == null)
                {
                    return;
                }

                existingItem.Receipt = id;
                context.SubmitChanges();
            }
        }

        /// <summary>
        /// Ignores missing or already processed rows, so the bonus sum is frozen once SetProcessed
        /// has run.
        /// </summary>
        public void ChangeSumBonus(Guid orderID, decimal Sum)
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                var existingItem = context.BonusItem.FirstOrDefault(i => i.OrderId == orderID);
                if (existingItem == null || existingItem.IsProcessed)
                {
                    return;
                }

                existingItem.SumBonus = Sum;
                context.SubmitChanges();
            }
        }

        /// <summary>
        /// Same guard as ChangeSumBonus, so the card sum is frozen once SetProcessed has run.
        /// </summary>
        public void ChangeSumCard(Guid orderID, decimal Sum)
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                var existingItem = context.BonusItem.FirstOrDefault(i => i.OrderId == orderID);
                if (existingItem == null || existingItem.IsProcessed)
                {
                    return;
                }

                existingItem.SumCard = Sum;
                context.SubmitChanges();
            }
        }

        /// <summary>
        /// Loads and deletes every bonus and report row in one SubmitChanges; the batch tables are
        /// left untouched.
        /// </summary>
        public void ClearAll()
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                context.BonusItem.DeleteAllOnSubmit(context.BonusItem);
                context.ReportItem.DeleteAllOnSubmit(context.ReportItem);
                context.SubmitChanges();
            }
        }
        /// <summary>
        /// Uses First, so an order with no row throws InvalidOperationException instead of
        /// returning quietly like the other lookups.
        /// </summary>
        public void RemoveBonusItem(Guid orderId)
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                var item = context.BonusItem.First(o => o.OrderId == orderId);
                context.BonusItem.DeleteOnSubmit(item);
                context.SubmitChanges();
            }
        }
        #endregion

        #region ReportItem
        /// <summary>
        /// The timestamp is taken here with DateTime.Now, not passed in by the caller.
        /// </summary>
        public void AddReportItem(string card, int orderNum, bool isCredit, bool isRefund, decimal sum)
        {
            var item = new ReportItem
            {
                Card = card,
                OrderNumber = orderNum,
                Time = DateTime.Now,
                IsCredit = isCredit,
                IsRefund = isRefund,
                Sum = sum
            };

            using (var context = new OrderWithInfoDataContext(connection))
            {
                context.ReportItem.InsertOnSubmit(item);
                context.SubmitChanges();
            }
        }

        /// <summary>
        /// ToList materializes the rows before the context is disposed, so the returned list is
        /// usable afterwards.
        /// </summary>
        public List<ReportItem> GetAllTransactions()
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                return context.ReportItem.ToList();
            }
        }

        #endregion

        #region Batch
        public Dictionary<BatchOperation, List<BatchItem>> GetAllBatch()
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                // Reading each EntitySet inside the using loads its items while the context is
                // still open; keys are the context's entity instances, one per TransactionId.
                return context.BatchOperation.ToDictionary(i => i, i => i.BatchItem.ToList());
            }
        }

        /// <summary>
        /// Rows are matched by TransactionId, so the passed objects may come from another context
        /// such as GetAllBatch; ids with no rows are skipped, and every delete goes in one
        /// SubmitChanges.
        /// </summary>
        public void RemoveBatches(List<BatchOperation> items)
        {
            using (var context = new OrderWithInfoDataContext(connection))
            {
                foreach (var item in items)
                {
                    // Items are queued before their parent operation, and ToList runs each query
                    // immediately for the current TransactionId.
                    context.BatchItem.DeleteAllOnSubmit(context.BatchItem.Where(i => i.TransactionId == item.TransactionId).ToList());
                    context.BatchOperation.DeleteAllOnSubmit(context.BatchOperation.Where(i => i.TransactionId == item.TransactionId).ToList());
                }

                context.SubmitChanges();
            }
        }
        #endregion

    }
}
