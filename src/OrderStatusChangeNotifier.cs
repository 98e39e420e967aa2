/*
 * Watches order changes and, when an order becomes deleted, refunds the bonus accrual recorded for
 * it. The constructor subscribes this instance to the given observable, and OnNext passes only
 * deleted orders to OnOrderDeleted. OnOrderDeleted reads the stored bonus item, computes the same
 * cash, card, bonus and other-card split as the printing handler, and calls APIPCX.RefundPoints
 * with the stored transaction id. Records that were never processed are just removed. Processed
 * ones are removed after a successful refund or error code 1 and kept otherwise. Exceptions in the
 * constructor and in the handler are logged and not rethrown.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SberbankPlugin.Storage;
using System;
using System.Linq;
using Resto.Front.Api.SberbankPlugin.SberbankProcessing;

namespace Resto.Front.Api.SberbankPlugin
{
    /// <summary>
    /// Класс для возврата бонусов при удалении заказа.
    /// </summary>
    internal sealed class OrderStatusChangeNotifier : IDisposable, IObserver<EntityChangedEventArgs<IOrder>>
    {
        private readonly IDisposable subscription;

        /// <summary>
        /// Конструктор. Вызывается при старте модуля.
        /// </summary>
        /// <param name="orderChanges">Подписка на события добавления/удаления/изменения заказов</param>
        public OrderStatusChangeNotifier(IObservable<EntityChangedEventArgs<IOrder>> orderChanges)
        {
            try
            {
                if (orderChanges == null)
                {
                    throw new ArgumentNullException("orderChanges");
                }
                
                // Closed and deleted orders are only counted for the start-up log.
                var orders = PluginContext.Operations.GetOrders();
              
                var closedOrders = orders.Where(o => o.Status == OrderStatus.Closed).Select(o => o.Id).ToList();
                var removedOrders = orders.Where(o => o.Status == OrderStatus.Deleted).Select(o => o.Id).ToList();
                PluginContext.Log.InfoFormat("On init: closed orders '{0}', deleted orders '{1}'.", closedOrders.Count, removedOrders.Count);

                // The subscription is made after the counts are logged. If anything above throws,
                // the subscription is not made.
                subscription = orderChanges.Subscribe(this);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Info(ex.ToString());
            }
        }

        /// <summary>
        /// Обработчик события перевода заказа в состояние "закрыт"(ещё не напечатан чек).
        /// </summary>
        private void OnOrderClosed(IOrder order)
        {
            try
            {
                if (order == null)
                {
                    PluginContext.Log.InfoFormat("Order is null");
                }
                
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Обработчик события удаления заказа. В случае удаления выполняется возврат бонусов. 
        /// </summary>
        /// <param name="order">Заказ.</param>
        private void OnOrderDeleted(IOrder order)
        {
            try
            {
                PluginContext.Log.InfoFormat("Return order: {0}", order.Id);
                var bonusItem = StorageManager.Instance.TryGetBonusItemById(order.Id);

                // No record means no card data was stored for the order, so there is nothing to
                // refund.
                if (bonusItem == null)
                {
                    return;
                }

                // The accrual never went through, so the record is dropped without contacting the
                // bank.
                if (!bonusItem.IsProcessed)
                {
                    StorageManager.Instance.RemoveBonusItem(order.Id);
                    return;
                }

                PluginContext.Log.Info("Возврат начисления бонусов");

                decimal cashSum = 0;
                var cardSum = bonusItem.SumCard;
                var bonusSum = bonusItem.SumBonus;

                // Card payments minus the stored sums. For example, card payments of 600 with card
                // 500 and bonus 100 give other 0, and a ResultSum of 900 then gives cash 300.
                var otherSum = order.Payments.Where(a => a.Type.Kind == Resto.Front.Api.Data.Payments.PaymentTypeKind.Card).Sum(a => a.Sum) - cardSum - bonusSum;

                // считаем на сколько можно начислить
                var result = order.ResultSum;

                cashSum = result - cardSum - bonusSum - otherSum;
                
                
                PluginContext.Log.InfoFormat("CArd:{0}. Cash:{1}. Bonus:{2}",cardSum, cashSum,bonusSum);

                var cheque = Methods.GetCheque(order).ToList();

                // The masked card goes only to the log; RefundPoints receives the unmasked card.
                var maskedCard = Methods.MaskCard(bonusItem.Card);
                PluginContext.Log.InfoFormat("ReturnPoints('{0}','{1}','{2}','{3}',{4},{5}, {6}, {7})", cashSum, cardSum, bonusSum, 0, bonusItem.TransactionId, order.Number, maskedCard, bonusItem.Hash);
                PluginContext.Log.InfoFormat("Айди транзакции возврата списания бонусов: " + bonusItem.Receipt);
                // Only an empty receipt is replaced by a new GUID; a null receipt is passed on
                // unchanged.
                string receipt = bonusItem.Receipt == "" ? Guid.NewGuid().ToString() : bonusItem.Receipt;
                // The transaction id saved by SetProcessed ties this refund to the original
                // accrual.
                var chi = APIPCX.RefundPoints(cashSum, cardSum, otherSum, bonusSum, decimal.Zero, receipt, order.Number.ToString(), bonusItem.Card, bonusItem.Hash, bonusItem.TransactionId, cheque);
                if (chi.Success)
                {
                    PluginContext.Log.Info(chi.Cheque);
                    // The bank's cheque text is shown to the operator as a notification.
                    PluginContext.Operations.AddNotificationMessage(chi.Cheque, "Город возможностей");
                    StorageManager.Instance.RemoveBonusItem(order.Id);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Код ошибки:{0}. Описание:{1}", chi.ErrorCode, chi.ErrorMessage);
                    // Code 1 is handled like success. With any other code the record stays, so a
                    // later deletion event for the order calls the bank again.
                    if (chi.ErrorCode == 1)
                    {
                        PluginContext.Operations.AddNotificationMessage(chi.Cheque, "Сбербанк СПАСИБО");
                        StorageManager.Instance.RemoveBonusItem(order.Id);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Освобождает ресурсы, выполняет задачи, определяемые приложением, связанные с удалением, высвобождением или сбросом неуправляемых ресурсов.
        /// </summary>
        public void Dispose()
        {
            subscription.Dispose();
        }

        /// <summary>
        /// Обработчик поставки информации об изменении статуса заказа.
        /// </summary>
        /// <param name="value">Состояние заказа в системе (открыт,закрыт,удален).</param>
        public void OnNext(EntityChangedEventArgs<IOrder> value)
        {
            // Only the Deleted status is acted on; all other changes are ignored.
            if (value.Entity.Status == OrderStatus.Deleted)
            {
                OnOrderDeleted(value.Entity);
            }
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
