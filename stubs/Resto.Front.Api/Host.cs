// Stand-in for the POS host itself: a plain in-memory host behind PluginContext, for tests and for
// the console example in stubs/FrontHost. It keeps a log, the messages shown to the cashier, orders
// with product items and modifiers, payment and discount types, points of sale, buttons and
// subscriptions (raised by the caller), and a receipt printer that keeps what it prints.
// Licence: this host has no licence for any plug-in module and grants none, so RegisterPaymentSystem
// always throws LicenseRestrictionException; nothing here changes that.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Resto.Front.Api.Attributes;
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
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    public sealed class Host : IOperationService, IIntegrationService, INotificationService, ILog, IReceiptPrinter, IViewManager, IObservable<EntityChangedEventArgs<IOrder>>
    {
        public readonly List<string> Log = new List<string>();
        public readonly List<string> Messages = new List<string>();
        public readonly List<XElement> Printed = new List<XElement>();
        public readonly List<string> ShutdownRequests = new List<string>();
        public readonly List<Order> Orders = new List<Order>();
        public readonly List<PaymentType> PaymentTypes = new List<PaymentType>();
        public readonly List<DiscountType> DiscountTypes = new List<DiscountType>();
        public readonly List<PointOfSale> PointsOfSale = new List<PointOfSale>();
        public readonly Dictionary<string, Action<IViewManager, IReceiptPrinter>> Buttons = new Dictionary<string, Action<IViewManager, IReceiptPrinter>>();
        private readonly List<IObserver<EntityChangedEventArgs<IOrder>>> orderObservers = new List<IObserver<EntityChangedEventArgs<IOrder>>>();
        private readonly List<Action<IReceiptPrinter, IViewManager>> sessionClosingHandlers = new List<Action<IReceiptPrinter, IViewManager>>();
        private readonly List<Func<Guid, CashCheque>> chequePrintingHandlers = new List<Func<Guid, CashCheque>>();
        private readonly List<Func<(Guid orderGuid, Document doc), Document>> formatHandlers = new List<Func<(Guid orderGuid, Document doc), Document>>();
        private readonly string configsPath;
        private readonly string dataPath;
        private readonly TextWriter echo;

        /// <summary>The cashier signed in at the front; GetCredentials gives this user's rights.</summary>
        public readonly User Cashier = new User();

        /// <summary>Whose rights each submitted edit was made with (null: a PIN of no user known here).</summary>
        public readonly List<IUser> Editors = new List<IUser>();

        /// <summary>The answer that the cashier gives to every yes/no question.</summary>
        public bool YesNoAnswer { get; set; }

        private Host(string root, TextWriter echo)
        {
            configsPath = Directory.CreateDirectory(Path.Combine(root, "Config")).FullName;
            dataPath = Directory.CreateDirectory(Path.Combine(root, "Data")).FullName;
            this.echo = echo;
        }

        /// <summary>
        /// Creates a host with its config and data folders under <paramref name="root"/> and puts it
        /// behind PluginContext; <paramref name="echo"/>, when given, gets every log line, message
        /// and printed document as well.
        /// </summary>
        public static Host Install(string root, TextWriter echo = null)
        {
            var host = new Host(root, echo);
            PluginContext.Log = host;
            PluginContext.Operations = host;
            PluginContext.Integration = host;
            PluginContext.Notifications = host;
            PluginContext.ShutdownHandler = reason =>
            {
                host.ShutdownRequests.Add(reason);
                host.Write("Shutdown requested: " + (reason ?? "(no reason)"));
            };
            return host;
        }

        private void Write(string line)
        {
            echo?.WriteLine(line);
        }

        private void AddLog(string level, string message)
        {
            Log.Add(level + " " + message);
            Write(level + " " + message);
        }

        public void Info(string message) => AddLog("INFO", message);
        public void InfoFormat(string format, params object[] args) => AddLog("INFO", string.Format(format, args));
        public void Warn(string message) => AddLog("WARN", message);
        public void WarnFormat(string format, params object[] args) => AddLog("WARN", string.Format(format, args));
        public void Error(string message) => AddLog("ERROR", message);
        public void Error(string message, Exception exception) => AddLog("ERROR", message + " " + exception);
        public void ErrorFormat(string format, params object[] args) => AddLog("ERROR", string.Format(format, args));

        private void AddMessage(string kind, string message, string title)
        {
            Messages.Add(kind + " [" + title + "] " + message);
            Write("MESSAGE " + Messages.Last());
        }

        public void AddNotificationMessage(string message, string title) => AddMessage("Notification", message, title);
        /// <summary>
        /// The timeout is ignored here and the message is kept exactly as the two-argument overload
        /// keeps it, whereas the real front shows the notification for that length of time.
        /// </summary>
        public void AddNotificationMessage(string message, string title, TimeSpan timeout) => AddMessage("Notification", message, title);
        public void AddWarningMessage(string message, string title) => AddMessage("Warning", message, title);
        public void AddErrorMessage(string message, string title) => AddMessage("Error", message, title);

        public IDisposable RegisterPaymentSystem(IExternalPaymentProcessor paymentSystem, bool canProcessPaymentReturnWithoutOrder)
        {
            var module = paymentSystem.GetType().Assembly.GetTypes()
                .Select(t => t.GetCustomAttribute<PluginLicenseModuleIdAttribute>()).FirstOrDefault(a => a != null);
            throw new LicenseRestrictionException(string.Format("No licence for module {0}: payment system '{1}' is not registered.",
                module?.ModuleId, paymentSystem.PaymentSystemKey));
        }

        public IEnumerable<IPaymentType> GetActivePaymentTypes(IExternalPaymentProcessor paymentSystem)
        {
            return PaymentTypes.Where(t => paymentSystem != null && t.PaymentSystemKey == paymentSystem.PaymentSystemKey);
        }

        public IOrder GetOrderById(Guid orderId) => Orders.First(o => o.Id == orderId);
        public IReadOnlyList<IOrder> GetOrders() => Orders;
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => DiscountTypes;
        public IReadOnlyList<IPointOfSale> GetHostTerminalPointsOfSale() => PointsOfSale;
        /// <summary>
        /// Any PIN is accepted without a check, including an empty or unknown one, and gives
        /// credentials with no user, so SubmitChanges records null in Editors; the real front
        /// checks the PIN against its users.
        /// </summary>
        public ICredentials AuthenticateByPin(string pin) => new Credentials();
        public ICredentials GetCredentials() => new Credentials { User = Cashier };

        public string TryGetOrderExternalDataByKey(Guid orderId, string key)
        {
            return Orders.First(o => o.Id == orderId).ExternalData.TryGetValue(key, out var value) ? value : null;
        }

        public IEditSession CreateEditSession() => new EditSession();

        public void SubmitChanges(ICredentials credentials, IEditSession session)
        {
            var changes = ((EditSession)session).Changes;
            Editors.Add(((Credentials)credentials).User);
            changes.ForEach(change => change());
            changes.Clear();
        }

        public IDisposable RegisterBeforeFormatDocumentHandler(Func<(Guid orderGuid, Document doc), Document> handler) => Subscribe(formatHandlers, handler);
        public IDisposable AddButton(string caption, Action<IViewManager, IReceiptPrinter> callback)
        {
            Buttons.Add(caption, callback);
            return new Subscription(() => Buttons.Remove(caption));
        }

        public string GetConfigsDirectoryPath() => configsPath;
        public string GetDataStorageDirectoryPath() => dataPath;

        public IObservable<EntityChangedEventArgs<IOrder>> OrderChanged => this;
        public IDisposable Subscribe(IObserver<EntityChangedEventArgs<IOrder>> observer) => Subscribe(orderObservers, observer);
        public IDisposable SubscribeOnCafeSessionClosing(Action<IReceiptPrinter, IViewManager> handler) => Subscribe(sessionClosingHandlers, handler);
        public IDisposable SubscribeOnCashChequePrinting(Func<Guid, CashCheque> handler) => Subscribe(chequePrintingHandlers, handler);

        private static IDisposable Subscribe<T>(List<T> list, T item)
        {
            list.Add(item);
            return new Subscription(() => list.Remove(item));
        }

        public void Print(ReceiptSlip slip) => Print(slip.Doc);

        private void Print(XElement doc)
        {
            Printed.Add(doc);
            Write("PRINT\n" + string.Join("\n", doc.Descendants().Select(e => e.Name == "pagecut" ? "--- cut ---" : e.Name == "np" ? "" : e.Value)));
        }

        /// <summary>
        /// No popup is shown: the stored YesNoAnswer is returned at once, whereas the real front
        /// shows the question to the cashier and waits for the answer.
        /// </summary>
        public bool ShowYesNoPopup(string header, string text)
        {
            Write("QUESTION " + header + " " + text + " -> " + YesNoAnswer);
            return YesNoAnswer;
        }

        public void ChangeProgressBarMessage(string message) => Write("PROGRESS " + message);

        // What the cashier and the front office do, raised by a test or a try.
        public Order AddOrder(int number, params OrderItem[] items)
        {
            var order = new Order { Number = number };
            order.Items.AddRange(items);
            order.FullSum = order.ResultSum = items.Sum(i => i.ResultSum + i.Modifiers.Sum(m => m.ResultSum));
            Orders.Add(order);
            return order;
        }

        public PaymentType AddPaymentType(string name, PaymentTypeKind kind, string paymentSystemKey = null)
        {
            var type = new PaymentType { Name = name, Kind = kind, PaymentSystemKey = paymentSystemKey };
            PaymentTypes.Add(type);
            return type;
        }

        public PaymentItem AddPayment(Order order, PaymentType type, decimal sum)
        {
            var item = new PaymentItem { Type = type, Sum = sum };
            order.Payments.Add(item);
            return item;
        }

        public void PressButton(string caption) => Buttons[caption](this, this);

        public void ChangeOrderStatus(Order order, OrderStatus status)
        {
            order.Status = status;
            orderObservers.ToList().ForEach(o => o.OnNext(new EntityChangedEventArgs<IOrder>(order)));
        }

        /// <summary>Prints the order's cash cheque: whatever the subscribers add is printed after it.</summary>
        public List<CashCheque> PrintCashCheque(Guid orderId)
        {
            var cheques = chequePrintingHandlers.ToList().Select(h => h(orderId)).Where(c => c != null).ToList();
            cheques.ForEach(c => Print(c.AfterCheque));
            return cheques;
        }

        public void CloseCafeSession() => sessionClosingHandlers.ToList().ForEach(h => h(this, this));

        /// <summary>Prints an order document after every before-format handler has had its turn.</summary>
        public Document PrintDocument(Guid orderId, Document doc)
        {
            foreach (var handler in formatHandlers.ToList())
            {
                doc = handler((orderId, doc)) ?? doc;
            }

            Print(doc.Markup);
            return doc;
        }

        private sealed class Subscription : IDisposable
        {
            private Action dispose;
            public Subscription(Action dispose) => this.dispose = dispose;
            public void Dispose()
            {
                dispose?.Invoke();
                dispose = null;
            }
        }

        private sealed class Credentials : ICredentials
        {
            public IUser User;
        }

        private sealed class EditSession : IEditSession
        {
            public readonly List<Action> Changes = new List<Action>();

            public IPaymentItemStub AddPaymentItem(decimal sum, object additionalData, IPaymentType type, IOrder order)
            {
                var item = new PaymentItem { Type = type, Sum = sum };
                Changes.Add(() => ((Order)order).Payments.Add(item));
                return item;
            }

            public void ChangePaymentItemSum(decimal sum, decimal? minSum, decimal? maxSum, IPaymentItemStub paymentItem, IOrder order)
            {
                var item = (PaymentItem)paymentItem;
                Changes.Add(() => { item.Sum = sum; item.MinSum = minSum; item.MaxSum = maxSum; });
            }

            public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) => Changes.Add(() => ((Order)order).Payments.Remove((PaymentItem)paymentItem));
            public void AddDiscount(IDiscountType discountType, IOrder order) => Changes.Add(() => ((Order)order).Discounts.Add(new DiscountItem { DiscountType = discountType }));
            public void AddOrderExternalData(string key, string value, IOrder order) => Changes.Add(() => ((Order)order).ExternalData[key] = value);
        }
    }

    public class Order : IOrder
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public int Number { get; set; }
        public OrderStatus Status { get; set; }
        public decimal FullSum { get; set; }
        public decimal ResultSum { get; set; }
        public List<IOrderItem> Items { get; } = new List<IOrderItem>();
        public List<PaymentItem> Payments { get; } = new List<PaymentItem>();
        public List<IDiscountItem> Discounts { get; } = new List<IDiscountItem>();
        public Dictionary<string, string> ExternalData { get; } = new Dictionary<string, string>();
        IReadOnlyList<IOrderItem> IOrder.Items => Items;
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments;
        IReadOnlyList<IDiscountItem> IOrder.Discounts => Discounts;
    }

    /// <summary>A product item of an order, or one of its modifiers.</summary>
    public class OrderItem : IOrderProductItem, IProduct
    {
        public OrderItem(string number, string name, decimal price, decimal amount = 1, decimal? taxPercent = null)
        {
            Number = number;
            Name = name;
            Price = price;
            Amount = amount;
            TaxPercent = taxPercent;
            Cost = ResultSum = price * amount;
        }

        public string Number { get; }
        public string Name { get; }
        public bool Deleted { get; set; }
        public decimal Amount { get; }
        public decimal Price { get; }
        public decimal Cost { get; set; }
        public decimal ResultSum { get; set; }
        public decimal? TaxPercent { get; }
        public List<OrderItem> Modifiers { get; } = new List<OrderItem>();
        public IProduct Product => this;
        IReadOnlyList<IOrderModifierItem> IOrderProductItem.AssignedModifiers => Modifiers;
    }

    public class PaymentType : IPaymentType
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public string PaymentSystemKey { get; set; }
    }

    public class PaymentItem : IPaymentItem
    {
        public IPaymentType Type { get; set; }
        public decimal Sum { get; set; }
        public decimal? MinSum { get; set; }
        public decimal? MaxSum { get; set; }
    }

    public class DiscountType : IDiscountType
    {
        public string Name { get; set; }
    }

    public class DiscountItem : IDiscountItem
    {
        public IDiscountType DiscountType { get; set; }
    }

    public class PointOfSale : IPointOfSale
    {
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
    }

    public class User : IUser
    {
    }

    /// <summary>What the host keeps with one payment.</summary>
    public class PaymentDataContext : IPaymentDataContext
    {
        public object RollbackData { get; set; }
        public string ReportCard { get; private set; }
        public string ReportCardType { get; private set; }
        public void SetRollbackData<T>(T data) where T : class => RollbackData = data;
        public T GetRollbackData<T>() where T : class => RollbackData as T;
        public string GetRollbackData() => RollbackData as string;

        public void SetInfoForReports(string cardNumber, string cardType)
        {
            ReportCard = cardNumber;
            ReportCardType = cardType;
        }
    }
}
