/*
 * Checks that StorageManager keeps bonus records in OrdersWithInfo.sdf under the host's data
 * folder. The tests use the shared Instance and also fresh managers made through the non-public
 * constructor. A first manager on a new folder creates the store, and a later one reads what the
 * first wrote. Tests also check what a bonus record keeps once it is marked processed, and that
 * removing a record affects only its own order.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using Resto.Front.Api.SberbankPlugin.Storage;
using Resto.Front.Api.StandIn;
using Xunit;

namespace Resto.Front.Api.SberbankPlugin.Tests
{
    public class StorageTests : PluginTest
    {
        // "A start": a new manager on the current host's data folder, beside the shared Instance.
        private static StorageManager Start() => (StorageManager)Activator.CreateInstance(typeof(StorageManager), true);

        [Fact]
        public void FirstStartCreatesFourTablesAndSecondStartReusesThem()
        {
            Assert.NotNull(StorageManager.Instance);
            // A fresh data folder means the first Start finds no store and has to create one.
            var data = Host.Install(Path.Combine(Root, Guid.NewGuid().ToString("N"))).GetDataStorageDirectoryPath();
            var id = Guid.NewGuid();
            var first = Start();
            first.AddBonusItem(id, "4276380012345678", "H", "R");
            // Each manager is closed before the next opens the same file, and before the file is
            // read directly.
            first.Close();

            var second = Start();
            Assert.Equal("4276380012345678", second.TryGetBonusItemById(id).Card);
            second.Close();

            var tables = new List<string>();
            // The store file is opened directly to list its user tables in name order.
            using (var connection = new SqlCeConnection("Data Source=" + Path.Combine(data, "OrdersWithInfo.sdf")))
            {
                connection.Open();
                using (var command = new SqlCeCommand { Connection = connection, CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name" })
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        tables.Add(reader.GetString(0));
                connection.Close();
            }

            Assert.Equal(new[] { "BatchItem", "BatchOperation", "BonusItem", "ReportItem" }, tables);
        }

        [Fact]
        public void BonusItemKeepsCardReceiptSumsAndFirstTransaction()
        {
            var storage = StorageManager.Instance;
            var id = Guid.NewGuid();
            Assert.Null(storage.TryGetBonusItemById(id));
            Assert.True(File.Exists(Path.Combine(host.GetDataStorageDirectoryPath(), "OrdersWithInfo.sdf")));

            // An empty card is stored and read back as "-". A new record is unprocessed and has ""
            // as its transaction id.
            storage.AddBonusItem(id, "", "A1B2C3D4", "R1");
            storage.ChangeSumBonus(id, 12.5m);
            storage.ChangeSumCard(id, 30m);
            var item = storage.TryGetBonusItemById(id);
            Assert.Equal(("-", "A1B2C3D4", "R1", 12.5m, 30m, false, ""), (item.Card, item.Hash, item.Receipt, item.SumBonus, item.SumCard, item.IsProcessed, item.TransactionId));

            // Only the first id, T1, is kept. Sums changed after SetProcessed keep their old
            // values, while ChangeReceipt still applies.
            storage.SetProcessed(id, "T1");
            storage.SetProcessed(id, "T2");
            storage.ChangeSumBonus(id, 1m);
            storage.ChangeSumCard(id, 2m);
            storage.ChangeReceipt(id, "R2");
            item = storage.TryGetBonusItemById(id);
            Assert.Equal(("R2", 12.5m, 30m, true, "T1"), (item.Receipt, item.SumBonus, item.SumCard, item.IsProcessed, item.TransactionId));
        }

        [Fact]
        public void RemoveBonusItemDeletesOnlyThatOrderAndThrowsForUnknown()
        {
            var storage = StorageManager.Instance;
            Guid kept = Guid.NewGuid(), removed = Guid.NewGuid();
            storage.AddBonusItem(kept, "1111", "H1", "");
            storage.AddBonusItem(removed, "2222", "H2", "");

            storage.RemoveBonusItem(removed);

            Assert.Null(storage.TryGetBonusItemById(removed));
            Assert.Equal("1111", storage.TryGetBonusItemById(kept).Card);
            // Removing an id that is already gone throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => storage.RemoveBonusItem(removed));
        }
    }
}
