/*
 * Pays part of an order with SPASIBO bonus points through the Sberbank processing calls in APIPCX.
 * CollectData reads the card, checks the balance and stores a PSXData as the payment context's
 * rollback data; that PSXData holds the card, hash, operation id and point limits. OnPaymentAdded
 * lets the cashier take the points or drop the payment, and Pay spends the points and replaces the
 * rollback data with the returned transaction id. ReturnPayment and EmergencyCancelPayment give
 * points back using that id and the card kept per order in StorageManager, whose bonus sum is set
 * by Pay and reset to zero on return.
 */
namespace Resto.Front.Api.SberbankPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Resto.Front.Api.Attributes;
    using Resto.Front.Api.Attributes.JetBrains;
    using Resto.Front.Api.Data.Cheques;
    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.Extensions;
    using Resto.Front.Api.UI;
    using Resto.Front.Api.SberbankPlugin.SberbankProcessing;
    using Resto.Front.Api.SberbankPlugin.Storage;

    /// <summary>
    /// Интеграционный плагин автоскидок Сбербанка.
    /// Автоскидка при списании бонусов.
    /// </summary>
    [UsedImplicitly]
    public class SberbanpSpasiboPaymentProcessor : MarshalByRefObject, IExternalPaymentProcessor
    {
        private const string paymentSystemName = "Сбербанк СПАСИБО"; //название платежной системы из меню администрирования создаваемых платежных типов
        private const string paymentSystemKey = "SberbankSpasibo";

        /// <summary>
        /// Released in Dispose in reverse order of pushing, the last-pushed entry first; the stack
        /// is emptied, so a second Dispose does nothing.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        /// <summary>
        /// Returning null gives this MarshalByRefObject an unlimited remoting lease, so it stays
        /// reachable for the life of its application domain instead of being disconnected when a
        /// default lease runs out.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Accepts every preliminary edit of this payment without any check.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            return true;
        }

        /// <summary>
        /// метод который возвращает PaymentSystemKey ключ созданного платежного метода из метода в административной части iiko.
        /// </summary>
        public string PaymentSystemKey
        {
            get { return paymentSystemKey; }
        }

        /// <summary>
        /// метод который возвращает PaymentSystemName название созданного платежного метода из метода в административной части iiko.
        /// </summary>
        public string PaymentSystemName
        {
            get { return paymentSystemName; }
        }

        /// <summary>
        /// Фоновый сбор данных в контекст для сторнирования платежа. 
        /// Вызывается не только для оплат, в случае которых в скоуп записан PaymentProcessor с данным классом.
        /// </summary>
        /// <param name="orderId">id счета.</param>
        /// <param name="paymentTypeId">id выбранного типа платежа.</param>
        /// <param name="cashier">пользователь.</param>
        /// <param name="printer">драйвер принтера.</param>
        /// <param name="viewManager">интерфейс фронта.</param>
        /// <param name="context">контекст.</param>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Failures reach the front as PaymentActionFailedException: ones raised in this method
            // pass through unchanged, and any other exception is logged in full and rewrapped with
            // only its message.
            try
            {
                // Every later step depends on this read: its Success flag, the card number, the
                // hash and the OwnCard flag.
                var infoRes = Sberbank.ReadCard();
                PluginContext.Log.Info(infoRes.ToString());

                // A fresh operation id; it travels in PSXData.receipt to Pay, which sends it to
                // AuthPoints and saves it in storage.
                string receipt = Guid.NewGuid().ToString();

                var order = PluginContext.Operations.GetOrderById(orderId);

                // A failed read stops here, so no bonus item is stored and no balance is
                // requested.
                if (!infoRes.Success)
                {
                    PluginContext.Log.InfoFormat("Ошибка при чтении карты. Код ошибки {0}. Сообщение: {1}", infoRes.ErrorCode, infoRes.ErrorMessage);
                    throw new PaymentActionFailedException(infoRes.ErrorMessage);
                }

                // Only the exact string "1" counts as a card of this bank; any other value, null
                // included, goes to the rejecting branch below.
                if (infoRes.OwnCard == "1")
                {
                    PluginContext.Log.Info("Карта сбербанка, можно проверить СПАСИБО, " + orderId.ToString());

                    PluginContext.Log.InfoFormat("Card: {0}", Methods.MaskCard(infoRes.ClientCard));

                    PluginContext.Log.Info("Запоминаем карту для начисления бонусов");

                    // The order's bonus item is added once, so on a repeated CollectData for the
                    // same order the existing item keeps its card, hash and receipt; a null card
                    // number is stored as "-".
                    if (StorageManager.Instance.TryGetBonusItemById(orderId) == null)
                    {
                        StorageManager.Instance.AddBonusItem(orderId, infoRes.ClientCard ?? "-", infoRes.Hash, "");
                    }

                    // A new balance check starts the order with zero spent points in storage.
                    StorageManager.Instance.ChangeSumBonus(orderId, 0);

                    try
                    {
                        // Masks the card sent to processing: the first six characters become six
                        // asterisks and the rest is kept, so a 16-character number yields six
                        // asterisks plus its last ten characters. A null number or one shorter
                        // than six characters throws and ends in the generic catch below.
                        var Card = "******" + infoRes.ClientCard.Substring(6);
                        var ID = Guid.NewGuid().ToString();

                        PluginContext.Log.InfoFormat("Карта:{0}, ID:{1}", Card, ID);

                        // Built once so the same item list is both logged and sent to GetBalance.
                        var Cheque = Methods.GetCheque(order).ToList();

                        foreach (var item in Cheque)
                        {
                            PluginContext.Log.InfoFormat("Article: {0}. Quantity: {1}. Amount: {2}", item.product,
                                item.quantity, item.amount);
                        }

                        // Each balance request gets its own random id, with the order number as
                        // cheque number, the masked card, the hash and the order's items.
                        var res = APIPCX.GetBalance(ID, order.Number.ToString(), Card, infoRes.Hash, Cheque);

                        if (res.Success)
                        {
                            PluginContext.Log.Info(res.Cheque);

                            // A response marked successful can still carry error code -1, which is
                            // handled as a failure before any rollback data is stored.
                            if (res.ErrorCode == -1)
                            {
                                throw new PaymentActionFailedException((string.Format(
                                    "Error code:{0}. Error Message:{1}", res.ErrorCode, res.ErrorMessage)));
                            }

                            // OnPaymentAdded and Pay read this back with GetRollbackData<PSXData>;
                            // max_sum and min_sum are the point limits from the balance response,
                            // and cheque is the order number as text.
                            context.SetRollbackData(new PSXData
                                                    {
                                                        card = Card,
                                                        hash = infoRes.Hash,
                                                        receipt = receipt,
                                                        cheque = order.Number.ToString(),
                                                        max_sum = res.MaxPoints,
                                                        min_sum = res.MinPoints
                                                    });
                        }
                        else
                        {
                            PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}", res.ErrorCode, res.ErrorMessage);
                            PluginContext.Operations.AddNotificationMessage("Невозможно проверить бонусы СПАСИБО", "Сбербанк", TimeSpan.FromSeconds(5));
                            throw new PaymentActionFailedException("Невозможно проверить бонусы СПАСИБО");
                        }
                    }
                    catch (PaymentActionFailedException)
                    {
                        // Keeps the failure messages built above instead of wrapping them a second
                        // time.
                        throw;
                    }
                    catch (Exception exc)
                    {
                        PluginContext.Log.Error(exc.ToString());
                        PluginContext.Operations.AddNotificationMessage("Невозможно проверить бонусы СПАСИБО", "Сбербанк", TimeSpan.FromSeconds(5));
                        throw new PaymentActionFailedException(exc.Message);
                    }
                }
                else
                {
                    // Cards of other banks are refused before any storage change or balance
                    // request.
                    throw new PaymentActionFailedException("Невозможно проверить бонусы СПАСИБО. Карта не принадлежит сбербанку.");
                }


            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception exc)
            {
                // Covers exceptions outside the inner try, such as ones from ReadCard or
                // GetOrderById.
                PluginContext.Log.Error(exc.ToString());
                throw new PaymentActionFailedException(exc.Message);
            }
        }

        /// <summary>
        /// Метод вызывается после отмены экстренной оплаты с внешними драйверами. 
        /// Будет вызван только из метода который складывает ордер в очередь на сериализацию. Если удалить платеж, а ордер останется в памяти, тогда транзакция не будет отменена. 
        /// Все проверки об нахождении ордера в памяти, должны быть выполнены до вызова данного метода.
        /// </summary>
        /// <param name="sum">принятая сумма.</param>
        /// <param name="orderId">id счета.</param>
        /// <param name="paymentTypeId">id выбранного типа платежа.</param>
        /// <param name="transactionId">номер транзакции.</param>
        /// <param name="pos">аппарат.</param>
        /// <param name="cashier">пользователь.</param>
        /// <param name="printer">драйвер принтера.</param>
        /// <param name="viewManager">интерфейс фронта.</param>
        /// <param name="context">контекст.</param>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos,
            IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("EmergencyCancelPayment");

                // orderId.Value throws when no order id is given; that lands in the generic catch
                // and is reported as PaymentActionFailedException.
                BonusItem bonusItem = StorageManager.Instance.TryGetBonusItemById(orderId.Value);

                // After a successful Pay this holds the transaction id returned by AuthPoints,
                // which Reverse receives.
                var Id = context.GetRollbackData();

                // Without a stored bonus item for the order there is nothing to reverse, and the
                // cancel ends without error or printing.
                if (bonusItem == null)
                {
                    return;
                }

                PluginContext.Log.InfoFormat("ID WAS {0}", Id ?? "");

                // The new operation id is written to storage before the reverse call, so storage
                // holds it even when the call fails.
                string receipt = Guid.NewGuid().ToString();

                if (bonusItem != null)
                {
                    StorageManager.Instance.ChangeReceipt(orderId.Value, receipt);
                }

                var order = PluginContext.Operations.GetOrderById(orderId.Value);

                PluginContext.Log.InfoFormat("Вовзрат списания бонусов спасибо. Заказ {0}, сумма: {1}", Id, sum);

                PluginContext.Log.InfoFormat("Карта: {0}, Хеш: {1}", bonusItem.Card, bonusItem.Hash);

                // Uses the card and hash kept in storage for the order, since after Pay the
                // rollback data holds only the transaction id.
                var res = APIPCX.Reverse(Id, bonusItem.Card, bonusItem.Hash);

                if (res.Success)
                {
                    PluginContext.Log.Info(res.Cheque);
                    // The points are given back, so the accrual and the refund on deletion no longer count them.
                    StorageManager.Instance.ChangeSumBonus(orderId.Value, 0);
                    
                    var doc = new ReceiptSlip
                    {
                        Doc = Methods.GetPrintDoc(res.Cheque)
                    };

                    printer.Print(doc);
                }
                else
                {
                    // Error code 1 still prints the slip returned by processing before the failure
                    // is raised; other error codes print nothing.
                    if (res.ErrorCode == 1)
                    {
                        var doc = new ReceiptSlip
                        {
                            Doc = Methods.GetPrintDoc(res.Cheque)
                        };

                        printer.Print(doc);
                    }

                    PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}", res.ErrorCode, res.ErrorMessage);
                    // A failed reverse leaves the stored bonus sum unchanged and reports the
                    // processing code and text.
                    throw new PaymentActionFailedException(
                        string.Format("Код ошибки:{0}. Описание:{1}", res.ErrorCode, res.ErrorMessage));
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error(exc.ToString());
                throw new PaymentActionFailedException(exc.Message);
            }
        }

        /// <summary>
        /// Метод вызывается после добавления оплаты в счет. 
        /// Если метод вернет False, то платеж будет удален из счета. 
        /// Если файл плагина был распакован во временную папку, то пользователь скорее всего воспользуется заочной оплатой с выводом сообщением об ошибке добавления оплаты.
        /// </summary>
        /// <param name="order">счет.</param>
        /// <param name="paymentItem">тип платежа.</param>
        /// <param name="cashier">пользователь.</param>
        /// <param name="operationService">сервис аунтефикации пользователя.</param>
        /// <param name="printer">драйвер принтера.</param>
        /// <param name="viewManager">интерфейс для вывода сообщений пользователю.</param>
        /// <param name="context">контекст.</param>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {
            try
            {
                // If CollectData stored no PSXData, using PSX below throws and the catch deletes
                // the payment.
                var PSX = context.GetRollbackData<PSXData>();

                // Yes keeps the payment and changes its sum using max_sum and min_sum from the
                // balance check; No removes the payment item.
                if (viewManager.ShowYesNoPopup(string.Format("Доступно для списания {0} бонусов", PSX.max_sum), "Если вы хотите оплатить бонусами, нажмите - \"Да\". Для начисления бонусов нажмите - \"Нет\""))
                {
                    // The change is authorized with the cashier's own rights.
                    operationService.ChangePaymentItemSum(PSX.max_sum, PSX.min_sum, PSX.max_sum, paymentItem, order,
                        operationService.GetCredentials());
                }
                else
                {
                    operationService.DeletePaymentItem(paymentItem, order, operationService.GetCredentials());
                }
            }
            catch (Exception exc)
            {
                PluginContext.Log.Info(exc.Message);
                // Any exception, a failed sum change included, removes the payment, is logged at
                // info level and is not rethrown, so OnPaymentAdded returns normally.
                operationService.DeletePaymentItem(paymentItem, order, operationService.GetCredentials());
            }
            finally
            {
                PluginContext.Log.Info("Finally for OnPaymentAdded");
            }
        }

        /// <summary>
        /// Метод вызывается при нажатии кнопки "Оплатить" для формирования запроса на оплату
        /// </summary>
        /// <param name="sum">Сумма, которую оплачивает гость.</param>
        /// <param name="order">заказ.</param>
        /// <param name="paymentTypeId">id выбранного в интерфейсе типа платежа.</param>
        /// <param name="transactionId">номер транзакции, используемый в выгружаемых данных.</param>
        /// <param name="pos">рабочее место.</param>
        /// <param name="cashier">текущий пользователь.</param>
        /// <param name="operations">сервис авторизации.</param>
        /// <param name="printer">драйвер принтера.</param>
        /// <param name="viewManager">интерфейс фронта, помогающий вывести сообщение.</param>
        /// <param name="context">контекст.</param>
        public void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pos,
            IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("Оплата бонусами Сбербанк СПАСИБО");
                
                // The PSXData from CollectData supplies the card, hash, operation id and cheque
                // number for the spend.
                var PSX = context.GetRollbackData<PSXData>();

                // Without it nothing is sent to processing, and the message asks the cashier to
                // delete and re-add the payment method.
                if (PSX == null)
                {
                    throw new PaymentActionFailedException("Ошибка при оплате. Удалите и снова добавьте метод оплаты.");
                }

                // The item list is built from the order fetched by id through PluginContext, not
                // from the order argument.
                var Cheque = Methods.GetCheque(PluginContext.Operations.GetOrderById(order.Id)).ToList();

                PluginContext.Log.InfoFormat("Сумма заказа {0}", sum);

                PluginContext.Log.InfoFormat("Карта: {0}, Хеш: {1}", PSX.card, PSX.hash);

                PluginContext.Log.InfoFormat("Списание бонусов на сумму: {0}. ID операции: {1}. Номер заказа: {2})", sum, PSX.receipt,
                   PluginContext.Operations.GetOrderById(order.Id).Number);

                foreach (var item in Cheque)
                {
                    PluginContext.Log.InfoFormat("Артикул: {0}. Количество: {1}. Сумма: {2}", item.product, item.quantity, item.amount);
                }

                // Spends points equal to sum, the amount paid with this payment, under the
                // operation id made in CollectData.
                var res = APIPCX.AuthPoints(0, 0, 0, 0, sum, PSX.receipt, PSX.cheque, PSX.card, PSX.hash, Cheque);

                if (res.Success)
                {
                    PluginContext.Log.InfoFormat("Успешная операция. TID: {0}", res.TransactionID);

                    // Makes sure the order has a bonus item before the sum and receipt are written
                    // to it.
                    if (StorageManager.Instance.TryGetBonusItemById(order.Id) == null)
                    {
                        StorageManager.Instance.AddBonusItem(order.Id, PSX.card, PSX.hash, PSX.receipt);
                    }

                    // Records the spent points and this operation id; ReturnPayment later logs the
                    // stored id as the previous one before replacing it.
                    StorageManager.Instance.ChangeSumBonus(order.Id, sum);
                    StorageManager.Instance.ChangeReceipt(order.Id, PSX.receipt);

                    PluginContext.Log.Info(res.Cheque);
                    
                    var doc = new ReceiptSlip
                    {
                        Doc = Methods.GetPrintDoc(res.Cheque)
                    };

                    printer.Print(doc);

                    // Replaces the PSXData with the transaction id, so the non-generic
                    // GetRollbackData in ReturnPayment and EmergencyCancelPayment returns this id.
                    context.SetRollbackData(res.TransactionID);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}", res.ErrorCode, res.ErrorMessage);
                    throw new PaymentActionFailedException(
                        string.Format("Код ошибки:{0}. Описание:{1}", res.ErrorCode, res.ErrorMessage));
                }
            }
            catch (Exception exc)
            {
                // Every failure, a PaymentActionFailedException from the branch above included, is
                // logged and rethrown as a new PaymentActionFailedException with the same message;
                // storage changes only after a successful spend.
                PluginContext.Log.Error(exc.ToString());
                throw new PaymentActionFailedException(exc.Message);
            }
        }

        /// <summary>
        /// Метод вызывается после отмены оплаты с внешними драйверами. Метод стоит использовать для отмены уже прошедших транзакций. 
        /// </summary>
        /// <param name="sum">возвращаемая сумма</param>
        /// <param name="orderId">id счета.</param>
        /// <param name="paymentTypeId">id выбранного типа платежа.</param>
        /// <param name="transactionId">номер транзакции в рамках iiko.</param>
        /// <param name="pos">аппарат.</param>
        /// <param name="cashier">пользователь.</param>
        /// <param name="printer">драйвер принтера.</param>
        /// <param name="viewManager">интерфейс фронта.</param>
        /// <param name="context">контекст.</param>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // The stored card is looked up by order, so a return without an order id fails at
                // once.
                if (!orderId.HasValue)
                    throw new PaymentActionFailedException("Невозможно произвести возврат бонусов, не найден заказ");

                BonusItem bonusItem = StorageManager.Instance.TryGetBonusItemById(orderId.Value);

                // An order with no stored bonus item has nothing to refund, and the return ends
                // without error.
                if (bonusItem == null)
                { 
                    return;
                }

                PluginContext.Log.InfoFormat("ID WAS {0}", bonusItem.Receipt ?? "");

                // The refund runs under a new operation id that replaces the stored receipt before
                // the call.
                string receipt = Guid.NewGuid().ToString();

                if (bonusItem != null)
                {
                    StorageManager.Instance.ChangeReceipt(orderId.Value, receipt);
                }

                // The transaction id stored by Pay, passed to RefundPoints together with the new
                // operation id.
                var Id = context.GetRollbackData();

                var order = PluginContext.Operations.GetOrderById(orderId.Value);

                PluginContext.Log.InfoFormat("Вовзрат списания бонусов спасибо. Заказ {0}, сумма: {1}", Id, sum);

                PluginContext.Log.InfoFormat("Карта: {0}, Хеш: {1}", bonusItem.Card, bonusItem.Hash);

                // Returns sum points using the order number, the card and hash kept in storage,
                // the new operation id and the transaction id from the rollback data.
                var res = APIPCX.RefundPoints(0, 0, 0, 0, sum, receipt, order.Number.ToString(), bonusItem.Card, bonusItem.Hash, Id, null);

                if (res.Success)
                {
                    PluginContext.Log.Info(res.Cheque);
                    // The points are given back, so the accrual and the refund on deletion no longer count them.
                    StorageManager.Instance.ChangeSumBonus(orderId.Value, 0);
                    
                    var doc = new ReceiptSlip
                    {
                        Doc = Methods.GetPrintDoc(res.Cheque)
                    };

                    printer.Print(doc);
                }
                else
                {
                    // As in EmergencyCancelPayment, error code 1 still prints the returned slip
                    // before the exception is raised.
                    if (res.ErrorCode == 1)
                    {
                        var doc = new ReceiptSlip
                        {
                            Doc = Methods.GetPrintDoc(res.Cheque)
                        };

                        printer.Print(doc);
                    }

                    PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}", res.ErrorCode, res.ErrorMessage);
                    throw new PaymentActionFailedException(
                        string.Format("Код ошибки:{0}. Описание:{1}", res.ErrorCode, res.ErrorMessage));
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception exc)
            {
                PluginContext.Log.Error(exc.ToString());
                throw new PaymentActionFailedException(exc.Message);
            }
        }

        /// <summary>
        /// Отмена платежа для gruidx, который не был привязан к заказу. На iiko 5.3 не вызывается вообще.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager)
        {
            // Always fails: returns here rely on the bonus item stored per order, and this call
            // has no order id.
            throw new PaymentActionFailedException("Невозможно произвести возврат бонусов, не найден заказ");
        }
        
        public void Dispose()
        {
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }

        public void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            // Not supported; CanPaySilently returns false for every call.
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer,
            IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }
    }
}
