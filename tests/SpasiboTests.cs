using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.SberbankPlugin.SberbankProcessing;
using Resto.Front.Api.SberbankPlugin.Storage;
using Resto.Front.Api.StandIn;
using Xunit;

namespace Resto.Front.Api.SberbankPlugin.Tests
{
    /// <summary>
    /// "Спасибо" points on the PCX stand-in: one ledger file for the run, written by each test
    /// (no file = server unreachable); the control is created afresh for each test.
    /// </summary>
    public class SpasiboTests : PluginTest
    {
        /// <summary>
        /// The pinpad reports this hash for the card. It keys the ledger's "C;" balance line and
        /// the stored bonus record.
        /// </summary>
        private const string Hash = "A1B2C3D4";
        /// <summary>
        /// The same file is used for the whole run. The processor receives its path as its
        /// connection string.
        /// </summary>
        private static readonly string LedgerPath = Path.Combine(Root, "pcx-ledger.txt");
        private readonly SberbanpSpasiboPaymentProcessor spasibo = new SberbanpSpasiboPaymentProcessor();
        private readonly User user = new User();

        public SpasiboTests()
        {
            // The settings are written first. The shared control is then cleared and the pinpad
            // primed, so the first processor call in a test uses this test's ledger and card.
            Set("ConnectionString", LedgerPath);
            Set("UseSpasibo", true);
            FreshControl();
            Pinpad(hash: Hash);
        }

        public override void Dispose()
        {
            // Clearing the control again at teardown stops a control opened here from carrying
            // into the next test.
            FreshControl();
            base.Dispose();
        }

        /// <summary>
        /// Sets APIPCX's private static _pcx to null by reflection. Control reads the same field,
        /// so a test can compare control instances across a dispose.
        /// </summary>
        private static void FreshControl() =>
            typeof(APIPCX).GetField("_pcx", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        private static winpcxLib.WinPCXCtrl Control() =>
            (winpcxLib.WinPCXCtrl)typeof(APIPCX).GetField("_pcx", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        /// <summary>Writes the ledger; no lines = no ledger file (offline).</summary>
        private static void Ledger(params string[] lines)
        {
            // Deleting first means a call with no lines leaves no file at all, which the ledger
            // reader treats as an unreachable server.
            File.Delete(LedgerPath);
            if (lines.Length > 0)
                File.WriteAllLines(LedgerPath, lines);
        }

        /// <summary>
        /// Finds the first balance line for Hash, e.g. "C;A1B2C3D4;50000;A", and returns its third
        /// field, "50000", as text.
        /// </summary>
        private static string Points() => File.ReadAllLines(LedgerPath).First(l => l.StartsWith("C;" + Hash + ";")).Split(';')[2];

        /// <summary>
        /// Joins the text of every "left" element in the last printed document, one per line, so
        /// Contains can match a single slip row.
        /// </summary>
        private string Slip() => string.Join("\n", host.Printed.Last().Descendants("left").Select(e => e.Value));

        /// <summary>
        /// Returns null when no bonus record exists for the order.
        /// </summary>
        private static BonusItem Record(Order order) => StorageManager.Instance.TryGetBonusItemById(order.Id);

        /// <summary>
        /// Each order holds one item "101" at the given price, so the order sum equals that price.
        /// </summary>
        private Order NewOrder(decimal price) => host.AddOrder(1, new OrderItem("101", "Кофе", price));

        private PaymentDataContext Collect(Order order)
        {
            var context = new PaymentDataContext();
            // The same host object fills every service argument, and Guid.Empty is passed as the
            // payment type id.
            spasibo.CollectData(order.Id, Guid.Empty, user, host, host, context);
            return context;
        }

        private void Pay(decimal sum, Order order, PaymentDataContext context) =>
            spasibo.Pay(sum, order, Guid.Empty, Guid.NewGuid(), null, user, host, host, host, context);

        private void Return(decimal sum, Guid? orderId, PaymentDataContext context) =>
            spasibo.ReturnPayment(sum, orderId, Guid.Empty, Guid.NewGuid(), null, user, host, host, context);

        [Fact]
        public void PointsPaymentTakesAvailablePointsDebitsThemAndRefundsThem()
        {
            // 50000 hundredths is 500.00 points with status A, which is more than the 300.00 order
            // needs.
            Ledger("C;" + Hash + ";50000;A");
            var order = NewOrder(300m);

            var context = Collect(order);
            var data = Assert.IsType<PSXData>(context.RollbackData);
            // The card comes back masked. max_sum is capped at the order's 300 rather than the
            // 500.00 balance, and min_sum is 0.
            Assert.Equal(("******0012345678", Hash, 300m, 0m), (data.card, data.hash, data.max_sum, data.min_sum));
            Assert.False(string.IsNullOrEmpty(data.receipt));
            Assert.Equal(Hash, Record(order).Hash);
            // Neither the full card number nor the hash may appear in the log.
            Assert.DoesNotContain(host.Log, l => l.Contains("4276380012345678") || l.Contains(Hash));

            // The payment starts at 1.00, and OnPaymentAdded replaces that with the collected
            // max_sum.
            var item = host.AddPayment(order, host.AddPaymentType("Спасибо", PaymentTypeKind.Cash, "SberbankSpasibo"), 1m);
            // The prompt is answered yes. Answering no removes the payment, as
            // PaymentIsDeletedOnNoAndWithoutCollectedData shows.
            host.YesNoAnswer = true;
            spasibo.OnPaymentAdded(order, item, user, host, host, host, context);
            Assert.Equal(300m, item.Sum);
            // The sum is edited exactly once, under the cashier's credentials.
            Assert.Same(host.Cashier, host.Editors.Single());

            Pay(item.Sum, order, context);
            // 50000 − 30000 = 20000 hundredths.
            Assert.Equal("20000", Points());
            Assert.Contains("Списано: 300.00", Slip());
            Assert.Equal(300m, Record(order).SumBonus);
            // After Pay, the context holds the transaction id in place of the PSXData. Return and
            // EmergencyCancelPayment rely on that id.
            Assert.Equal("1-000001", context.RollbackData);

            Return(300m, order.Id, context);
            // The refund adds the 300.00 back: 20000 + 30000 = 50000.
            Assert.Equal("50000", Points());
            Assert.Contains("Возвращено баллов: 300.00", Slip());
        }

        [Fact]
        public void EmergencyCancelReversesTheDebit()
        {
            Ledger("C;" + Hash + ";50000;A");
            var order = NewOrder(300m);
            var context = Collect(order);
            Pay(300m, order, context);

            // The cancel uses the transaction id Pay left in the context, and the slip names it.
            spasibo.EmergencyCancelPayment(300m, order.Id, Guid.Empty, Guid.NewGuid(), null, user, host, host, context);

            Assert.Equal("50000", Points());
            Assert.Contains("Отмена транзакции 1-000001", Slip());

            // The reversed points no longer count: the cash paid instead earns them.
            host.AddPayment(order, host.AddPaymentType("Наличные", PaymentTypeKind.Cash), 300m);
            // The accrual row is read from the document printed after the cheque, so the print has
            // to run inside ChequePrinterHelper.
            using (new ChequePrinterHelper())
            {
                // The 300 cash earns 1.50, and the cancelled points add nothing to the amount the
                // accrual is based on.
                Assert.Contains(Assert.Single(host.PrintCashCheque(order.Id)).AfterCheque.Elements("left"), e => e.Value == "Начислено: 1.50");
            }
            Assert.Contains(host.Log, l => l.Contains("Оплачено наличными: 300, картой сбербанка : 0, картой не сбербанка: 0, бонусами: 0."));
            // 50000 + 150 hundredths.
            Assert.Equal("50150", Points());
        }

        [Fact]
        public void CollectDataRefusesForeignCardAndUnreachableServer()
        {
            var order = NewOrder(300m);
            // With ownCard "0", CollectData refuses the card before any bonus record is written.
            Pinpad(hash: Hash, ownCard: "0");
            var e = Assert.Throws<PaymentActionFailedException>(() => Collect(order));
            Assert.Contains("Карта не принадлежит сбербанку", e.Message);
            Assert.Null(Record(order));

            Pinpad(hash: Hash);
            // No ledger file means no server. The refusal is thrown and also shown as a
            // notification.
            Ledger();
            e = Assert.Throws<PaymentActionFailedException>(() => Collect(order));
            Assert.Equal("Невозможно проверить бонусы СПАСИБО", e.Message);
            Assert.Equal("Notification [Сбербанк] Невозможно проверить бонусы СПАСИБО", host.Messages.Last());
        }

        [Fact]
        public void PaymentIsDeletedOnNoAndWithoutCollectedData()
        {
            var order = NewOrder(300m);
            var type = host.AddPaymentType("Спасибо", PaymentTypeKind.Cash, "SberbankSpasibo");

            host.YesNoAnswer = false;
            var item = host.AddPayment(order, type, 1m);
            // Answering no removes the payment even when collected data allows up to 5.00.
            spasibo.OnPaymentAdded(order, item, user, host, host, host, new PaymentDataContext { RollbackData = new PSXData { max_sum = 5m } });
            Assert.Empty(order.Payments);

            host.YesNoAnswer = true;
            item = host.AddPayment(order, type, 1m);
            // Answering yes without collected data in the context also removes the payment.
            spasibo.OnPaymentAdded(order, item, user, host, host, host, new PaymentDataContext());
            Assert.Empty(order.Payments);
        }

        [Fact]
        public void PayRefusesWithoutCollectedDataOrEnoughPoints()
        {
            // Only 1.00 points against a 300.00 payment.
            Ledger("C;" + Hash + ";100;A");
            var order = NewOrder(300m);

            // With an empty context, Pay refuses before it touches the ledger.
            var e = Assert.Throws<PaymentActionFailedException>(() => Pay(300m, order, new PaymentDataContext()));
            Assert.Equal("Ошибка при оплате. Удалите и снова добавьте метод оплаты.", e.Message);

            // This PSXData is built by hand the way CollectData would leave it, so the server's
            // own refusal, code 4, is reached.
            var context = new PaymentDataContext { RollbackData = new PSXData { card = "******0012345678", hash = Hash, receipt = "r1", cheque = "1" } };
            e = Assert.Throws<PaymentActionFailedException>(() => Pay(300m, order, context));
            Assert.Equal("Код ошибки:4. Описание:Недостаточно баллов", e.Message);
            // A refused Pay leaves both the balance and the storage unchanged.
            Assert.Equal("100", Points());
            Assert.Null(Record(order));
        }

        [Fact]
        public void ReturnsDoNothingWithoutRecordAndRefuseWithoutOrderOrKnownTransaction()
        {
            var order = NewOrder(300m);
            // The context holds a transaction id, but the order has no bonus record.
            var context = new PaymentDataContext { RollbackData = "1-000001" };

            // Without a record, both calls return quietly and print nothing.
            Return(300m, order.Id, context);
            spasibo.EmergencyCancelPayment(300m, order.Id, Guid.Empty, Guid.NewGuid(), null, user, host, host, context);
            Assert.Empty(host.Printed);

            // A null order id is refused even though a transaction id is present, and
            // ReturnPaymentWithoutOrder always refuses in the same words.
            var e = Assert.Throws<PaymentActionFailedException>(() => Return(300m, null, context));
            Assert.Equal("Невозможно произвести возврат бонусов, не найден заказ", e.Message);
            e = Assert.Throws<PaymentActionFailedException>(() => spasibo.ReturnPaymentWithoutOrder(300m, Guid.Empty, null, user, host, host));
            Assert.Equal("Невозможно произвести возврат бонусов, не найден заказ", e.Message);

            Ledger("C;" + Hash + ";100;A");
            // Once a record exists the server is actually asked, and a transaction missing from
            // the ledger is refused with code 6.
            StorageManager.Instance.AddBonusItem(order.Id, "******0012345678", Hash, "");
            e = Assert.Throws<PaymentActionFailedException>(() => Return(300m, order.Id, context));
            Assert.Equal("Код ошибки:6. Описание:Транзакция не найдена", e.Message);
        }

        /// <summary>The button on a plug-in after its refused start; its dispose closes the control.</summary>
        private void PressBalance()
        {
            // The control is cleared so the plug-in opens its own. Balance is private, so it is
            // invoked by reflection, and disposing the plug-in closes that control.
            FreshControl();
            using (var plugin = new SberbankPlugin())
            {
                typeof(SberbankPlugin).GetMethod("Balance", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, new object[] { host });
            }
        }

        [Fact]
        public void BalanceButtonShowsAndPrintsTheBalance()
        {
            // 12345 hundredths is shown as 123.45, both as the balance and as the amount that can
            // be spent.
            Ledger("C;" + Hash + ";12345;A");

            PressBalance();

            Assert.Equal("Notification [Сбербанк СПАСИБО] Баллы лояльности\r\nКарта: ******0012345678\r\nБаланс: 123.45\r\nМожно списать: 123.45", host.Messages.Last());
            Assert.Contains("Баланс: 123.45", Slip());
        }

        [Fact]
        public void BalanceButtonReportsForeignBlockedCardAndServerError()
        {
            Pinpad(hash: Hash, ownCard: "0");
            PressBalance();
            Assert.Equal("Error [Сбербанк СПАСИБО] Невозможно проверить бонусы Спасибо: данная карта не принадлежит Сбербанку.", host.Messages.Last());

            Pinpad(hash: Hash);
            // Status B makes the balance request fail with code -1.
            Ledger("C;" + Hash + ";12345;B");
            PressBalance();
            Assert.Equal("Error [Сбербанк СПАСИБО] Error code -1 Error message Списание запрещено", host.Messages.Last());

            // With no ledger the error code is 2. None of the three failures prints a slip.
            Ledger();
            PressBalance();
            Assert.Equal("Error [Сбербанк СПАСИБО] Error code 2 Error message Нет связи с сервером лояльности", host.Messages.Last());
            Assert.Empty(host.Printed);
        }

        [Fact]
        public void PluginDisposeClosesTheControlOnlyWithSpasibo()
        {
            Ledger("C;" + Hash + ";100;A");
            // This balance request opens the shared control, and its instance is kept for the
            // comparison below.
            Assert.True(APIPCX.GetBalance("r1", "1", "******0012345678", Hash).Success);
            var control = Control();

            // With UseSpasibo off, disposing the plug-in leaves the shared control in place.
            Set("UseSpasibo", false);
            new SberbankPlugin().Dispose();
            Assert.Same(control, Control());

            Set("UseSpasibo", true);
            // With UseSpasibo on, disposing clears the field and the old control answers
            // GetInfo_V1 with 3. The next balance request still succeeds on a new control.
            new SberbankPlugin().Dispose();
            Assert.Null(Control());
            Assert.Equal(3, control.GetInfo_V1(new winpcxLib.InfoRequest(), new winpcxLib.AuthResponse()));
            Assert.True(APIPCX.GetBalance("r1", "1", "******0012345678", Hash).Success);
        }

        /// <summary>An order of 1000 (and a compound item) paid 200 in points, 500 by the bank's card, 300 in cash.</summary>
        private Order SplitOrder()
        {
            var order = NewOrder(1000m);
            // The compound item carries no price of its own.
            order.Items.Add(new CompoundItem());
            host.AddPayment(order, host.AddPaymentType("Спасибо", PaymentTypeKind.Card, "SberbankSpasibo"), 200m);
            host.AddPayment(order, host.AddPaymentType("Сбербанк", PaymentTypeKind.Card), 500m);
            host.AddPayment(order, host.AddPaymentType("Наличные", PaymentTypeKind.Cash), 300m);
            // The record is stored as if CollectData and Pay had run: 200 spent in points, 500 on
            // the bank's card, not yet processed.
            StorageManager.Instance.AddBonusItem(order.Id, "4276380012345678", Hash, "");
            StorageManager.Instance.ChangeSumBonus(order.Id, 200m);
            StorageManager.Instance.ChangeSumCard(order.Id, 500m);
            return order;
        }

        [Fact]
        public void CashChequeAccruesPointsForThePaidSplitOnce()
        {
            // 1000 hundredths is 10.00 points.
            Ledger("C;" + Hash + ";1000;A");
            var order = SplitOrder();

            using (new ChequePrinterHelper())
            {
                var cheque = Assert.Single(host.PrintCashCheque(order.Id));
                // The 500 card and 300 cash payments, 800 in all, earn 4.00. The 200 paid in
                // points earns nothing, so the balance becomes 1000 + 400 = 1400.
                Assert.Contains(cheque.AfterCheque.Elements("left"), e => e.Value == "Начислено: 4.00");
                Assert.Equal("1400", Points());
                // The record is marked processed and keeps the server's transaction id.
                Assert.Equal((true, "1-000001"), (Record(order).IsProcessed, Record(order).TransactionId));

                // Printing the same order again accrues nothing, and an order without a record
                // produces no after-cheque document.
                Assert.Empty(host.PrintCashCheque(order.Id));
                Assert.Empty(host.PrintCashCheque(NewOrder(50m).Id));
                Assert.Equal("1400", Points());
            }
        }

        [Fact]
        public void OfflineAccrualCountsAsProcessed()
        {
            // Offline, the accrual is still marked processed, with a local id starting "OFF-" and
            // a notice on the slip.
            Ledger();
            var order = SplitOrder();

            using (new ChequePrinterHelper())
            {
                var cheque = Assert.Single(host.PrintCashCheque(order.Id));
                Assert.Contains("Нет связи: операция сохранена и будет отправлена позже", cheque.AfterCheque.Value);
                Assert.True(Record(order).IsProcessed);
                Assert.StartsWith("OFF-", Record(order).TransactionId);
            }
        }

        [Fact]
        public void DeletedOrderGetsItsAccrualRefunded()
        {
            // The balance already includes the accrual, and the T line for 1-000001 is the
            // transaction the refund finds. 1400 − 400 = 1000.
            Ledger("C;" + Hash + ";1400;A", "T;1-000001;" + Hash + ";1;0;400;0;0;;A");
            var order = SplitOrder();
            // Marking the record processed is what makes deletion refund the accrual.
            StorageManager.Instance.SetProcessed(order.Id, "1-000001");

            // The notifier routes the host's status changes to the plug-in's order handler for the
            // length of the block.
            using (new OrderStatusChangeNotifier(PluginContext.Notifications.OrderChanged))
            {
                host.ChangeOrderStatus(order, OrderStatus.Deleted);
            }

            Assert.Equal("1000", Points());
            // After a successful refund, the record is removed and a message reports the amount
            // cancelled.
            Assert.Null(Record(order));
            Assert.Contains("Отменено начислений: 4.00", host.Messages.Last());
        }

        [Fact]
        public void DeletionOnlyRemovesUnprocessedRecordAndKeepsOneWhoseRefundFailed()
        {
            // The ledger has no transaction line for 1-000009, so refunding that transaction
            // fails.
            Ledger("C;" + Hash + ";1400;A");
            var unprocessed = SplitOrder();
            var unknown = SplitOrder();
            StorageManager.Instance.SetProcessed(unknown.Id, "1-000009");

            using (new OrderStatusChangeNotifier(PluginContext.Notifications.OrderChanged))
            {
                // Closing an order leaves its unprocessed record in place. Only deletion removes
                // it.
                host.ChangeOrderStatus(unprocessed, OrderStatus.Closed);
                Assert.NotNull(Record(unprocessed));
                host.ChangeOrderStatus(unprocessed, OrderStatus.Deleted);
                // The refund fails, so the record is kept, the balance is untouched and no message
                // is shown.
                host.ChangeOrderStatus(unknown, OrderStatus.Deleted);
            }

            Assert.Null(Record(unprocessed));
            Assert.NotNull(Record(unknown));
            Assert.Equal("1400", Points());
            Assert.Empty(host.Messages);
        }
    }
}
