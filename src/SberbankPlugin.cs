/*
 * Sets up a payment plugin at construction time. It stops the plugin when no top-level folder of
 * the current drive holds pinpad.ini, then acts on the configured loyalty mode, either loading a
 * BIN list or registering the truck-driver payment system. It then registers the card and Spasibo
 * payment systems, adds report buttons and reconciliation at cafe session closing, and appends
 * stored slips to printed cheques. When enabled, it also starts PCX and loads or caches a
 * department map. Each registration goes onto one stack, which Dispose empties in reverse order;
 * Bins and Slips are shared static state.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Security;

using Newtonsoft.Json;

using Resto.Front.Api.SberbankPlugin.SberbankProcessing;

using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Discount;

namespace Resto.Front.Api.SberbankPlugin
{
  [PluginLicenseModuleId(21018208)]
  public class SberbankPlugin : IFrontPlugin
  {
    /// <summary>
    /// Static so TruckDriverPaymentSystem can reach it; it is assigned only when the Discount
    /// setting selects TruckDriver.
    /// </summary>
    private static SberbankTruckDriverProcessor truckDriverProcessor;
    /// <summary>
    /// Holds every disposable registered in the constructor; Dispose releases them last-in,
    /// first-out.
    /// </summary>
    private readonly Stack<IDisposable> subscriptions;
    public void Dispose()
    {
      while (this.subscriptions.Count > 0)
      {
        this.subscriptions.Pop().Dispose();
      }
	  // Matches the APIPCX.Start call in the constructor, which also runs only when UseSpasibo is
	  // set.
	  if (Properties.Settings.Default.UseSpasibo)
      {
        SberbankProcessing.APIPCX.Close();
      }
    }

    public static IPaymentType TruckDriverPaymentSystem
    {
      // Yields the first active payment type bound to the truck-driver processor, or null when the
      // sequence is empty.
      get { return PluginContext.Operations.GetActivePaymentTypes(truckDriverProcessor).FirstOrDefault(); }
    }

    public SberbankPlugin()
    {
      subscriptions = new Stack<IDisposable>();
      var paymentSystem = new SberbankPaymentProcessor();
      var spasibo = new SberbanpSpasiboPaymentProcessor();
      PluginContext.Log.Info("SberbankPlugin Payment Type Initialization started.");
      // Looks only one level below the drive root: with a current directory of C:\App\Bin,
      // C:\Pinpad\pinpad.ini matches but C:\Tools\Pinpad\pinpad.ini does not.
      var folders = Directory.GetDirectories(Directory.GetDirectoryRoot(Directory.GetCurrentDirectory()));
      var shutdown = true;
      foreach (var folder in folders)
      {
        PluginContext.Log.Info(folder + " " + Path.Combine(folder, "pinpad.ini"));
        if (File.Exists(Path.Combine(folder,"pinpad.ini")))
        {
          shutdown = false;
          break;
        }
      }

      // The constructor does not return after this Shutdown call, so the steps below still run.
      if (shutdown)
      {
        PluginContext.Log.Info("There is no pinpad.ini");
        PluginContext.Shutdown(null);
      }

      // The integer setting is cast to the enum; a value matching no case leaves the switch
      // without logging anything.
      switch ((SberbankProcessing.DiscountType)Properties.Settings.Default.Discount)
      {
        case SberbankProcessing.DiscountType.None:
          {
            PluginContext.Log.Info("Системы лояльности не настроены");
            break;
          }
        case SberbankProcessing.DiscountType.CardType:
          {
            PluginContext.Log.Info("Лояльность по Card Type");
            break;
          }
        case SberbankProcessing.DiscountType.Pattern:
          {
            PluginContext.Log.Info("Лояльности по паттерну");
            break;
          }
        case SberbankProcessing.DiscountType.Bin:
          {
            PluginContext.Log.Info("Лояльность по бинам");
            // A missing BIN file leaves Bins empty without any log entry.
            if (File.Exists(Properties.Settings.Default.BinFilePath))
            {
              using (var sr = new StreamReader(Properties.Settings.Default.BinFilePath))
              {
                // Skips the first line as a header.
                sr.ReadLine();
                while (!sr.EndOfStream)
                {
                  // Splits each row on semicolon, comma or tab and keeps only the first field of
                  // rows with at least five fields, so "a;b;c;d;e" adds "a" and "a;b;c" is
                  // ignored.
                  var line = sr.ReadLine().Split(new[] { ';', ',', '\t' });
                  if (line.Length >= 5)
                  {
                    Bins.Add(line[0]);
                  }
                }
              }
            }

            break;
          }
        case SberbankProcessing.DiscountType.TruckDriver:
          {
            PluginContext.Log.Info("Лояльность Дальнобойщики");
            truckDriverProcessor = new SberbankTruckDriverProcessor();
            // On failure the constructor returns here, before the card and Spasibo systems are
            // registered, and anything already pushed is left for Dispose.
            try
            {
              this.subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(truckDriverProcessor, false));
            }
            catch (LicenseRestrictionException licenseRestrictionException)
            {
                PluginContext.Log.Warn(licenseRestrictionException.Message);
                PluginContext.Shutdown("Not inited");
                return;
            }
            catch (PaymentSystemRegistrationException paymentSystemRegistrationException)
            {
              PluginContext.Log.WarnFormat(
                "Payment system '{0}': '{1}' wasn't registered. Reason: {2}",
                truckDriverProcessor.PaymentSystemKey,
                truckDriverProcessor.PaymentSystemName,
                paymentSystemRegistrationException.Message);
                PluginContext.Shutdown("Not inited");
                return;
            }

                break;
          }
      }

      // The card system's second argument comes from ReturnOnClosedSession, while the Spasibo and
      // truck-driver systems pass false; each registration failure shuts the plugin down and
      // returns.
      try
      {
        this.subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentSystem, Properties.Settings.Default.ReturnOnClosedSession));
      }
      catch (LicenseRestrictionException licenseRestrictionException)
      {
        PluginContext.Log.Warn(licenseRestrictionException.Message);
        PluginContext.Shutdown("Not inited");
        return;
      }
      catch (PaymentSystemRegistrationException paymentSystemRegistrationException)
      {
        PluginContext.Log.WarnFormat(
          "Payment system '{0}': '{1}' wasn't registered. Reason: {2}",
          paymentSystem.PaymentSystemKey,
          paymentSystem.PaymentSystemName,
          paymentSystemRegistrationException.Message);
        PluginContext.Shutdown("Not inited");
        return;
      }

      try
      {
        this.subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(spasibo, false));
      }
      catch (LicenseRestrictionException licenseRestrictionException)
      {
        PluginContext.Log.Warn(licenseRestrictionException.Message);
        PluginContext.Shutdown("Not inited");
        return;
      }
      catch (PaymentSystemRegistrationException paymentSystemRegistrationException)
      {
        PluginContext.Log.WarnFormat(
          "Payment system '{0}': '{1}' wasn't registered. Reason: {2}",
          spasibo.PaymentSystemKey,
          spasibo.PaymentSystemName,
          paymentSystemRegistrationException.Message);
        PluginContext.Shutdown("Not inited");
        return;
      }

      // Each button hands its receipt printer to the handler, which prints the bank's cheque on
      // success.
      this.subscriptions.Push(PluginContext.Integration.AddButton("Сбербанк - Сверка", (v, rp) => this.Check(rp)));
  	  this.subscriptions.Push(PluginContext.Integration.AddButton("Сбербанк - Краткий отчет", (v, rp) => this.ShortReport(rp)));
	  this.subscriptions.Push(PluginContext.Integration.AddButton("Сбербанк - Отчет", (v, rp) => this.Report(rp)));
	  // Closing a cafe session triggers the same reconciliation as the first button.
	  this.subscriptions.Push(PluginContext.Notifications.SubscribeOnCafeSessionClosing(this.CafeSessionClosing));

      // The processors are pushed as well, so Dispose disposes them with the other subscriptions.
      this.subscriptions.Push(paymentSystem);
      this.subscriptions.Push(spasibo);

      this.subscriptions.Push(PluginContext.Notifications.SubscribeOnCashChequePrinting(CashChequePrinting));
      // Puts the stored slip into the order receipt's "bank_slip" section.
      this.subscriptions.Push(new PrintHandler());

      // If Start throws, the error is logged and a notification shown, but the balance button and
      // the two helpers below are still registered.
      if (Properties.Settings.Default.UseSpasibo)
      {
        try
        {
          SberbankProcessing.APIPCX.Start();
        }
        catch (Exception exception)
        {
                    PluginContext.Log.Error(exception.ToString());
                    PluginContext.Operations.AddNotificationMessage("Невозможно загрузить библиотеку PCX, работа со сбербанк СПАСИБО невозможна", "Сбербанк СПАСИБО");
                }

        this.subscriptions.Push(PluginContext.Integration.AddButton("Сбербанк - проверка баланса", (v, rp) => this.Balance(rp)));
        this.subscriptions.Push(new ChequePrinterHelper());
        this.subscriptions.Push(new OrderStatusChangeNotifier(PluginContext.Notifications.OrderChanged));
      }

      if (Properties.Settings.Default.UseDepartments)
      {
        try
        {
          Methods.FillDepartments();
          var filePath = Path.Combine(PluginContext.Integration.GetConfigsDirectoryPath(), "departments.json");
          PluginContext.Log.InfoFormat("Path to departments.json is {0}", filePath);
          // An empty result from FillDepartments falls back to the cached departments.json; a
          // non-empty result overwrites that file, and a null one also takes the else branch
          // because null == 0 is false.
          if (Methods.Departments?.Count == 0)
          {
            if (File.Exists(filePath))
            {
              Methods.Departments = JsonConvert.DeserializeObject<Dictionary<Guid, int>>(File.ReadAllText(filePath));
            }
          }
          else
          {
            using (StreamWriter sw = new StreamWriter(filePath, false))
            {
              sw.Write(JsonConvert.SerializeObject(Methods.Departments));
            }
          }
        }
        catch (Exception ex)
        {
          // Any department error is logged at Info level and does not stop the plugin.
          PluginContext.Log.Info(ex.ToString());
        }
      }
    }

    /// <summary>
    /// Attaches the slip stored for this order as the cheque's AfterCheque, or returns null when
    /// Slips has no entry for the order.
    /// </summary>
    public CashCheque CashChequePrinting(Guid orderId)
    {
      if (Slips.ContainsKey(orderId))
      {
        return new CashCheque()
        {
          AfterCheque = Slips[orderId]
        };
      }

      return null;
    }

    /// <summary>
    /// Exceptions are logged and swallowed, so a failed reconciliation does not block the session
    /// from closing.
    /// </summary>
    public void CafeSessionClosing(IReceiptPrinter printer, IViewManager vm)
    {
      try
      {
        vm.ChangeProgressBarMessage("Выполняется сверка итогов Сбербанка");
        this.Check(printer);
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
      }
    }

	  private void Balance(IReceiptPrinter printer)
	  {
      try
      {
        var card = Sberbank.ReadCard();
        // Only cards whose OwnCard is "1" may query the Spasibo balance.
        if (card.OwnCard != "1")
        {
          throw new PaymentActionFailedException("Невозможно проверить бонусы Спасибо: данная карта не принадлежит Сбербанку.");
        }

        // Replaces the first six characters with asterisks, so a 16-character number keeps its
        // last ten; a number shorter than six characters throws and ends up in the general catch.
        string cardNumber = "******" + card.ClientCard.Substring(6);
        // A fresh GUID serves as the request identifier for each balance query.
        var answer = APIPCX.GetBalance(Guid.NewGuid().ToString(), "1", cardNumber, card.Hash);
        if (!answer.Success)
        {
          throw new PaymentActionFailedException($"Error code {answer.ErrorCode} Error message {answer.ErrorMessage}");
        }

        PluginContext.Log.Info(answer.Cheque);
        PluginContext.Operations.AddNotificationMessage(answer.Cheque, "Сбербанк СПАСИБО");
        var doc = new ReceiptSlip
        {
          Doc = Methods.GetPrintDoc(answer.Cheque)
        };
        printer.Print(doc);
      }
      catch (PaymentActionFailedException ex)
      {
        PluginContext.Log.Error(ex.ToString());
        PluginContext.Operations.AddErrorMessage(ex.Message, "Сбербанк СПАСИБО");
      }
      catch (Exception ex)
      {
        PluginContext.Log.Error(ex.ToString());
        PluginContext.Operations.AddErrorMessage("Ошибка при работе с PCX. " + ex.Message, "Сбербанк СПАСИБО");
      }
    }

	  /// <summary>
	  /// Runs the bank reconciliation and prints the returned cheque; a failure shows a five-second
	  /// notification instead. ShortReport and Report follow the same pattern.
	  /// </summary>
	  private void Check(IReceiptPrinter printer)
	  {
	    var response = Sberbank.Sverka();
	    PluginContext.Log.Info(response.ToString());
	    if (response.Success)
	    {
	      var doc = new ReceiptSlip
	                  {
	                    Doc = Methods.GetPrintDoc(response.Cheque)
	                  };
        printer.Print(doc);
		}
	    else
	    {
	      PluginContext.Operations.AddNotificationMessage("Ошибка при проведении сверки", "SberbankPlugin", TimeSpan.FromSeconds(5));
	    }
	  }

	  private void ShortReport(IReceiptPrinter printer)
	  {
	    var response = Sberbank.ShortReport();
	    PluginContext.Log.Info(response.ToString());
	    if (response.Success)
	    {
	      var doc = new ReceiptSlip
	                  {
	                    Doc = Methods.GetPrintDoc(response.Cheque)
                  };
	      printer.Print(doc);
	    }
	    else
	    {
	      PluginContext.Operations.AddNotificationMessage("Ошибка при кратком отчете", "SberbankPlugin", TimeSpan.FromSeconds(5));
	    }
	  }

	  private void Report(IReceiptPrinter printer)
	  {
	    var response = Sberbank.Report();
	    PluginContext.Log.Info(response.ToString());
	    if (response.Success)
	    {
	      var doc = new ReceiptSlip
	                  {
	                    Doc = Methods.GetPrintDoc(response.Cheque)
                  };
	      printer.Print(doc);
	    }
	    else
	    {
	      PluginContext.Operations.AddNotificationMessage("Ошибка при отчете", "SberbankPlugin", TimeSpan.FromSeconds(5));
	    }
	  }

    /// <summary>
    /// Filled only in Bin mode from the first field of each qualifying row.
    /// </summary>
    public static List<string> Bins = new List<string>();
    
    /// <summary>
    /// Maps an order id to the slip element that CashChequePrinting appends to that order's cheque.
    /// </summary>
    public static Dictionary<Guid, XElement> Slips = new Dictionary<Guid, XElement>();
  }
}
