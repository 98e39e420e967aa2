/*
 * Implements the Spasibo bonus payment type across a sequence of host calls. CollectData reads the
 * card on the terminal, records the order in StorageManager, asks APIPCX for the balance and
 * stores a PSXData with the allowed point range as rollback data. OnPaymentAdded lets the cashier
 * either take bonuses within that range or drop the payment item. Pay authorizes the points,
 * records the charged sum and receipt, prints the slip and swaps the rollback data for the
 * transaction ID. ReturnPayment and EmergencyCancelPayment read the stored bonus record and that
 * ID to refund or reverse the points, while the silent variants and ReturnPaymentWithoutOrder are
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.SberbankPlugin.Storage;
using Resto.Front.Api.UI;
using Resto.Front.Api.Exceptions;
using Newtonsoft.Json;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Terminal;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.SberbankPlugin.SberbankProcessing;
using Resto.Front.Api.UI.Extensions;
using InfoResult = Resto.Front.Api.SberbankPlugin.SberbankProcessing.InfoResult;
using ResultPaymentCustomData = Resto.Front.Api.SberbankPlugin.SberbankProcessing.ResultPaymentCustomData;
using Request = Resto.Front.Api.SberbankPlugin.SberbankProcessing.Request;
using SystemInformationRequest = Resto.Front.Api.SberbankPlugin.SberbankProcessing.SystemInformationRequest;
using SystemInformationStandartData = Resto.Front.Api.SberbankPlugin.SberbankProcessing.SystemInformationStandartData;
using TransactionStatusRequest = Resto.Front.Api.SberbankPlugin.SberbankProcessing.TransactionStatusRequest;
using TransactionStatusResult = Resto.Front.Api.SberbankPlugin.SberbankProcessing.TransactionStatusResult;


namespace Resto.Front.Api.SberbankPlugin
{
    public class SberbankSpasiboPaymentProcessor : MarshalByRefObject, IPaymentProcessor, IDisposable
    {
        private const string paymentSystemName = "Сбербанк СПАСИБО";
        private const string paymentSystemKey = "SberbankSpasibo";
        /// <summary>
        /// Disposables that Dispose releases in the reverse order of being pushed.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so the proxy for this
        /// MarshalByRefObject does not time out while the host still calls it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Always allows editing before the payment is added; no check is made here.
        /// </summary>
        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            return true;
        }

        public string PaymentSystemKey
        {
            get { return paymentSystemKey; }
        }

        public string PaymentSystemName
        {
            get { return paymentSystemName; }
        }

        /// <summary>
        /// Fails with PaymentActionFailedException unless the terminal reads a card, reports it as
        /// a Sberbank card and the balance request succeeds. On success, the order has a bonus
        /// record with sum 0, and the context holds the PSXData that OnPaymentAdded and Pay read.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            
            try
            {
                var info = SberbankProcessing.Sberbank.ReadCard();
                PluginContext.Log.Info(info.ToString());
                // This id becomes PSXData.receipt, which Pay sends to AuthPoints and stores as the
                // bonus record's receipt.
                var guid = Guid.NewGuid().ToString();
                // The order is fetched before the read result is checked. Its Number is used as
                // the cheque number in the balance request and in the rollback data.
                var inf = PluginContext.Operations.GetOrderById(orderId);
                if (!info.Success)
                {
                    PluginContext.Log.InfoFormat("Ошибка при чтении карты. Код ошибки {0}. Сообщение: {1}", info.ErrorCode, info.ErrorMessage);
                    throw new PaymentActionFailedException(info.ErrorMessage);
                }
                // Only OwnCard equal to "1" continues. Any other value, including null, reaches
                // the else branch and fails.
                if (info.OwnCard == "1")
                {
                    PluginContext.Log.Info("Карта сбербанка, можно проверить СПАСИБО, " + orderId.ToString());
                    PluginContext.Log.InfoFormat("Card: {0}", Methods.MaskCard(info.ClientCard));
                    PluginContext.Log.Info("Запоминаем карту для начисления бонусов");
                    // An existing record for the order keeps its card and hash; only its bonus sum
                    // is reset to 0 below. A null ClientCard is stored as "-".
                    if (StorageManager.Instance.TryGetBonusItemById(orderId) == null)
                    {
                        StorageManager.Instance.AddBonusItem(orderId, info.ClientCard ?? "-", info.Hash, "");
                    }
                    StorageManager.Instance.ChangeSumBonus(orderId, 0);
                    try
                    {
                        // Replaces the first six characters with asterisks and keeps the rest, so
                        // "1234567890123456" becomes "******7890123456". A card shorter than six
                        // characters makes Substring throw, and the catch below turns that into
                        // PaymentActionFailedException.
                        var client_card = "******" + info.ClientCard.Substring(6);

                        var request_id = System.Guid.NewGuid().ToString();
                        PluginContext.Log.InfoFormat("Карта:{0}, ID:{1}", client_card, request_id);

                        // The order's lines are sent with the balance request and logged item by
                        // item.
                        var check = Methods.GetCheque(inf).ToList();
                        foreach (var chequeItem in check)
                        {
                            PluginContext.Log.InfoFormat("Article: {0}. Quantity: {1}. Amount: {2}",chequeItem.product, chequeItem.quantity, chequeItem.amount);
                        }
                        // The balance is requested for the masked card with the reader's hash,
                        // using a new request id on each call.
                        var result = APIPCX.GetBalance(request_id, inf.Number.ToString(), client_card, info.Hash, check);
                        if (result.Success)
                        {
                            PluginContext.Log.Info(result.Cheque);
                            // A reply with Success set but ErrorCode -1 is still treated as a
                            // failure.
                            if (result.ErrorCode == -1)
                                throw new PaymentActionFailedException(string.Format("Error code:{0}. Error Message:{1}", result.ErrorCode, result.ErrorMessage));
                            // max_sum and min_sum bound the amount OnPaymentAdded lets the payment
                            // item take, and cheque holds the order number.
                            context.SetRollbackData(new PSXData()
                            {
                                card = client_card,
                                hash = info.Hash,
                                receipt = guid,
                                cheque = inf.Number.ToString(),
                                max_sum = result.MaxPoints,
                                min_sum = result.MinPoints
                            });
                        }
                        else
                        {
                            PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}", result.ErrorCode, result.ErrorMessage);
                            PluginContext.Operations.AddNotificationMessage("Невозможно проверить бонусы СПАСИБО",
                                "Сбербанк", TimeSpan.FromSeconds(5));
                            throw new PaymentActionFailedException("Невозможно проверить бонусы СПАСИБО");
                        }
                            
                        
                    }
                    catch (PaymentActionFailedException)
                    {
                        throw;
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                        PluginContext.Operations.AddNotificationMessage("Невозможно проверить бонусы СПАСИБО",
                            "Сбербанк", TimeSpan.FromSeconds(5));
                        throw new PaymentActionFailedException(e.Message);
                    }
                }
                else
                {
                    throw new PaymentActionFailedException("Невозможно проверить бонусы СПАСИБО. Карта не принадлежит сбербанку.");
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// Undoes a bonus write-off by calling APIPCX.Reverse with the rollback data as identifier;
        /// Pay stores the authorization's TransactionID there on success. A null orderId makes
        /// orderId.Value throw, which ends up as PaymentActionFailedException. An order with no
        /// bonus record returns without calling the service.
        /// </summary>
        public void EmergencyCancelPayment(Decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info("EmergencyCancelPayment");
                var client_info = StorageManager.Instance.TryGetBonusItemById(orderId.Value);
                var identifier = context.GetRollbackData();
                if (client_info == null)
                {
                    return;
                }

                PluginContext.Log.InfoFormat("ID WAS {0}",identifier ?? "");
                // A fresh id replaces the stored receipt before the reverse call, so the record no
                // longer holds the id used by Pay.
                var id = Guid.NewGuid().ToString();
                if (client_info != null)
                {
                    StorageManager.Instance.ChangeReceipt(orderId.Value, id);
                }
                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                //если чек не удалось распечатать, зато бонусы списались, то сторнируем их,
                //так же по возврату платежа
                PluginContext.Log.InfoFormat("Вовзрат списания бонусов спасибо. Заказ {0}, сумма: {1}", identifier, sum);
                PluginContext.Log.InfoFormat("Карта: {0}, Хеш: {1}", client_info.Card, client_info.Hash);
                // The card and hash sent here come from the StorageManager record for the order.
                var result = APIPCX.Reverse(identifier, client_info.Card, client_info.Hash);
                if (result.Success)
                {
                    // On success, Methods.GetPrintDoc converts the service's cheque text, which is
                    // then printed as a receipt slip.
                    PluginContext.Log.Info(result.Cheque);
                    var receipt = new ReceiptSlip { Doc = Methods.GetPrintDoc(result.Cheque) };
                    printer.Print(receipt);
                }
                else
                {
                    // ErrorCode 1 still prints the slip text returned by the service before the
                    // method fails.
                    if (result.ErrorCode == 1)
                    {
                        ReceiptSlip Slip = new ReceiptSlip()
                        {
                            Doc = Methods.GetPrintDoc(result.Cheque)
                        };
                        printer.Print(Slip);
                    }
                    PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}",
                        result.ErrorCode, result.ErrorMessage);
                    throw new PaymentActionFailedException(string.Format("Код ошибки:{0}. Описание:{1}", result.ErrorCode, result.ErrorMessage));
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }

        /// <summary>
        /// Reads the PSXData left by CollectData and asks the cashier whether to pay with bonuses.
        /// Yes keeps the item and sets its sum from max_sum and min_sum; No deletes the item.
        /// </summary>
        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                var result = context.GetRollbackData<PSXData>();
                bool apply = viewManager.ShowYesNoPopup(
                    string.Format("Доступно для списания {0} бонусов", result.max_sum),
                    "Если вы хотите оплатить бонусами, нажмите - \"Да\". Для начисления бонусов нажмите - \"Нет\"");
                if (apply)
                {
                    // изменяем сумму платежа в рамках разрешенной суммы 
                    operationService.ChangePaymentItemSum(result.max_sum, result.min_sum,
                        result.max_sum,
                        paymentItem, order, operationService.GetCredentials());
                }
                else
                {
                    operationService.DeletePaymentItem(paymentItem, order, operationService.GetCredentials());
                }

            }
            catch (Exception e)
            {
                PluginContext.Log.Info(e.Message);
                operationService.DeletePaymentItem(paymentItem, order, operationService.GetCredentials());
                return;
            }
            finally
            {
                PluginContext.Log.Info("Finally for OnPaymentAdded");
            }
        }

        /// <summary>
        /// Writes off bonuses for sum in this order: check the payment mix, find the PSXData, build
        /// the cheque lines and call AuthPoints. On success, it then updates the bonus record,
        /// prints the service's slip and replaces the rollback data with the transaction ID.
        /// </summary>
        public void Pay(Decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
           
            try
            {

                PluginContext.Log.Info("Оплата бонусами Сбербанк СПАСИБО");
                PluginContext.Log.Info("Check for id: " + SberbankPlugin.SberbankPaymentSystem.Id.ToString() +
                                       " and " + SberbankPlugin.SpasiboPaymentType.Id.ToString());
                PluginContext.Log.Info("Payments: " + JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings()
                {
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                }));

                // Every payment on the order must be of the Sberbank payment system or the Spasibo
                // type, and All is true for an empty list. Otherwise the terminal server object is
                // cleared, ignoring errors, before the method fails.
                if (!order.Payments.All(a => a.Type.Id == SberbankPlugin.SberbankPaymentSystem.Id || a.Type.Id == SberbankPlugin.SpasiboPaymentType.Id))
                {
                    try
                    {
                        SberbankProcessing.Sberbank._server?.Clear();
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error(e.ToString());
                    }
                    throw new PaymentActionFailedException("Нельзя комбинировать СПАСИБО с другими типами оплаты, кроме сбербанка");
                }

                // Rollback data from CollectData is preferred, with SberbankPlugin.Data keyed by
                // order id as the fallback. With neither, PaymentActionCancelledException is
                // thrown, the only exception this method rethrows unchanged.
                var ext = context.GetRollbackData<PSXData>() ?? (SberbankPlugin.Data.ContainsKey(order.Id) ? SberbankPlugin.Data[order.Id] : null);
                if (ext == null) {
                    throw new PaymentActionCancelledException("Ошибка при оплате. Удалите и снова добавьте метод оплаты."); 
                }
                // The cheque is built from the order fetched again by id rather than from the
                // order argument.
                var CHEQUE = Methods.GetCheque(PluginContext.Operations.GetOrderById(order.Id)).ToList();
                
                PluginContext.Log.InfoFormat("Сумма заказа {0}", sum);
                PluginContext.Log.InfoFormat("Карта: {0}, Хеш: {1}", ext.card, ext.hash);
                PluginContext.Log.InfoFormat("Списание бонусов на сумму: {0}. ID операции: {1}. Номер заказа: {2})", sum, ext.receipt, PluginContext.Operations.GetOrderById(order.Id).Number);
                foreach (var chequeItem in CHEQUE)
                {
                    PluginContext.Log.InfoFormat("Артикул: {0}. Количество: {1}. Сумма: {2}", chequeItem.product, chequeItem.quantity, chequeItem.amount);
                }
                // The charged amount is the full sum passed to Pay, and ext.receipt serves as the
                // operation id.
                var res = APIPCX.AuthPoints(0, 0, 0, 0, sum, ext.receipt, ext.cheque, ext.card,
                    ext.hash, CHEQUE);

                if (res.Success)
                {
                    PluginContext.Log.InfoFormat("Успешная операция. TID: {0}", res.TransactionID);
                    // A record is created only if CollectData did not make one. In both cases, its
                    // sum and receipt are then overwritten with this payment's values.
                    if (StorageManager.Instance.TryGetBonusItemById(order.Id) == null)
                    {
                        StorageManager.Instance.AddBonusItem(order.Id, ext.card, ext.hash, ext.receipt);
                    }
                    // Records the written-off sum where CollectData had set 0.
                    StorageManager.Instance.ChangeSumBonus(order.Id, sum);
                    StorageManager.Instance.ChangeReceipt(order.Id, ext.receipt);
                    
                    PluginContext.Log.Info(res.Cheque);
                    var receipt = new ReceiptSlip { Doc = Methods.GetPrintDoc(res.Cheque) };
                    printer.Print(receipt);
                    // The transaction ID stored here is what ReturnPayment and
                    // EmergencyCancelPayment read back as identifier.
                    context.SetRollbackData(res.TransactionID);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}",
                        res.ErrorCode, res.ErrorMessage);
                    throw new PaymentActionFailedException(string.Format("Код ошибки:{0}. Описание:{1}", res.ErrorCode, res.ErrorMessage));
                }
            }
            catch (PaymentActionCancelledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        /// <summary>
        /// Refunds points for a paid order. A null orderId fails, and an order with no bonus record
        /// returns without refunding. Otherwise, a new id is stored as the record's receipt and
        /// sent to RefundPoints with the order number, the stored card and hash, and the rollback
        /// data from Pay.
        /// </summary>
        public void ReturnPayment(
            Decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            Guid transactionId,
            IPointOfSale pos,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {
            try
            {
                if (!orderId.HasValue)
                    throw new PaymentActionFailedException("Невозможно произвести возврат бонусов, не найден заказ");
                var client_info = StorageManager.Instance.TryGetBonusItemById(orderId.Value);
                if (client_info == null)
                {
                    return;
                }

                PluginContext.Log.InfoFormat("ID WAS {0}", client_info.Receipt ?? "");
                var id = Guid.NewGuid().ToString();
                if (client_info != null)
                {
                    StorageManager.Instance.ChangeReceipt(orderId.Value, id);
                }
                var identifier = context.GetRollbackData();
                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                //если чек не удалось распечатать, зато бонусы списались, то сторнируем их,
                //так же по возврату платежа
                PluginContext.Log.InfoFormat("Вовзрат списания бонусов спасибо. Заказ {0}, сумма: {1}", identifier, sum);
                PluginContext.Log.InfoFormat("Карта: {0}, Хеш: {1}", client_info.Card, client_info.Hash);
                // The freshly generated id is sent as this refund's operation id, and the rollback
                // data from Pay is sent as the last argument.
                var result = APIPCX.RefundPoints(0,0,0,0, sum, id, order.Number.ToString(), client_info.Card, client_info.Hash, identifier);
                if (result.Success)
                {
                    PluginContext.Log.Info(result.Cheque);
                    var receipt = new ReceiptSlip { Doc = Methods.GetPrintDoc(result.Cheque) };
                    printer.Print(receipt);
                }
                else
                {
                    // As in EmergencyCancelPayment, ErrorCode 1 prints the returned slip and then
                    // still fails.
                    if (result.ErrorCode == 1)
                    {
                        ReceiptSlip Slip = new ReceiptSlip()
                        {
                            Doc = Methods.GetPrintDoc(result.Cheque)
                        };
                        printer.Print(Slip);
                    }
                    PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}",
                        result.ErrorCode, result.ErrorMessage);
                    throw new PaymentActionFailedException(string.Format("Код ошибки:{0}. Описание:{1}", result.ErrorCode, result.ErrorMessage));
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
                throw new PaymentActionFailedException(e.Message);
            }
        }
        
        /// <summary>
        /// Pops until the stack is empty, so each pushed subscription is disposed once and a second
        /// call does nothing.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }

        /// <summary>
        /// Refunds without an order are always refused.
        /// </summary>
        public void ReturnPaymentWithoutOrder(Decimal sum,
            Guid? orderId,
            Guid paymentTypeId,
            IPointOfSale pointOfSale,
            IUser cashier,
            IReceiptPrinter printer,
            IViewManager viewManager)
        {
            throw new PaymentActionFailedException("Невозможно произвести возврат бонусов, не найден заказ");
        }

        /// <summary>
        /// Silent payment is not supported, and CanPaySilently returns false for every input.
        /// </summary>
        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Deleting the payment item leaves the StorageManager bonus record as it is.
        /// </summary>
        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }
    }
}
