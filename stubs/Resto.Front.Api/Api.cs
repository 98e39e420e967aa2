// Stand-in for the POS host's plug-in API: the interfaces, classes, attributes and exceptions that
// the plug-in uses, each in the namespace that its users import, with only the members they call.
// The host behind PluginContext is the in-memory stand-in in Host.cs.
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Discount;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IExternalPaymentProcessor : IDisposable
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pos, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem, bool canProcessPaymentReturnWithoutOrder);
        IEnumerable<IPaymentType> GetActivePaymentTypes(IExternalPaymentProcessor paymentSystem);
        IOrder GetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders();
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale();
        ICredentials AuthenticateByPin(string pin);
        ICredentials GetCredentials();
        string TryGetOrderExternalDataByKey(Guid orderId, string key);
        IEditSession CreateEditSession();
        void SubmitChanges(ICredentials credentials, IEditSession session);
        void AddNotificationMessage(string message, string title);
        void AddNotificationMessage(string message, string title, TimeSpan timeout);
        void AddWarningMessage(string message, string title);
        void AddErrorMessage(string message, string title);
        IDisposable RegisterBeforeFormatDocumentHandler(Func<(Guid orderGuid, Document doc), Document> handler);
    }

    public interface IIntegrationService
    {
        IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter> callback);
        string GetConfigsDirectoryPath();
        string GetDataStorageDirectoryPath();
    }

    public interface INotificationService
    {
        IObservable<EntityChangedEventArgs<IOrder>> OrderChanged { get; }
        IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IViewManager> handler);
        IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler);
    }

    public static class PluginContext
    {
        public static ILog Log { get; internal set; }
        public static IOperationService Operations { get; internal set; }
        public static IIntegrationService Integration { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        internal static Action<string> ShutdownHandler;

        public static void Shutdown(string reason)
        {
            // This stub only calls the handler that the in-memory host installs, so it throws
            // NullReferenceException if none is set; the real API asks the host to stop the
            // plug-in.
            ShutdownHandler(reason);
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public class PaymentSystemRegistrationException : Exception
    {
        public PaymentSystemRegistrationException(string message) : base(message) { }
    }

    public class PaymentActionFailedException : Exception
    {
        public PaymentActionFailedException(string message) : base(message) { }
    }

    public class PaymentActionCancelledException : Exception
    {
    }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class CashCheque
    {
        public XElement AfterCheque { get; set; }
    }

    public class ReceiptSlip
    {
        public XElement Doc { get; set; }
    }
}

namespace Resto.Front.Api.Data.Print
{
    public class Document
    {
        public XElement Markup { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity)
        {
            Entity = entity;
        }

        public T Entity { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser
    {
    }

    public interface ICredentials
    {
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IPointOfSale
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Discount
{
    public interface IDiscountType
    {
        string Name { get; }
    }

    public interface IDiscountItem
    {
        IDiscountType DiscountType { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        CreditCard,
    }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem : IPaymentItemStub
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    /// <summary>
    /// Rollback data kept with a payment; the generic read gives null when the kept data is of
    /// another type, the plain read gives it as a string.
    /// </summary>
    public interface IPaymentDataContext
    {
        void SetRollbackData<T>(T data) where T : class;
        T GetRollbackData<T>() where T : class;
        string GetRollbackData();
        void SetInfoForReports(string cardNumber, string cardType);
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted,
    }

    public interface IProduct
    {
        string Number { get; }
        string Name { get; }
    }

    public interface IOrderItem
    {
        bool Deleted { get; }
    }

    public interface IOrderModifierItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal Price { get; }
        decimal Cost { get; }
        decimal ResultSum { get; }
        decimal? TaxPercent { get; }
    }

    public interface IOrderProductItem : IOrderItem, IOrderModifierItem
    {
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal FullSum { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IPaymentItemStub
    {
    }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order);
        void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
        void AddDiscount(IDiscountType discountType, IOrder order);
        void AddOrderExternalData(string key, string value, IOrder order);
    }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>
    /// One-step edits: each opens an edit session, makes the one change and submits it.
    /// </summary>
    public static class OperationServiceExtensions
    {
        public static void ChangePaymentItemSum(this IOperationService operations, decimal sum, decimal? minSum, decimal? maxSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Submit(operations, credentials, s => s.ChangePaymentItemSum(sum, minSum, maxSum, paymentItem, order));
        }

        public static void DeletePaymentItem(this IOperationService operations, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            Submit(operations, credentials, s => s.DeletePaymentItem(paymentItem, order));
        }

        public static void AddDiscount(this IOperationService operations, IDiscountType discountType, IOrder order, ICredentials credentials)
        {
            Submit(operations, credentials, s => s.AddDiscount(discountType, order));
        }

        public static void AddOrderExternalData(this IOperationService operations, string key, string value, IOrder order, ICredentials credentials)
        {
            Submit(operations, credentials, s => s.AddOrderExternalData(key, value, order));
        }

        private static void Submit(IOperationService operations, ICredentials credentials, Action<IEditSession> edit)
        {
            var session = operations.CreateEditSession();
            edit(session);
            operations.SubmitChanges(credentials, session);
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        bool ShowYesNoPopup(string header, string text);
        void ChangeProgressBarMessage(string message);
    }

    public interface IReceiptPrinter
    {
        void Print(ReceiptSlip slip);
    }
}
