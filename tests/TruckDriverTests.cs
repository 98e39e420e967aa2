/*
 * Runs the truck-driver discount against a local DiscountServer. The server gets a fresh port and
 * a data file listing one registered card and per-product rates and limits. The constructor points
 * the plug-in's settings at that server and registers the "TruckDriver" payment type, then starts
 * and disposes the plug-in so that type is picked up. Each test pays an order by bank card, feeds
 * a card result to OnPaymentAdded, and reads the truck transaction id the processor stores in the
 * order's ExternalData. SberbankTruckDriverProcessor then sends Pay, cancel and return requests
 * with that id, and server.LastRequest shows what reached the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.SberbankPlugin.SberbankProcessing;
using Resto.Front.Api.StandIn;
using TruckServer;
using Xunit;

namespace Resto.Front.Api.SberbankPlugin.Tests
{
    /// <summary>
    /// Truck-driver discounts against the TruckServer stand-in, started per test on a free loopback port with
    /// the test's own data file; the plug-in is started in TruckDriver mode (its registration is refused).
    /// </summary>
    public class TruckDriverTests : PluginTest
    {
        private readonly DiscountServer server = new DiscountServer();
        private readonly PaymentType card, truck;

        public TruckDriverTests()
        {
            // Port 0 lets the system choose a free port. The listener is stopped at once so the
            // server can bind that port.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var data = Path.Combine(Root, "truck-test-data.json");
            // DRIVER-1 is the only registered card. Rates are percent per product code, 102 may be
            // sold at most 2 at a time, and codes not listed are refused.
            File.WriteAllText(data, "{ \"Cards\": [\"DRIVER-1\"], \"Products\": { \"101\": { \"Rate\": 10 }, \"102\": { \"Rate\": 5, \"Limit\": 2 }, \"205\": { \"Rate\": 15 } } }");
            server.Start(port, data);
            Set("TruckServer", $"http://127.0.0.1:{port}/");
            Set("Discount", (int)SberbankProcessing.DiscountType.TruckDriver);
            card = host.AddPaymentType("Сбербанк", PaymentTypeKind.CreditCard, "Sberbank");
            truck = host.AddPaymentType("Дальнобойщики", PaymentTypeKind.CreditCard, "TruckDriver");
            // Starting the plug-in in TruckDriver mode registers the truck payment type before the
            // start is refused.
            try
            {
                using (new SberbankPlugin())
                {
                }
            }
            catch
            {
                Dispose(); // xunit disposes no half-made test; the settings must not leak into others
                throw;
            }
        }

        public override void Dispose()
        {
            // The server is stopped before the shared teardown runs.
            server.Dispose();
            base.Dispose();
        }

        private Order Order(int number, params OrderItem[] items)
        {
            var order = host.AddOrder(number, items);
            // Each order starts fully paid by the bank card payment.
            host.AddPayment(order, card, order.ResultSum);
            return order;
        }

        /// <summary>The card payment is added with the Result that CollectData leaves after code 4353.</summary>
        private void Added(Order order, string hash)
        {
            var result = new Result { Success = true, ErrorCode = 4353, Card = "4276380012345678", CardType = "1", Hash = hash };
            new SberbankPaymentProcessor().OnPaymentAdded(order, order.Payments[0], null, host, host, host, new PaymentDataContext { RollbackData = result });
        }

        /// <summary>
        /// ExternalData["truck"] holds JSON whose TransactionId is sent again with every later
        /// request.
        /// </summary>
        private static string TransactionId(Order order) => (string)JObject.Parse(order.ExternalData["truck"])["TransactionId"];

        private static PaymentActionFailedException Fails(Action action) => Assert.Throws<PaymentActionFailedException>(action);

        [Fact]
        public void RegisteredDriverCardSetsTruckItemToExactlyTheDiscount()
        {
            Assert.Same(truck, SberbankPlugin.TruckDriverPaymentSystem);
            var order = Order(11, new OrderItem("101", "Дизель", 50m, 2), new OrderItem("205", "Масло", 10m));
            order.Items.Add(new CompoundItem());

            Added(order, "DRIVER-1");

            // 10% of 100.00 and 15% of 10.00
            var item = order.Payments.Single(p => p.Type == truck);
            // Sum, minimum and maximum are all fixed at 11.5, while the card payment stays at the
            // full 110.
            Assert.Equal(new decimal?[] { 11.5m, 11.5m, 11.5m }, new[] { item.Sum, item.MinSum, item.MaxSum });
            Assert.Equal(110m, order.Payments[0].Sum);
            // The last request the server holds for this transaction is the prepare. The client
            // check appears only in the log.
            Assert.Equal("PaymentPrepareRequest", (string)server.LastRequest(TransactionId(order))["Method"]);
            Assert.Contains(host.Log, l => l.Contains("\"Method\":\"IsClientRequest\""));
            Assert.Empty(host.Messages);
        }

        [Fact]
        public void UnregisteredCardChangesNothingAndRefusedItemsRemoveCardPayment()
        {
            var other = Order(12, new OrderItem("101", "Дизель", 50m));
            // STRANGER is not a registered card, so the order, its ExternalData and the messages
            // are all left unchanged.
            Added(other, "STRANGER");
            Assert.Equal(50m, other.Payments.Single().Sum);
            Assert.Empty(other.ExternalData);
            Assert.Empty(host.Messages);

            // Item 999 is not in the programme and 3 of item 102 exceeds its limit of 2. The card
            // payment is removed and each refused item gets its own line in one message.
            var refused = Order(13, new OrderItem("101", "Дизель", 50m), new OrderItem("999", "Кофе", 3m), new OrderItem("102", "Газ", 20m, 3));
            Added(refused, "DRIVER-1");
            Assert.Empty(refused.Payments);
            Assert.Empty(refused.ExternalData);
            Assert.Equal("Error [Сбербанк Дальнобойщики] Кофе - Товар не продаётся по программе\r\nГаз - Превышен лимит количества: 2", host.Messages.Single());
        }

        [Fact]
        public void PayAndCancelSendStoredTransactionWithCardAndCashSums()
        {
            var order = Order(14, new OrderItem("101", "Дизель", 50m, 2), new OrderItem("205", "Масло", 10m));
            Added(order, "DRIVER-1");
            // Card 60 + cash 38.5 + truck 11.5 = 110.
            order.Payments[0].Sum = 60m;
            host.AddPayment(order, host.AddPaymentType("Наличные", PaymentTypeKind.Cash), 38.5m);
            var processor = new SberbankTruckDriverProcessor();

            // Pay and EmergencyCancelPayment both send the transaction id stored by
            // OnPaymentAdded, along with the same sums.
            processor.Pay(11.5m, order, truck.Id, Guid.NewGuid(), null, null, host, host, host, new PaymentDataContext());
            AssertSent(TransactionId(order), "PaymentRequest");
            processor.EmergencyCancelPayment(11.5m, order.Id, truck.Id, Guid.NewGuid(), null, null, host, host, new PaymentDataContext());
            AssertSent(TransactionId(order), "PaymentCancelRequest");
        }

        private void AssertSent(string id, string method)
        {
            var request = server.LastRequest(id);
            Assert.Equal(method, (string)request["Method"]);
            // In kopecks: the truck sum, the other card payment, the cash payment, and the order less the truck sum.
            var amount = request["Transaction"]["KKMInfo"]["Amount"];
            // 11.50, 60.00 and 38.50, followed by 110.00 − 11.50 = 98.50, all in kopecks.
            Assert.Equal("1150 6000 3850 9850", string.Join(" ", new[] { "Discount", "Card", "Cash", "Total" }.Select(k => amount[k])));
        }

        [Fact]
        public void ServerErrorsFailWithItsDescriptionAndManualAddIsRefused()
        {
            var order = Order(15, new OrderItem("101", "Дизель", 50m));
            Added(order, "DRIVER-1");
            var id = TransactionId(order);
            var processor = new SberbankTruckDriverProcessor();

            // A return before any payment is refused, and the server's text becomes the exception
            // message.
            var error = Fails(() => processor.ReturnPayment(5m, order.Id, truck.Id, Guid.NewGuid(), null, null, host, host, new PaymentDataContext()));
            Assert.Equal("Оплата " + id + " не найдена", error.Message);
            processor.Pay(5m, order, truck.Id, Guid.NewGuid(), null, null, host, host, host, new PaymentDataContext());
            // Paying the same transaction a second time is refused as already paid.
            error = Fails(() => processor.Pay(5m, order, truck.Id, Guid.NewGuid(), null, null, host, host, host, new PaymentDataContext()));
            Assert.Equal("Транзакция " + id + " уже оплачена", error.Message);
            // CollectData for the truck type refuses, so this payment cannot be added by hand.
            error = Fails(() => processor.CollectData(order.Id, truck.Id, null, host, host, new PaymentDataContext()));
            Assert.StartsWith("Данный тип оплаты нельзя добавить вручную", error.Message);
        }
    }
}
