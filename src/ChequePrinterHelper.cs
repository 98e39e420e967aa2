/*
 * Subscribes to the cash-cheque printing notification and, when a cheque prints for an order,
 * accrues bonus points for it through APIPCX.AuthPoints, using the card, hash and sums that
 * StorageManager holds for that order. The handler splits the order total into cash, stored card,
 * bonus and other-card parts and builds the position list with Methods.GetCheque. On success, or
 * on error code 1, it marks the stored item processed and returns the bank's cheque text as markup
 * printed after the cheque. Any other outcome or exception is logged and gives null, so nothing is
 * added to the print. The subscription lasts from construction until Dispose.
 */
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.SberbankPlugin.SberbankProcessing;
using Resto.Front.Api.SberbankPlugin.Storage;
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Resto.Front.Api.SberbankPlugin
{
    /// <summary>
    /// Класс для печати чеков на карты лояльности.
    /// </summary>
    internal class ChequePrinterHelper : IDisposable
    {
        /// <summary>
        /// Handle of the printing subscription, released by Dispose.
        /// </summary>
        private readonly IDisposable disposable;

        /// <summary>
        /// Конструктор для обработки печати чека начисления бонусов.
        /// </summary>
        public ChequePrinterHelper()
        {
            // The returned handle is kept so that Dispose can unsubscribe the handler.
            disposable = PluginContext.Notifications.SubscribeOnCashChequePrinting(OnCashRegisterChequePrinted);
            PluginContext.Log.Info("OnCashRegisterChequePrinted зарегистрирован");
        }

        /// <summary>
        /// Обработчик события печати чека начисления бонусов.
        /// </summary>
        /// <param name="orderId">Ид. заказа.</param>
        /// <returns>Дополнительная информация чека, которая добавляется в печатную форму.</returns>
        private CashCheque OnCashRegisterChequePrinted(Guid orderId)
        {
            try
            {
                PluginContext.Log.InfoFormat("Операция начисления бонусов. Заказ {0}", orderId);
                // Null when no bonus record exists for the order, which leads to the early return
                // below.
                var bonusItem = StorageManager.Instance.TryGetBonusItemById(orderId);
                IOrder order = PluginContext.Operations.GetOrderById(orderId);

                // SetProcessed is called only after an accrual goes through, so a later cheque
                // print for the same order does not accrue a second time.
                if (bonusItem == null || bonusItem.IsProcessed)
                {
                    PluginContext.Log.Info("Бонусы не начисляем");
                    return null;
                }

                PluginContext.Log.InfoFormat("Полная сумма заказа: {0}", order.FullSum);
                // The mask replaces the first six characters: "1234567890" is logged as
                // "******7890", and a card of six characters or fewer as "******".
                PluginContext.Log.InfoFormat("Карта: {0}, Хеш: {1}", "******" + (bonusItem.Card.Length < 6 ? "" : bonusItem.Card.Substring(6)), bonusItem.Hash);

                var cheque = Methods.GetCheque(order).ToList();

                decimal cashSum = 0;
                var cardSum = bonusItem.SumCard;
                var bonusSum = bonusItem.SumBonus;
                decimal otherSum;
                string receipt;
                SpasiboInfo chi;

                // Only logged: processing goes on and the bank is still called with zero card and
                // bonus sums.
                if (cardSum + bonusSum == 0)
                {
                    PluginContext.Log.Info("Не было оплаты картой, начисления невозможно");
                    foreach (var p in order.Payments)
                    {
                        PluginContext.Log.Info(p.Type.Name + " - " + p.Sum);
                    }
                }

                // считаем на сколько можно начислить (из оплаты наличными)
                var result = order.ResultSum;

                // Card payments (the bank's card and the points among them), less the stored card and
                // bonus sums: what other cards paid. Example: 300 cash, card 500, bonus 100 gives
                // other = 600 - 100 - 500 = 0.
                otherSum = order.Payments.Where(a => a.Type.Kind == PaymentTypeKind.Card).Sum(a => a.Sum) - bonusSum - cardSum;
                // With the same numbers and ResultSum 900: cash = 900 - 500 - 100 - 0 = 300.
                cashSum = result - cardSum - bonusSum - otherSum;

                // A stored receipt is reused; otherwise a fresh GUID is used for this call only
                // and is not written back.
                receipt = string.IsNullOrEmpty(bonusItem.Receipt) ? Guid.NewGuid().ToString() : bonusItem.Receipt;
                PluginContext.Log.InfoFormat("Receipt is {0}", receipt);
                // The literal 0 fills the operation-id slot, and placeholder {5} takes otherSum,
                // the sixth argument.
                PluginContext.Log.InfoFormat("Начисление бонусов. Оплачено наличными: {0}, картой сбербанка : {1}, картой не сбербанка: {5}, бонусами: {2}. Айди операции: {3}. Номер заказа: {4})", cashSum, cardSum, bonusSum, 0, order.Number, otherSum);
                PluginContext.Log.Info("Состав чека:");
                foreach (var ci in cheque)
                {
                    PluginContext.Log.InfoFormat("Артикул: {0}. Количество: {1}. Сумма: {2}", ci.product, ci.quantity, ci.amount);
                }
                // The fifth sum is passed as zero, and the card is masked the same way as in the
                // log above.
                chi = APIPCX.AuthPoints(cashSum, cardSum, otherSum, bonusSum, decimal.Zero, receipt, order.Number.ToString(), "******" + (bonusItem.Card.Length < 6 ? "" : bonusItem.Card.Substring(6)), bonusItem.Hash, cheque);

                if (chi.Success)
                {
                    // The receipt is cleared and the transaction id is saved, because
                    // OnOrderDeleted passes it to RefundPoints when the order is deleted.
                    StorageManager.Instance.ChangeReceipt(orderId, "");
                    StorageManager.Instance.SetProcessed(orderId, chi.TransactionID);
                    PluginContext.Log.Info("Успешно. Начисление бонусов произведено. TID: " + chi.TransactionID);
                    PluginContext.Log.Info("Чек:\r\n" + chi.Cheque);
                    return new CashCheque { AfterCheque = Methods.GetPrintDoc(chi.Cheque) };
                }

                PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}", chi.ErrorCode, chi.ErrorMessage);
                // Error code 1 is treated as offline acceptance and handled like success below.
                // Any other code throws into the catch, which returns null and leaves the record
                // unprocessed.
                if (chi.ErrorCode != 1)
                {
                    throw new Exception(string.Format("Error code:{0}. Error message:{1}", chi.ErrorCode, chi.ErrorMessage));
                }

                PluginContext.Log.Info("Оффлайн. TID: " + chi.TransactionID);
                StorageManager.Instance.ChangeReceipt(orderId, "");
                StorageManager.Instance.SetProcessed(orderId, chi.TransactionID);
                // In the offline case the document from GetPrintDoc is wrapped in an outer doc
                // element with a center element.
                return new CashCheque { AfterCheque = new XElement("doc", new XElement("center", Methods.GetPrintDoc(chi.Cheque))) };
            }
            catch (Exception ex)
            {
                // The record is not marked processed, so a later print of the same order tries the
                // accrual again.
                PluginContext.Log.ErrorFormat("Невозможно произвести начисление бонусов для заказа {0}: '{1}'", orderId, ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Освобождает ресурсы, выполняет задачи, определяемые приложением, связанные с удалением, высвобождением или сбросом неуправляемых ресурсов.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribes the printing handler registered in the constructor.
            disposable.Dispose();
        }
    }
}
