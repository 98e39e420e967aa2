/*
 * Tests the plugin's report buttons, its shift-close handler, the stored-slip lookup for the cash
 * cheque and the print handler's bank_slip sections, against the same simulated terminal as the
 * payment tests. Press calls a button's private instance method by name through reflection,
 * passing the host, after clearing what was printed. It returns the text of the single document
 * printed, or null when nothing was printed. A renamed method makes GetMethod return null and the
 * call throw.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.StandIn;
using Xunit;

namespace Resto.Front.Api.SberbankPlugin.Tests
{
    public class CardReportTests : CardTest
    {
        private readonly SberbankPlugin plugin;

        public CardReportTests()
        {
            plugin = new SberbankPlugin(); // starts and is refused its licence
        }

        private string Press(string button)
        {
            host.Printed.Clear();
            typeof(SberbankPlugin).GetMethod(button, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, new object[] { host });
            // Single throws if a button prints more than one document.
            return host.Printed.Count == 0 ? null : Text(host.Printed.Single());
        }

        [Fact]
        public void ReportButtonsAndShiftClosePrintTerminalTotals()
        {
            Terminal();
            Pay(NewOrder(100m), 100m);
            // A fresh context keeps this payment's RRN apart from the first, so the return below
            // voids only the 100 payment.
            Pay(NewOrder(50.5m), 50.5m, new PaymentDataContext());
            processor.ReturnPayment(100m, null, Guid.Empty, Guid.NewGuid(), bar, new User(), host, host, ctx);
            var rrns = Journal().Select(o => o[1]).ToArray();

            // The voided payment leaves ОПЛАТЫ and counts under ОТМЕНЫ, so only the 50.50 payment
            // makes up ИТОГО.
            Assert.Contains("КРАТКИЙ ОТЧЕТ\nОПЛАТЫ: 1 на 50.50 руб.\nВОЗВРАТЫ: 0 на 0.00 руб.\nОТМЕНЫ: 1 на 100.00 руб.\nИТОГО: 50.50 руб.", Press("ShortReport"));
            var report = Press("Report");
            Assert.Contains("ПОЛНЫЙ ОТЧЕТ", report);
            // The full report lists the RRN of every journal operation, the voided one included.
            Assert.All(rrns, rrn => Assert.Contains(rrn, report));
            var check = Press("Check");
            Assert.Contains("СВЕРКА ИТОГОВ\nОПЛАТЫ: 1 на 50.50 руб.", check);
            // The check closes the batch, numbered 1 here.
            Assert.EndsWith("ПАКЕТ 1 ЗАКРЫТ", check);

            Pay(NewOrder(7m), 7m, new PaymentDataContext());
            host.Printed.Clear();
            // Shift close runs a check of only the payments since the last one: the 7.00 payment,
            // with totals matched, batch 2 closed and no cashier message.
            plugin.CafeSessionClosing(host, host);
            Assert.Contains("ОПЛАТЫ: 1 на 7.00 руб.\nВОЗВРАТЫ: 0 на 0.00 руб.\nОТМЕНЫ: 0 на 0.00 руб.\nИТОГО: 7.00 руб.\nИТОГИ СОВПАЛИ\nПАКЕТ 2 ЗАКРЫТ", Text(host.Printed.Single()));
            Assert.Empty(host.Messages);
        }

        [Fact]
        public void TerminalFailureGivesNotificationAndShiftCloseSwallowsErrors()
        {
            // A config file that does not exist makes every terminal call fail.
            Environment.SetEnvironmentVariable("SBRFSRV_CONFIG", Path.Combine(Root, "missing.cfg"));

            Assert.Null(Press("Check"));
            Assert.Null(Press("ShortReport"));
            Assert.Null(Press("Report"));
            plugin.CafeSessionClosing(host, host);
            // Each button prints nothing and sends its own notification; shift close sends the
            // same one as Check.
            Assert.Equal(new[] { "проведении сверки", "кратком отчете", "отчете", "проведении сверки" }.Select(m => "Notification [SberbankPlugin] Ошибка при " + m), host.Messages);

            var broken = Path.Combine(Root, "broken.cfg");
            File.WriteAllText(broken, "Journal=.\n"); // a journal that is a folder: the terminal throws
            Environment.SetEnvironmentVariable("SBRFSRV_CONFIG", broken);
            // When the terminal throws rather than reporting a failure, shift close logs an error,
            // prints nothing and lets no exception out.
            plugin.CafeSessionClosing(host, host);
            Assert.StartsWith("ERROR", host.Log.Last());
            Assert.Empty(host.Printed);
        }

        [Fact]
        public void CashChequeGetsTheOrdersStoredSlip()
        {
            Terminal();
            Set("EmbedSlip", true);
            var order = NewOrder(60m);
            Pay(order, 60m);

            // The cash cheque gets as AfterCheque the same slip instance that was printed and
            // stored for the order; an order with no stored slip gives null.
            Assert.Same(host.Printed.Single(), plugin.CashChequePrinting(order.Id).AfterCheque);
            Assert.Null(plugin.CashChequePrinting(Guid.NewGuid()));
        }

        [Fact]
        public void PrintHandlerPutsStoredSlipInBankSlipSectionOnly()
        {
            var order = Guid.NewGuid();
            // The slip is put straight into the static Slips map, so no payment is needed.
            SberbankPlugin.Slips[order] = new XElement("doc", new XElement("left", "СЛИП"));
            Func<string, string> print = markup =>
                host.PrintDocument(order, new Document { Markup = XElement.Parse("<doc><left>Заказ</left>" + markup + "</doc>") }).Markup.ToString(SaveOptions.DisableFormatting);
            var section = "<section name=\"bank_slip\" data=\"" + order + "\" />";

            using (new PrintHandler())
            {
                // Before EnableOrderPrint is set, a bank_slip section is left as it is.
                Assert.Equal("<doc><left>Заказ</left>" + section + "</doc>", print(section));
                Set("EnableOrderPrint", true);
                // Once it is set, a bank_slip section whose data is an order id is replaced in
                // place by that order's stored slip, whole doc element included, and the markup
                // after it stays.
                Assert.Equal("<doc><left>Заказ</left><doc><left>СЛИП</left></doc><left>Итого</left></doc>", print(section + "<left>Итого</left>"));
                // A section of another name, an unknown id and a missing data attribute are all
                // left unchanged.
                var others = "<section name=\"other\" data=\"" + order + "\" /><section name=\"bank_slip\" data=\"" + Guid.NewGuid() + "\" /><section name=\"bank_slip\" />";
                Assert.Equal("<doc><left>Заказ</left>" + others + "</doc>", print(others));
                var second = Guid.NewGuid();
                SberbankPlugin.Slips[second] = new XElement("doc", new XElement("left", "СЛИП 2"));
                // Each of several sections gets its own order's slip, in order.
                Assert.Equal("<doc><left>Заказ</left><doc><left>СЛИП</left></doc><doc><left>СЛИП 2</left></doc></doc>",
                    print(section + "<section name=\"bank_slip\" data=\"" + second + "\" />"));
            }
        }
    }
}
