/*
 * Acts as the point-of-sale host's external card payment processor, turning host callbacks into
 * terminal calls for payment, void and refund and printing the slips the terminal returns.
 * CollectData can send the payment early; a successful result with code 4353 is kept as rollback
 * data, which OnPaymentAdded later reads to choose a discount or truck-driver pricing applied
 * through SetType. After a successful charge, Pay stores the RRN as rollback data, and
 * ReturnPayment and EmergencyCancelPayment read it back to void by RRN before falling back to a
 * refund by sum. A failure while recording or printing after a successful charge or refund calls
 * Void on that operation's RRN, and the error is then rethrown. Shared state lives outside the
 * instance: the static ProcessingPays map, the plugin's per-order slip map and the storage
 * manager's bonus items keyed by order id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Resto.Front.Api;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.SberbankPlugin.SberbankProcessing;
using Resto.Front.Api.UI;
using Resto.Front.Api.SberbankPlugin.Properties;
using Resto.Front.Api.SberbankPlugin.Storage;
using Resto.Front.Api.SberbankPlugin.TruckDiscount;

namespace Resto.Front.Api.SberbankPlugin
{
    public sealed class SberbankPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor, IDisposable
    {
        private const string paymentSystemName = "Sberbank";
        private const string paymentSystemKey = "Sberbank";

        /// <summary>
        /// Static, so it is shared by every processor instance and keyed by order id; in this class
        /// only Pay touches it, removing the order's entry before each charge.
        /// </summary>
        public static Dictionary<Guid, Tuple<string, decimal>> ProcessingPays = new Dictionary<Guid, Tuple<string, decimal>>();

        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so the host's proxy to it
        /// does not expire while idle.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        public SberbankPaymentProcessor()
        {
            PluginContext.Log.Info("SberbankPaymentProcessor INIT");
        }
        /// <summary>
        /// Accepts every preliminary edit without inspecting the order or payment.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

            return true;

        }

        public string PaymentSystemKey { get { return paymentSystemKey; } }
        public string PaymentSystemName { get { return paymentSystemName; } }
        /// <summary>
        /// Runs only when SendPayInCollectData is set; otherwise it returns at once and Pay does
        /// the charge. The only normal return is a successful result with error code 4353, which is
        /// kept as rollback data. Every other outcome throws PaymentActionFailedException, and a
        /// plain success is voided first because a charge is not expected at this stage.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            if (Settings.Default.SendPayInCollectData)
            {
                // Clears the static _server field on the terminal class before paying; no
                // department is passed here, unlike in Pay.
                Sberbank._server = null;
                var order = PluginContext.Operations.GetOrderById(orderId);
                PluginContext.Log.InfoFormat("Предварительная попытка оплатой картой сбербанка на сумму {0} руб. Заказ:{1}", order.ResultSum, orderId);
                bool isSberbank = false;
                var result = Sberbank.Pay(order.ResultSum, null, out isSberbank);

                // Checked before the bonus bookkeeping, so a 4134 result stores no bonus item; Pay
                // runs these two steps in the opposite order.
                if (result.ErrorCode == 4134)
                {
                    throw new PaymentActionFailedException(Resources.VerificationRequired);
                }

                if (Settings.Default.UseSpasibo)
                {
                    if (isSberbank)
                    {
                        PluginContext.Log.Info("Карта сбербанка, можно проверить СПАСИБО");
                        PluginContext.Log.InfoFormat("Card: {0}", Methods.MaskCard(result.ClientCard));
                        PluginContext.Log.Info("Запоминаем карту для начисления бонусов");
                        // Only the first card stored for an order is kept, with an empty receipt
                        // id; a later call for the same order leaves it unchanged.
                        if (StorageManager.Instance.TryGetBonusItemById(orderId) == null)
                            StorageManager.Instance.AddBonusItem(orderId, result.ClientCard, result.Hash, "");
                    }
                }

                // Both conditions must hold: a failed result carrying the same code falls through
                // to the logging branch and the throw below.
                if (result.Success && result.ErrorCode == 4353)
                {
                    // The whole Result object is stored, which is what OnPaymentAdded reads back
                    // with GetRollbackData<Result>.
                    context.SetRollbackData(result);
                    PluginContext.Log.Info("Rrn is " + result.RRN);
                    return;
                }

                if (result.Success)
                {
                    PluginContext.Log.Error("Оплата прошла, но в данный момент этого не должно происходить. Скорее всего, не настроено прерывание! Откатываем операцию!");
                    // Calls the terminal's Void directly rather than this class's Void, so no slip
                    // is printed and the void result is not checked.
                    Sberbank.Void(order.ResultSum, result.RRN, null);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Card {0} Error {1} Chque {2} ErrorMessage {3}", result.Card, result.ErrorCode, result.Cheque, result.ErrorMessage);
                }

                // Reached on every path except the 4353 success return; the terminal's message is
                // preferred over the generic resource text.
                throw new PaymentActionFailedException(result?.ErrorMessage ?? Resources.PayFailed);
            }
        }

        /// <summary>
        /// Proceeds only when GetRollbackData&lt;Result&gt; yields a Result; in this class such an
        /// object is stored by CollectData's 4353 success path and by Pay's 4353 branch. Exceptions
        /// inside are shown to the cashier and logged but not rethrown, so discount problems do not
        /// fail the payment step.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            var result = context.GetRollbackData<Result>();
            if (result != null)
            {
                try
                {
                    PluginContext.Log.InfoFormat("Card is {0} CardType is {1}", result.Card, result.CardType);

                    // Zero or less turns discounts off; any other value is cast to DiscountType,
                    // and a value with no matching case leaves the action at None.
                    if (Settings.Default.Discount > 0)
                    {
                        DiscountType discountType = (DiscountType)Settings.Default.Discount;
                        var discountAction = DiscountAction.None;

                        switch (discountType)
                        {
                            case DiscountType.CardType:
                                // Compares the card type with the configured one using ==.
                                if (result.CardType == Settings.Default.CardType)
                                    discountAction = DiscountAction.UseDiscount;
                                break;
                            case DiscountType.Pattern:
                                // The configured pattern is compiled on each call and may match
                                // anywhere in the card string unless it is anchored; an invalid
                                // pattern throws and is reported by the catch below.
                                var m = new Regex(Settings.Default.Pattern);
                                if (m.Match(result.Card).Success)
                                {
                                    discountAction = DiscountAction.UseDiscount;
                                }
                                break;
                            case DiscountType.Bin:
                                // Prefix test against each configured BIN; the inner break only
                                // leaves the foreach at the first match. Example: with bins "11"
                                // and "22", card "2234..." matches on "22".
                                foreach (var bin in SberbankPlugin.Bins)
                                {
                                    if (result.Card.StartsWith(bin))
                                    {
                                        discountAction = DiscountAction.UseDiscount;
                                        break;
                                    }
                                }
                                break;
                            case DiscountType.TruckDriver:
                                // Only a zero ErrorCode from the client check enters the
                                // truck-driver path; otherwise the action stays None and nothing
                                // changes.
                                if (TruckMethods.IsClientRequest(result).ErrorCode == 0)
                                {
                                    var message = TruckMethods.PrepareRequest(result, order);
                                    // Any item whose price lookup reports a non-zero error blocks
                                    // the sale: the messages are joined one per line, the current
                                    // payment item is removed through SetType with a zero sum, and
                                    // the method returns before any discount is considered.
                                    if (message?.Transaction?.Items?.Any(a => a.Price?.ErrorCode != 0) == true)
                                    {
                                        var error = message.Transaction.Items.Where(a => a.Price.ErrorCode != 0).Select(a => a.ProductName + " - " +
                                        a.Price.ErrorDescription).Aggregate((a, b) => a + "\r\n" + b);

                                        PluginContext.Operations.AddErrorMessage(error, "Сбербанк Дальнобойщики");
                                        SetType(paymentItem.Type, order.Id, 0, 0, 0, operations);
                                        PluginContext.Log.Error("Запрет на продажу");
                                        return;
                                    }
                                    // The transaction total is divided by 100, so a
                                    // TotalDiscountAmount of 12550 becomes 125.50.
                                    var totalDiscount = (decimal)message.Transaction.TotalDiscountAmount / 100;
                                    // The serialized transaction is attached to the order under
                                    // the key "truck" before the message's error code is checked,
                                    // so it is stored even when that code is non-zero.
                                    operations.AddOrderExternalData("truck", JsonConvert.SerializeObject(message.Transaction), order, operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                                    if (message.ErrorCode == 0)
                                    {
                                        // Sum, minimum and maximum are all the discount total,
                                        // fixing the truck-driver payment item at that amount;
                                        // with 125.50 it is added or changed to exactly 125.50,
                                        // while a zero total removes the item or adds none.
                                        SetType(SberbankPlugin.TruckDriverPaymentSystem, order.Id, totalDiscount, totalDiscount, totalDiscount, operations);
                                    }
                                    else
                                    {
                                        PluginContext.Operations.AddWarningMessage(message.ErrorDescription, "Sberbank");
                                    }
                                }
                                break;
                        }

                        // Reached for card type, pattern and BIN matches only; the truck-driver
                        // path never sets UseDiscount.
                        if (discountAction == DiscountAction.UseDiscount)
                        {

                            PluginContext.Log.Info("Try to use discount " + Settings.Default.DiscountType);
                            // The discount type is found by exact name; with no match the cashier
                            // gets an error and nothing is added.
                            var discount = operations.GetDiscountTypes().FirstOrDefault(a => a.Name == Settings.Default.DiscountType);
                            if (discount == null)
                            {
                                PluginContext.Operations.AddErrorMessage("Не найдена скидка " + Settings.Default.DiscountType, "Sberbank");
                            }
                            else
                            {
                                // Adding is skipped when the order already carries this discount
                                // type, so repeated calls add it once, yet the notification below
                                // is shown every time.
                                if (order.Discounts.All(a => a.DiscountType != discount))
                                    operations.AddDiscount(discount, order, operations.AuthenticateByPin("PIN_PLACEHOLDER"));
                                PluginContext.Operations.AddNotificationMessage("Добавлена скидка " + Settings.Default.DiscountType, "Сбербанк");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Operations.AddErrorMessage(ex.Message, "Sberbank");
                    PluginContext.Log.Error(ex.ToString());
                }

            }

        }

        /// <summary>
        /// Reloads the order by id, then works on the first payment item of the given type in one
        /// edit session: a zero sum deletes it, and any other sum sets it with the given bounds.
        /// With no such item, a non-zero sum adds one; a zero sum with no item submits nothing.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            IEditSession session = operations.CreateEditSession();
            var paymentItem = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);
            if (paymentItem != null)
            {
                if (sum == 0)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", paymentItem.Type.Name);
                    session.DeletePaymentItem(paymentItem, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", paymentItem.Type.Name);
                    session.ChangePaymentItemSum(sum, min, max, paymentItem, order);
                }
                operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);
            }
            else
            {
                if (sum != 0)
                {
                    PluginContext.Log.InfoFormat("add type {0}", type.Name);
                    // The item is added with the sum and then changed again so that the minimum
                    // and maximum are applied as well.
                    var itemNew = session.AddPaymentItem(sum, null, type, order);
                    session.ChangePaymentItemSum(sum, min, max, itemNew, order);
                    operations.SubmitChanges(operations.AuthenticateByPin("PIN_PLACEHOLDER"), session);

                }

            }

        }

        /// <summary>
        /// Charges the card for the given sum with the point of sale's department. Codes 4134 and
        /// 4353 are handled before Success is checked: 4134 fails the payment, and 4353 stores the
        /// whole Result as rollback data and cancels. On success the RRN becomes rollback data, the
        /// slip is printed or kept according to settings, and bonus data is updated.
        /// </summary>
        public void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.InfoFormat("Производится оплата картой сбербанка на сумму {0} руб. Заказ:{1}", sum, order.Id);
                bool isSberbank = false;
                if (ProcessingPays.ContainsKey(order.Id))
                    ProcessingPays.Remove(order.Id);

                var result = Sberbank.Pay(sum, Methods.GetDepartment(pos), out isSberbank);
                PluginContext.Log.Info("IsSberbank: " + isSberbank + ", Use spasibo: " + Settings.Default.UseSpasibo);
                // Bonus card data is stored before any error check, so a declined or cancelled
                // attempt on a qualifying card still leaves a bonus item for the order.
                if (Settings.Default.UseSpasibo)
                {
                    if (isSberbank)
                    {
                        PluginContext.Log.Info("Карта сбербанка, можно проверить СПАСИБО");
                        PluginContext.Log.InfoFormat("Card: {0}", Methods.MaskCard(result.ClientCard));
                        PluginContext.Log.Info("Запоминаем карту для начисления бонусов");
                        if (StorageManager.Instance.TryGetBonusItemById(order.Id) == null)
                            StorageManager.Instance.AddBonusItem(order.Id, result.ClientCard, result.Hash, "");
                    }
                }

                if (result.ErrorCode == 4134)
                {
                    throw new PaymentActionFailedException(Resources.VerificationRequired);
                }
                
                // Checked regardless of Success; the Result stored here is the shape
                // OnPaymentAdded reads back.
                if (result.ErrorCode == 4353)
                {
                    context.SetRollbackData(result);
                    throw new PaymentActionCancelledException();
                }
                

                PluginContext.Log.Info(result.ToString());
                if (!result.Success)
                {
                    throw new PaymentActionFailedException(result.ErrorMessage);
                }

                // A fresh id for each successful charge, used only as the receipt id of a bonus
                // item added below.
                var receiptId = Guid.NewGuid().ToString();
                PluginContext.Log.InfoFormat("Receipt is {0}", receiptId);
                // Everything from report info to slip storage sits in this block: any exception
                // here voids the fresh charge by its RRN and is rethrown, and the outer catch
                // turns it into PayFailed unless it is already a payment exception.
                try
                {
                    context.SetInfoForReports(result.Card, result.CardType);

                    PluginContext.Log.Info("Оплата успешна");
                    // Only the RRN string is stored here; ReturnPayment reads it back with the
                    // non-generic GetRollbackData.
                    context.SetRollbackData(result.RRN);

                    if (result.Cheque != null)
                    {
                        PluginContext.Log.Info(result.Cheque);
                        PluginContext.Log.Info("Попытка печати чека");
                        var doc = Methods.GetPrintDoc(result.Cheque);
                        var slip = new ReceiptSlip
                        {
                            Doc = doc
                        };
                        
                        if (Settings.Default.PrintSlip)
                        {
                            printer.Print(slip);
                        }

                        // Only the latest slip document is kept per order: an existing entry for
                        // the order is overwritten.
                        if (Settings.Default.EmbedSlip)
                        {
                            if (SberbankPlugin.Slips.ContainsKey(order.Id))
                            {
                                SberbankPlugin.Slips[order.Id] = doc;
                            }
                            else
                            {
                                SberbankPlugin.Slips.Add(order.Id, doc);
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    PluginContext.Log.Info(ex.ToString());
                    PluginContext.Log.Info("Печать чека не удалась");
                    this.Void(printer, sum, result.RRN);
                    throw;
                }

                PluginContext.Log.Info("IsSberbank: " + isSberbank + ", Use spasibo: " + Settings.Default.UseSpasibo);
                // Tests the same condition as the earlier bonus block, then passes this payment's
                // sum to ChangeSumCard for the order's bonus item.
                if (isSberbank && Settings.Default.UseSpasibo)
                {
                    PluginContext.Log.Info("Карта принадлежит сбербанку. Начислим бонусы");
                    if (StorageManager.Instance.TryGetBonusItemById(order.Id) == null)
                        StorageManager.Instance.AddBonusItem(order.Id, result.Card, result.Hash, receiptId);
                    StorageManager.Instance.ChangeSumCard(order.Id, sum);
                }
                else
                    PluginContext.Log.Info("Карта не принадлежит сбербанку");
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged in full and replaced with the generic PayFailed
                // message, so other exception types are not passed to the host.
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(Resources.PayFailed);
            }
        }

        /// <summary>
        /// Errors are logged and swallowed, including the failure thrown below; a void the terminal
        /// refuses leaves the operation in force, so the cashier is told. Callers always go on to
        /// rethrow their own error.
        /// </summary>
        public void Void(IReceiptPrinter printer, decimal amount, string RRN)
        {
            try
            {
                PluginContext.Log.InfoFormat("Производится операция отмены (Void). RRN:{0}. Сумма: {1} руб.", RRN, amount);

                // No department is passed here, unlike the RRN void in ReturnPayment.
                var result = Sberbank.Void(amount, RRN);
                PluginContext.Log.Info(result.ToString());
                if (result.Success)
                {
                    // The void slip is printed whenever the void succeeds, whatever the PrintSlip
                    // setting says.
                    var doc = Methods.GetPrintDoc(result.Cheque);
                    var slip = new ReceiptSlip
                    {
                        Doc = doc
                    };
                    printer.Print(slip);
                }
                else
                {
                    // The cashier sees the terminal message, RRN, amount and code here, because
                    // the exception thrown next is caught below and does not leave the method.
                    PluginContext.Operations.AddErrorMessage(string.Format("{0}. RRN: {1}. Сумма: {2} руб. Код ошибки: {3}", result.ErrorMessage, RRN, amount, result.ErrorCode), "Sberbank");
                    throw new PaymentActionFailedException(String.Format(Resources.ErrorString, result.ErrorCode, result.ErrorMessage));
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Follows exactly the return path, so an emergency cancel also tries a void by the stored
        /// RRN before refunding by sum.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            this.ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
        }

        /// <summary>
        /// Prefers cancelling the original operation: with a stored RRN it voids by RRN and
        /// department and refunds by sum only if that fails; without one it refunds by sum at once.
        /// A slip is printed when the terminal returns one.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.InfoFormat("Производится операция возврата. Сумма: {0} руб. Заказ:{1}", sum, orderId);
                var RRN = context.GetRollbackData();
                Result result = null;

                if (RRN == null)
                {
                    result = Sberbank.ReturnPayment(sum);
                }
                else
                {
                    PluginContext.Log.Info(RRN);

                    result = Sberbank.Void(sum, RRN, department: Methods.GetDepartment(pos));

                    if (!result.Success)
                    {
                        result = Sberbank.ReturnPayment(sum);
                    }
                }

                PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}", result.ErrorCode, result.ErrorMessage);

                // A result still failing here gets one more refund by sum; when the RRN path has
                // already fallen back to a refund, this is a second refund request.
                if (!result.Success)
                {
                    result = Sberbank.ReturnPayment(sum);
                }
                if (!result.Success)
                {
                    throw new PaymentActionFailedException(result.ErrorMessage);
                }

                try
                {
                    if (result.Cheque != null)
                    {
                        PluginContext.Log.Info("Попытка печати чека");
                        var doc = Methods.GetPrintDoc(result.Cheque);
                        var slip = new ReceiptSlip
                        {
                            Doc = doc
                        };
                        printer.Print(slip);
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Info(ex.ToString());
                    PluginContext.Log.Info("Печать чека не удалась");
                    // Voids by the refund's own RRN, not by the stored payment RRN.
                    this.Void(printer, sum, result.RRN);
                    throw;
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Exceptions of any other type, including a print failure after its void, become
                // the generic ReturnFailed message.
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(Resources.ReturnFailed);
            }
        }

        /// <summary>
        /// Pops until the stack is empty, so each subscription is disposed once, in reverse order
        /// of being pushed.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }

        /// <summary>
        /// No order or rollback data is available, so this goes straight to a refund by sum, with
        /// no void attempt and no department.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            try
            {
                PluginContext.Log.InfoFormat("Производится операция возврата. Сумма: {0} руб.", sum);
                Result result = Sberbank.ReturnPayment(sum);

                PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}", result.ErrorCode, result.ErrorMessage);

                if (!result.Success)
                {
                    throw new PaymentActionFailedException(result.ErrorMessage);
                }

                try
                {
                    if (result.Cheque != null)
                    {
                        PluginContext.Log.Info("Попытка печати чека");
                        var doc = Methods.GetPrintDoc(result.Cheque);
                        var slip = new ReceiptSlip
                        {
                            Doc = doc
                        };
                        printer.Print(slip);
                    }
                }
                catch (Exception ex)
                {
                    PluginContext.Log.Info(ex.ToString());
                    PluginContext.Log.Info("Печать чека не удалась");
                    this.Void(printer, sum, result.RRN);
                    throw;
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(Resources.ReturnFailed);
            }
        }

        public void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Always false, consistent with PaySilently and EmergencyCancelPaymentSilently throwing
        /// NotSupportedException.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }
    }
}
