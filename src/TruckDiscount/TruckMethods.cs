/*
 * Talks to a discount server by posting JSON Message objects to the configured TruckServer address
 * and reading a Message back. IsClientRequest asks about a card, and PrepareRequest sends the
 * order's items and totals. PaymentRequest and ReturnRequest send a prepared transaction with the
 * payment split added. Every call goes through Send, which logs both the request and the reply
 * text.
 */
namespace Resto.Front.Api.SberbankPlugin.TruckDiscount
{
    using System;
    using System.Linq;
    using System.Net;

    using Newtonsoft.Json;

    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.SberbankPlugin.Properties;
    using Resto.Front.Api.SberbankPlugin.SberbankProcessing;

    internal static class TruckMethods
    {
        /// <summary>
        /// CardType is parsed from the card read result with int.Parse, which throws
        /// FormatException when the value is not a whole number.
        /// </summary>
        public static Message IsClientRequest(Result res)
        {
            return Send(new Message
                        {
                            Method = "IsClientRequest",
                            Host = new Host
                                   {
                                       HostID = Settings.Default.TruckHost
                                   },
                            Version = Settings.Default.TruckVersion,
                            CardInfo = new CardInfo
                                       {
                                           CardHashNumber = res.Hash,
                                           CardMaskedNumber = res.Card,
                                           CardType = int.Parse(res.CardType)
                                       }
                        });
        }

        /// <summary>
        /// Serializes without null members, posts the text with WebClient.UploadString, which uses
        /// POST, and deserializes the reply; network and JSON errors propagate to the caller.
        /// </summary>
        private static Message Send(Message request)
        {
            var s = JsonConvert.SerializeObject(request, new JsonSerializerSettings
                                                         {
                                                             NullValueHandling = NullValueHandling.Ignore
                                                         });
            PluginContext.Log.Info(s);
            string resultString;
            using (var client = new WebClient())
            {
                resultString = client.UploadString(Settings.Default.TruckServer, s);
            }

            PluginContext.Log.Info(resultString);

            // A reply that is not valid JSON throws here, and an empty body yields null.
            return JsonConvert.DeserializeObject<Message>(resultString);
        }

        public static Message PrepareRequest(Result res, IOrder order)
        {
            // Items come from Methods.GetTruckItems; their count and the summed Preset.TaxInAmount
            // fill ItemCount and TotalTax.
            var items = Methods.GetTruckItems(order);

            // TransactionId is the current hour stamp in yyyyMMddHH form followed by the order
            // number, so order 57 gets that ten-digit stamp plus "57", and the same order gets the
            // same id again within one clock hour. TotalAmount is ResultSum in hundredths with the
            // fraction dropped: 123.456 gives 12345.
            return Send(new Message
                        {
                            Method = "PaymentPrepareRequest",
                            Host = new Host
                                   {
                                       HostID = Settings.Default.TruckHost
                                   },
                            Version = Settings.Default.TruckVersion,
                            Transaction = new Transaction
                                          {
                                              StartTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"),
                                              TransactionNumber = order.Number,
                                              TransactionId = DateTime.Now.ToString("yyyyMMddHH") + order.Number,
                                              CardInfo = new CardInfo
                                                         {
                                                             CardHashNumber = res.Hash,
                                                             CardMaskedNumber = res.Card,
                                                             CardType = int.Parse(res.CardType)
                                                         },
                                              ItemCount = items.Length,
                                              Items = items.ToList(),
                                              TotalAmount = (int)(order.ResultSum * 100),
                                              TotalTax = items.Sum(a => a.Preset.TaxInAmount)
                                          }
                        });
        }

        /// <summary>
        /// Sets KKMInfo on the transaction object passed in, replacing any earlier value, so the
        /// caller's Transaction changes too. Each sum is scaled by 100 and truncated toward zero: a
        /// discount of 12.345 is sent as 1234.
        /// </summary>
        public static Message PaymentRequest(Transaction transaction, decimal discount, decimal card, decimal cash, decimal total)
        {
            var request = new Message
                          {
                              Method = "PaymentRequest"
                          };
            request.Host = new Host
                           {
                               HostID = Settings.Default.TruckHost
                           };
            request.Version = Settings.Default.TruckVersion;
            request.Transaction = transaction;
            request.Transaction.KKMInfo = new KKMInfo
                                          {
                                              Amount = new Amount
                                                       {
                                                           Discount = (int)(discount * 100),
                                                           Total = (int)(total * 100),
                                                           Card = (int)(card * 100),
                                                           Cash = (int)(cash * 100)
                                                       }
                                          };

            return Send(request);
        }

        /// <summary>
        /// Builds the same request as PaymentRequest under the method name PaymentCancelRequest,
        /// and it also overwrites the given transaction's KKMInfo.
        /// </summary>
        public static Message ReturnRequest(Transaction transaction, decimal discount, decimal card, decimal cash, decimal total)
        {
            var request = new Message
                          {
                              Method = "PaymentCancelRequest"
                          };
            request.Host = new Host
                           {
                               HostID = Settings.Default.TruckHost
                           };
            request.Version = Settings.Default.TruckVersion;
            request.Transaction = transaction;
            request.Transaction.KKMInfo = new KKMInfo
                                          {
                                              Amount = new Amount
                                                       {
                                                           Discount = (int)(discount * 100),
                                                           Total = (int)(total * 100),
                                                           Card = (int)(card * 100),
                                                           Cash = (int)(cash * 100)
                                                       }
                                          };

            return Send(request);
        }
    }
}
