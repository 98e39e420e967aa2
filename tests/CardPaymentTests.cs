/*
 * Tests drive the Sberbank card processor against a simulated pinpad set up through the file named
 * by SBRFSRV_CONFIG. Each test then checks the outcome in four places: the pinpad's journal, the
 * host's printed documents, the host's messages and log, and the payment context's RollbackData
 * and report fields. CardTest gives each test its own journal file, a processor and helpers. A
 * test must call Terminal before charging so that the journal line is in that config, and may call
 * it again to switch the terminal's mode while keeping the same journal. Static state such as
 * SberbankPlugin.Slips, Methods.Departments and Sberbank._server carries over between calls within
 * a test.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.SberbankPlugin.SberbankProcessing;
using Resto.Front.Api.StandIn;
using Resto.Front.Api.UI;
using Xunit;

namespace Resto.Front.Api.SberbankPlugin.Tests
{
    /// <summary>A pinpad with its own journal for the test, a card processor and one payment's context.</summary>
    public abstract class CardTest : PluginTest
    {
        /// <summary>
        /// A GUID in the N format gives 32 hex digits with no hyphens, so every test instance
        /// appends to a file no other test touches; the name goes into the config as given, and
        /// Journal() looks for it under Root.
        /// </summary>
        private readonly string journal = "journal-" + Guid.NewGuid().ToString("N") + ".txt";
        /// <summary>
        /// Pay uses this context unless a test passes its own, so the RRN or held Result one call
        /// leaves in RollbackData is what the next call on this context finds.
        /// </summary>
        protected readonly PaymentDataContext ctx = new PaymentDataContext();
        protected readonly PointOfSale bar = new PointOfSale { Name = "Бар" };
        protected readonly SberbankPaymentProcessor processor;

        protected CardTest()
        {
            processor = new SberbankPaymentProcessor(); // after the base has installed the host
        }

        /// <summary>
        /// Pinpad sets the mode and card type; the journal line and extra are then appended after
        /// whatever it wrote, so each setting in extra needs its own trailing newline. Calling this
        /// again, as the refusal tests do, changes the mode but keeps the same journal.
        /// </summary>
        protected void Terminal(string mode = "charge", string cardType = "1", string extra = "")
        {
            Pinpad(mode, cardType: cardType);
            File.AppendAllText(Environment.GetEnvironmentVariable("SBRFSRV_CONFIG"), "Journal=" + journal + "\n" + extra);
        }

        /// <summary>The pinpad's journal: kind, RRN, kopecks, card, department, batch, voided, time, refunded RRN.</summary>
        protected string[][] Journal()
        {
            // Each line is one operation split on '|', so op[2] is kopecks and op[6] the voided
            // flag; a missing file means no operation yet, and the empty array lets Assert.Empty
            // pass before any charge.
            var path = Path.Combine(Root, journal);
            return File.Exists(path) ? File.ReadAllLines(path).Select(l => l.Split('|')).ToArray() : new string[0][];
        }

        protected Order NewOrder(decimal price) => host.AddOrder(1, new OrderItem("1", "Кофе", price));

        /// <summary>
        /// The second host is the receipt printer, which the slip-failure test replaces with a
        /// JammedPrinter; each call gets a new Guid as its fourth argument.
        /// </summary>
        protected void Pay(Order order, decimal sum, PaymentDataContext context = null)
        {
            processor.Pay(sum, order, Guid.Empty, Guid.NewGuid(), bar, new User(), host, host, host, context ?? ctx);
        }

        /// <summary>
        /// Element values are joined by newlines, so an expected text such as "СУММА: ...\nКАРТА:
        /// ..." only matches consecutive elements of the slip.
        /// </summary>
        protected static string Text(XElement doc) => string.Join("\n", doc.Elements().Select(e => e.Value));

        /// <summary>Element names of a printed slip, for its page layout.</summary>
        protected static string Shape(XElement doc) => string.Join(",", doc.Elements().Select(e => e.Name.LocalName));

        /// <summary>
        /// Methods.Departments is static, so clearing it keeps departments filled by one test out
        /// of the next; it is cleared before the base disposes.
        /// </summary>
        public override void Dispose()
        {
            Methods.Departments = null;
            base.Dispose();
        }
    }

    public class CardPaymentTests : CardTest
    {
        [Fact]
        public void PayChargesKopecksKeepsRrnReportsCardAndPrintsAndKeepsSlip()
        {
            Terminal();
            Set("EmbedSlip", true);
            var order = NewOrder(123.45m);

            Pay(order, 123.45m);

            var op = Journal().Single();
            // 12345 is 123.45 roubles in kopecks; with no departments configured the department
            // field is "-", and "0" means the charge is not voided.
            Assert.Equal(new[] { "PAY", "12345", "-", "0" }, new[] { op[0], op[2], op[4], op[6] });
            // The charge's RRN is kept as RollbackData, which later return and void calls on this
            // context read.
            Assert.Equal(op[1], ctx.RollbackData);
            // The default card type passed to Pinpad is "1", which comes back as the reported card
            // type next to the full card number.
            Assert.Equal(("4276380012345678", "1"), (ctx.ReportCard, ctx.ReportCardType));
            var slip = host.Printed.Single();
            // With EmbedSlip on, the printed slip is the same instance stored for the order, not a
            // copy.
            Assert.Same(slip, SberbankPlugin.Slips[order.Id]);
            // two copies cut apart on 0x01, each ending in a blank (feed) line; no cut after the last
            Assert.Matches("^(left,)+np,pagecut,(left,)+np$", Shape(slip));
            // The card is masked to its first six and last four digits, so 4276380012345678
            // becomes 427638******5678.
            Assert.Contains("СУММА: 123.45 руб.\nКАРТА: 427638******5678\nRRN: " + op[1], Text(slip));
        }

        [Fact]
        public void PayRefusalsEndInFailureOrCancelWithoutCharge()
        {
            var order = NewOrder(10m);
            // Each Terminal call switches the mode of the same terminal: decline and verify fail
            // the payment with different messages, while interrupt cancels it instead.
            Terminal("decline");
            Assert.Equal("Ошибка при оплате", Assert.Throws<PaymentActionFailedException>(() => Pay(order, 10m)).Message);
            Terminal("verify");
            Assert.Equal("Требуется проверка выполнения операции на терминале", Assert.Throws<PaymentActionFailedException>(() => Pay(order, 10m)).Message);
            Terminal("interrupt");
            Assert.Throws<PaymentActionCancelledException>(() => Pay(order, 10m));

            // After the interrupt, RollbackData holds the pinpad's Result with its error code and
            // card rather than an RRN; none of the three refusals wrote a journal line or printed
            // or stored a slip.
            var held = Assert.IsType<Result>(ctx.RollbackData);
            Assert.Equal((4353, "4276380012345678"), (held.ErrorCode, held.Card));
            Assert.Empty(Journal());
            Assert.Empty(host.Printed);
            Assert.Empty(SberbankPlugin.Slips);
        }

        [Fact]
        public void SlipSettingsChoosePrintingAndKeepOnlyTheLatestSlip()
        {
            Terminal();
            var order = NewOrder(30m);
            // With PrintSlip off and EmbedSlip on, two payments on one order print nothing and the
            // second slip replaces the first, so only the 20.00 slip is kept.
            Set("PrintSlip", false);
            Set("EmbedSlip", true);
            Pay(order, 10m);
            Pay(order, 20m);
            Assert.Empty(host.Printed);
            Assert.Contains("СУММА: 20.00 руб.", Text(SberbankPlugin.Slips[order.Id]));

            // Swapping the two settings prints the slip but stores none for the new order.
            Set("PrintSlip", true);
            Set("EmbedSlip", false);
            var other = NewOrder(5m);
            Pay(other, 5m);
            Assert.Single(host.Printed);
            Assert.False(SberbankPlugin.Slips.ContainsKey(other.Id));
        }

        /// <summary>A printer that jams on every slip, after what <c>meanwhile</c> does.</summary>
        private sealed class JammedPrinter : IReceiptPrinter
        {
            /// <summary>
            /// Runs inside Print, after the charge and before the failure, so a test can change the
            /// terminal between the two.
            /// </summary>
            private readonly Action meanwhile;
            public JammedPrinter(Action meanwhile) => this.meanwhile = meanwhile;

            public void Print(ReceiptSlip slip)
            {
                meanwhile();
                throw new InvalidOperationException("Нет бумаги");
            }
        }

        [Fact]
        public void SlipFailureVoidsTheChargeAndAVoidRefusedIsShownToTheCashier()
        {
            Terminal();
            var order = NewOrder(60m);
            // Returns the message of the failure that the jammed print causes.
            Func<Action, string> pay = meanwhile => Assert.Throws<PaymentActionFailedException>(() =>
                processor.Pay(60m, order, Guid.Empty, Guid.NewGuid(), bar, new User(), host, new JammedPrinter(meanwhile), host, ctx)).Message;

            // A slip that cannot print makes the processor void the charge (voided "1") and fail
            // the payment without sending the cashier a message.
            Assert.Equal("Оплата не проведена", pay(() => { }));
            Assert.Equal("1", Journal().Single()[6]);
            Assert.Empty(host.Messages);

            // Sverka run between the charge and the void makes the terminal refuse the void, so
            // the charge stays (voided "0"). The cashier then sees its RRN, the sum (60 with no
            // decimals) and the terminal's error code.
            Assert.Equal("Оплата не проведена", pay(() => Sberbank.Sverka()));
            var op = Journal().Last();
            Assert.Equal("0", op[6]);
            Assert.Equal("Error [Sberbank] Ошибка при отмене операции. RRN: " + op[1] + ". Сумма: 60 руб. Код ошибки: 7", host.Messages.Single());
        }

        [Fact]
        public void CollectDataHoldsCardForDiscountThenPayChargesOnHeldServer()
        {
            // Interrupt mode makes CollectData end with a held Result rather than a charge; card
            // type 2 is the one the CardType setting asks for.
            Terminal("interrupt", cardType: "2");
            Set("SendPayInCollectData", true);
            Set("Discount", (int)SberbankProcessing.DiscountType.CardType);
            Set("CardType", "2");
            Set("DiscountType", "Карта банка");
            var discount = new StandIn.DiscountType { Name = "Карта банка" };
            host.DiscountTypes.Add(discount);
            var order = NewOrder(500m);

            processor.CollectData(order.Id, Guid.Empty, new User(), host, host, ctx);
            var held = Assert.IsType<Result>(ctx.RollbackData);
            Assert.Equal(4353, held.ErrorCode);
            Assert.Empty(Journal());

            // Called twice, yet the order gets only one discount, of the type whose name matches
            // the DiscountType setting.
            processor.OnPaymentAdded(order, null, new User(), host, host, host, ctx);
            processor.OnPaymentAdded(order, null, new User(), host, host, host, ctx);
            Assert.Same(discount, order.Discounts.Single().DiscountType);

            // The charge succeeds although the terminal is still in interrupt mode. It uses the
            // RRN held since CollectData, replaces the Result in RollbackData with that RRN and
            // leaves Sberbank._server null.
            Pay(order, 500m);
            var op = Journal().Single();
            Assert.Equal(new[] { "PAY", held.RRN, "50000" }, op.Take(3));
            Assert.Equal(held.RRN, ctx.RollbackData);
            Assert.Null(Sberbank._server);
        }

        [Fact]
        public void DiscountByPatternAndBinAndMissingDiscountType()
        {
            var bins = Path.Combine(Root, "discount-bins.csv");
            // A header row followed by two BINs; only 427638 matches the first test card.
            File.WriteAllText(bins, "bin;bank;country;type;level\n220220;SB;RU;MIR;STD\n427638;SB;RU;VISA;GOLD\n");
            Set("Discount", (int)SberbankProcessing.DiscountType.Bin);
            Set("BinFilePath", bins);
            // The empty block only creates and disposes a plugin, after Discount and BinFilePath
            // are set and before any discount is checked.
            using (new SberbankPlugin())
            {
            }
            Set("DiscountType", "Скидка");
            var discount = new StandIn.DiscountType { Name = "Скидка" };
            host.DiscountTypes.Add(discount);
            // Each call adds a payment for a new order whose context holds only a card number,
            // then counts the discounts of the test's type.
            Func<string, int> discounts = card =>
            {
                var order = NewOrder(1m);
                processor.OnPaymentAdded(order, null, new User(), host, host, host, new PaymentDataContext { RollbackData = new Result { Card = card } });
                return order.Discounts.Count(d => d.DiscountType == discount);
            };

            Assert.Equal(1, discounts("4276380012345678"));
            Assert.Equal(0, discounts("5469000012345678"));
            Set("Discount", (int)SberbankProcessing.DiscountType.Pattern);
            // An invalid pattern adds no discount and reports an error to the cashier; nothing is
            // thrown.
            Set("Pattern", "(");
            Assert.Equal(0, discounts("5469000012345678"));
            Assert.StartsWith("Error [Sberbank]", host.Messages.Last());
            Set("Pattern", "^5469");
            Assert.Equal(1, discounts("5469000012345678"));
            Assert.Equal(0, discounts("4276380012345678"));
            // With no discount type of the configured name, nothing is added and the message names
            // the missing one.
            host.DiscountTypes.Clear();
            Assert.Equal(0, discounts("5469000012345678"));
            Assert.Equal("Error [Sberbank] Не найдена скидка Скидка", host.Messages.Last());
        }

        [Fact]
        public void CollectDataFailuresChargeNothingAndAChargeIsVoided()
        {
            var order = NewOrder(70m);
            Terminal();
            // Without SendPayInCollectData, CollectData charges nothing.
            processor.CollectData(order.Id, Guid.Empty, new User(), host, host, ctx);
            Assert.Empty(Journal());

            Set("SendPayInCollectData", true);
            // With it on, CollectData charges 7000 kopecks, the charge ends voided ("1") and the
            // call fails with the same message as a jammed slip.
            Assert.Equal("Оплата не проведена", Assert.Throws<PaymentActionFailedException>(() => processor.CollectData(order.Id, Guid.Empty, new User(), host, host, ctx)).Message);
            var op = Journal().Single();
            Assert.Equal(new[] { "PAY", "7000", "1" }, new[] { op[0], op[2], op[6] });
            // Verify and decline fail with their own messages, add no journal line and leave
            // RollbackData null.
            Terminal("verify");
            Assert.Equal("Требуется проверка выполнения операции на терминале", Assert.Throws<PaymentActionFailedException>(() => processor.CollectData(order.Id, Guid.Empty, new User(), host, host, ctx)).Message);
            Terminal("decline");
            Assert.Equal("Ошибка при оплате", Assert.Throws<PaymentActionFailedException>(() => processor.CollectData(order.Id, Guid.Empty, new User(), host, host, ctx)).Message);
            Assert.Null(ctx.RollbackData);
            Assert.Single(Journal());
        }

        [Fact]
        public void ReturnVoidsPaymentByStoredRrnAndPrintsSlip()
        {
            Terminal();
            var order = NewOrder(200m);
            Pay(order, 200m);

            // The context still holds the RRN from Pay, so the return voids that same journal line
            // instead of writing a refund, and prints a void slip.
            processor.ReturnPayment(200m, order.Id, Guid.Empty, Guid.NewGuid(), bar, new User(), host, host, ctx);

            var op = Journal().Single();
            Assert.Equal(new[] { "PAY", "20000", "1" }, new[] { op[0], op[2], op[6] });
            Assert.Contains("ОТМЕНА ОПЛАТЫ", Text(host.Printed.Last()));
        }

        [Fact]
        public void ReturnRefundsByAmountWhenNoRrnOrVoidRefused()
        {
            Terminal();
            var order = NewOrder(40m);
            Pay(order, 40m);
            // After Sverka the void by RRN is refused, so the return falls back to a refund of
            // 4000 kopecks; an RRN absent from the journal and an empty context also refund by
            // amount.
            Sberbank.Sverka();
            processor.ReturnPayment(40m, order.Id, Guid.Empty, Guid.NewGuid(), bar, new User(), host, host, ctx);
            processor.EmergencyCancelPayment(15m, order.Id, Guid.Empty, Guid.NewGuid(), bar, new User(), host, host, new PaymentDataContext { RollbackData = "999999999999" });
            processor.ReturnPayment(25m, order.Id, Guid.Empty, Guid.NewGuid(), bar, new User(), host, host, new PaymentDataContext());

            var refunds = Journal().Skip(1).ToArray();
            Assert.Equal(new[] { "4000", "1500", "2500" }, refunds.Select(r => r[2]));
            // Every refund is in batch 0, is not voided and has an empty refunded-RRN field, even
            // the one made with a known RRN.
            Assert.All(refunds, r => Assert.Equal(new[] { "REFUND", "0", "0", "" }, new[] { r[0], r[5], r[6], r[8] }));
            // The charge slip plus one slip for each refund.
            Assert.Equal(4, host.Printed.Count);
            Assert.All(host.Printed.Skip(1), p => Assert.Contains("ВОЗВРАТ", Text(p)));

            // A declined refund fails with its own message.
            Terminal("decline");
            Assert.Equal("Ошибка при возврате", Assert.Throws<PaymentActionFailedException>(() =>
                processor.ReturnPayment(5m, order.Id, Guid.Empty, Guid.NewGuid(), bar, new User(), host, host, new PaymentDataContext())).Message);
        }

        [Fact]
        public void ReturnWithoutOrderRefundsByAmountAndPrintsSlip()
        {
            // The Cut setting is appended to the config, yet the slip keeps the same two-copy
            // layout as with the default config.
            Terminal(extra: "Cut=1B\n");

            processor.ReturnPaymentWithoutOrder(12.3m, Guid.Empty, bar, new User(), host, host);

            var op = Journal().Single();
            // 12.3 roubles is 1230 kopecks; with no order there is no refunded RRN.
            Assert.Equal(new[] { "REFUND", "1230", "" }, new[] { op[0], op[2], op[8] });
            var slip = host.Printed.Single();
            Assert.Matches("^(left,)+np,pagecut,(left,)+np$", Shape(slip));
            Assert.Contains("ВОЗВРАТ\nСУММА: 12.30 руб.", Text(slip));
        }

        [Fact]
        public void DepartmentsPerPointOfSaleReachTheTerminal()
        {
            Terminal();
            var kitchen = new PointOfSale { Name = "Кухня" };
            var hall = new PointOfSale { Name = "Зал" };
            host.PointsOfSale.AddRange(new[] { bar, kitchen, hall });
            // Names are trimmed, so " Кухня |3" still sets Кухня; Зал has no entry.
            Set("Departments", new StringCollection { "Бар|7", " Кухня |3" });
            // Nothing is filled before UseDepartments is on and FillDepartments runs.
            Assert.Null(bar.GetDepartment());
            Set("UseDepartments", true);

            Methods.FillDepartments();

            // The unlisted Зал gets 255 rather than null.
            Assert.Equal(new int?[] { 7, 3, 255 }, new[] { bar, kitchen, hall }.Select(p => p.GetDepartment()));
            Pay(NewOrder(9m), 9m);
            // The bar's department reaches both the journal's department field and the slip.
            Assert.Equal("7", Journal().Single()[4]);
            Assert.Contains("ОТДЕЛ: 7", Text(host.Printed.Single()));

            // An entry with no "|number" part gives Кухня 255 again and logs an error.
            Set("Departments", new StringCollection { "Бар|7", "Кухня" });
            Methods.FillDepartments();
            Assert.Equal(new int?[] { 7, 255 }, new[] { bar, kitchen }.Select(p => p.GetDepartment()));
            Assert.Contains(host.Log, l => l.StartsWith("ERROR"));
        }
    }
}
