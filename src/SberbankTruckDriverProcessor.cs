/*
 * Handles truck-driver loyalty payments, which cannot be added manually because CollectData always
 * throws. Pay and ReturnPayment read a Transaction stored as JSON under the order's "truck"
 * external data. They sum the order's other card and non-card payments and pass these, with a
 * derived order total, to TruckMethods. A non-zero error code becomes a
 * PaymentActionFailedException, and any other exception is logged and replaced with a generic
 * failure message. Silent payment and returns without an order are not supported.
 */
namespace Resto.Front.Api.SberbankPlugin
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Data.Cheques;
    using Data.Orders;
    using Data.Organization;
    using Data.Payments;
    using Data.Security;
    using Exceptions;

    using UI;
    using Newtonsoft.Json;
		
    using TruckDiscount;
    using SberbankProcessing;
    using Properties;

    public sealed class SberbankTruckDriverProcessor : MarshalByRefObject, IExternalPaymentProcessor
    {
        private const string paymentSystemName = "Сбербанк - Дальнобойщики";
        private const string paymentSystemKey = "TruckDriver";
        /// <summary>
        /// A null lease keeps this MarshalByRefObject alive for as long as the host holds a
        /// remoting reference.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Nothing in this class pushes onto the stack, so Dispose only drains whatever is present.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        public SberbankTruckDriverProcessor()
        {
            PluginContext.Log.Info("SberbankTruckDriverProcessor INIT");
        }

        public bool OnPreliminaryPaymentEditing(
    IOrder order,
    IPaymentItem paymentItem,
    IUser cashier,
    IOperationService operationService,
    IReceiptPrinter printer,
    IViewManager viewManager,
    IPaymentDataContext context)
        {
            // Always allows the cashier to edit a preliminary payment of this type.
            return true;
        }

        public string PaymentSystemKey
        {
            get
            {
                return paymentSystemKey;
            }
        }

        public string PaymentSystemName
        {
            get
            {
                return paymentSystemName;
            }
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Always throws, so this type cannot be added by hand.
            throw new PaymentActionFailedException("Данный тип оплаты нельзя добавить вручную. Воспользуйтесь типом оплаты - карты Сбербанка");
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // nothing to do
        }

        public void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // Leaves out payments of this type and splits the rest by kind: card 300 and cash
                // 200 give sumPaymentNotSber 300 and sumNotPaymentCard 200.
                decimal sumPaymentNotSber = order.Payments.Where(item => item.Type.Id != paymentTypeId).Where(item => item.Type.Kind == PaymentTypeKind.CreditCard).Sum(item => item.Sum);

                decimal sumNotPaymentCard = order.Payments.Where(item => item.Type.Id != paymentTypeId).Where(item => item.Type.Kind != PaymentTypeKind.CreditCard).Sum(item => item.Sum);

                PluginContext.Log.InfoFormat("Производится оплата типом - дальнобойщки на сумму {0} руб. Заказ:{1}", sum, order.Id);
                // The last argument is ResultSum minus sum when ResultSum equals FullSum,
                // otherwise ResultSum alone; with both at 1000 and a sum of 400 it passes 600.
                var response =
                           TruckMethods.PaymentRequest(JsonConvert.DeserializeObject<Transaction>(PluginContext.Operations.TryGetOrderExternalDataByKey(order.Id, "truck")), sum, sumPaymentNotSber, sumNotPaymentCard, order.ResultSum == order.FullSum ? order.ResultSum - sum : order.ResultSum);
                if (response.ErrorCode != 0)
                {
                    throw new PaymentActionFailedException(response.ErrorDescription);
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                throw new PaymentActionFailedException(Resources.PayFailed);
            }
        }

        /// <summary>
        /// Emergency cancellation runs the same return request with the same arguments.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            this.ReturnPayment(sum, orderId, paymentTypeId, transactionId, pos, cashier, printer, viewManager, context);
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                // A null orderId throws here and, like any other unexpected error, surfaces as
                // Resources.ReturnFailed.
                var order = PluginContext.Operations.GetOrderById(orderId.Value);
                decimal sumPaymentNotSber = order.Payments.Where(item => item.Type.Id != paymentTypeId).Where(item => item.Type.Kind == PaymentTypeKind.CreditCard).Sum(item => item.Sum);

                decimal sumNotPaymentCard = order.Payments.Where(item => item.Type.Id != paymentTypeId).Where(item => item.Type.Kind != PaymentTypeKind.CreditCard).Sum(item => item.Sum);

                PluginContext.Log.InfoFormat("Производится возрат оплаты типом - дальнобойщки на сумму {0} руб. Заказ:{1}", sum, orderId);
                // Uses the same sums and total formula as Pay, so a return mirrors the original
                // payment request.
                var response = TruckMethods.ReturnRequest(JsonConvert.DeserializeObject<Transaction>(PluginContext.Operations.TryGetOrderExternalDataByKey(orderId.Value, "truck")), sum, sumPaymentNotSber, sumNotPaymentCard, order.ResultSum == order.FullSum ? order.ResultSum - sum : order.ResultSum);
                if (response.ErrorCode != 0)
                {
                    throw new PaymentActionFailedException(response.ErrorDescription);
                }
            }
            catch (PaymentActionFailedException)
            {
                throw;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                throw new PaymentActionFailedException(Resources.ReturnFailed);
            }
        }

        public void Dispose()
        {
            while (this.subscriptions.Count > 0)
            {
                this.subscriptions.Pop().Dispose();
            }
        }

    public void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
    {
      // Returns without an order are refused because the "truck" transaction data is read from the
      // order.
      throw new PaymentActionFailedException("Not supported");
    }

    public void PaySilently(decimal sum, Guid orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
      IPaymentDataContext context)
    {
      throw new PaymentActionFailedException("Not supported");
    }

    public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
      IPaymentDataContext context)
    {
      throw new PaymentActionFailedException("Not supported");
    }

    public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
    {
      // Reports false for every input, which matches PaySilently and
      // EmergencyCancelPaymentSilently always throwing.
      return false;
    }
  }
}
