/*
 * Wraps one lazily created winpcxLib control, configured from application settings, and exposes
 * static calls that query a card's points balance, authorize points on a cheque, reverse a
 * transaction and refund. Each request method builds request and response objects from the
 * control, attaches extension blocks with card data, converts decimal amounts to integer
 * hundredths, calls the control and maps its integer return code into a SpasiboInfo, where 0 means
 * success. The control is shared static state: the first request creates and initializes it, and
 * Close finalizes and clears it so a later request builds a new one.
 */
#pragma warning disable 1591 // Disable missed xml documentation notifications

using System;
using System.Collections.Generic;

namespace Resto.Front.Api.SberbankPlugin.SberbankProcessing
{
    /// <summary>
    /// Limitation: only one operation at a time
    /// </summary>
    public static class APIPCX
    {
        /// <summary>
        /// Shared control used by every request method; null until first use and null again after
        /// Close.
        /// </summary>
        private static winpcxLib.WinPCXCtrl _pcx;

        /// <summary>
        /// Creates the control on first read. If InitPCX throws, _pcx stays null, so the next read
        /// tries initialization again instead of reusing a broken control.
        /// </summary>
        private static winpcxLib.WinPCXCtrl PCX
        {
            get
            {
                if (_pcx == null)
                {
                    _pcx = InitPCX();
                }

                return _pcx;
            }
        }

        /// <returns>object to be used by all API routines</returns>
        /// <exception cref="Exception">PCX initialization error</exception>
        private static winpcxLib.WinPCXCtrl InitPCX()
        {
            // The control is constructed directly from its interop class (no COM activation on
            // Mono).
            var pcx = new winpcxLib.WinPCXCtrl();
            // Connection, timeouts, terminal, location, partner and certificate all come from
            // application settings, so a changed setting takes effect only when the control is
            // next created.
            pcx.ConnectionString = Properties.Settings.Default.ConnectionString;
            pcx.ConnectTimeout = Properties.Settings.Default.ConnectTimeout;
            pcx.SendRecvTimeout = Properties.Settings.Default.SendRecvTimeout;
            pcx.BackgndFlushPeriod = Properties.Settings.Default.BackgndFlushPeriod;
            pcx.Terminal = Properties.Settings.Default.Terminal;
            pcx.Location = Properties.Settings.Default.Location;
            pcx.PartnerID = Properties.Settings.Default.PartnerID; 
            pcx.CertSubjectName = Properties.Settings.Default.CertSubjectName;
            // Init reports failure through its return code, not an exception. Any nonzero value
            // becomes an Exception carrying the control's own message text, and the
            // half-configured control is not stored.
            var rc = pcx.Init();

            if (rc != 0)
            {
                throw new Exception(pcx.GetErrorMessage(rc));
            }

            // Background flushing is switched on only after Init has returned 0.
            pcx.EnableBkgndFlush(1);
            return pcx;
        }

        /// <summary>
        /// Only writes a log line and does not touch PCX, so the control is first created by
        /// whichever request runs first.
        /// </summary>
        internal static void Start()
        {
            PluginContext.Log.Info("Start");
        }

         /// <summary>
        /// Отправка на сервер PCX клиентской информации о чеке
        /// </summary>
        /// <param name="receipt">RRN операции оплаты</param>
        /// <param name="cheque">Номер чека</param>
        /// <param name="pan4">Последние 4 цифры карты</param>
        /// <param name="hash">Хэш-код карты</param>
        /// <param name="items">состав чека</param>
        /// <returns>AuthPoints_V1 result</returns>
        public static SpasiboInfo GetBalance(string receipt, string cheque, string pan4, string hash, List<ChequeItem> items = null)
        {
            try
            {
                //Создание запроса
                winpcxLib.InfoRequest infoRequest = PCX.CreateInfoRequest();
                // GetInfo_V1 fills this response, which is then read for card info items, the
                // cheque message and the point limits.
                winpcxLib.AuthResponse authResponse = PCX.CreateAuthResponse();

                //Заполняем запрос
                infoRequest.ClientID = hash.ToUpper();           //код карты должен быть заглавными буквами
                // If hash is null, the ToUpper call on the line above throws, and the catch below
                // logs the exception and rethrows it.
                infoRequest.ClientIDType = (int)enClientIDType.ID_CARD_HASH;

                //Добавление расширения
                winpcxLib.Extension newextCheque = PCX.CreateExtension();
                // The same two Critical extensions are built in AuthPoints and RefundPoints;
                // Reverse sends only a PAN4 extension.
                newextCheque.Type = "CHEQUE_MSG_REQ";
                newextCheque.Critical = 1;       //не игнорировать при ошибке
                newextCheque.AddParam("MSG_REQ", "Y"); //требовать вывод сообщения с баланом?
                infoRequest.Extensions.AddItem(newextCheque);

                winpcxLib.Extension costHavingExt = PCX.CreateExtension();
                costHavingExt.Type = "PURCHASE_EXT_PARAMS";
                costHavingExt.Critical = 1;       //не игнорировать при ошибке
                costHavingExt.AddParam("PAN4", pan4);
                costHavingExt.AddParam("RECEIPT", receipt);
                costHavingExt.AddParam("CHEQUE_NUM", cheque);
                infoRequest.Extensions.AddItem(costHavingExt);

                // A null list sends no cheque lines. Each line's amount is multiplied by 100 and
                // cast to int, which truncates toward zero: 12.345 becomes 1234. A value too large
                // for int makes the cast throw OverflowException.
                if (items != null)
                {
                    foreach (var chequeitm in items)
                    {
                        var chitm = PCX.CreateChequeItem();
                        chitm.Product = chequeitm.product;
                        chitm.Quantity = chequeitm.quantity;
                        chitm.Amount = (int)(chequeitm.amount * 100);
                        infoRequest.Cheque.AddItem(chitm);
                    }
                }

                // Starts permissive: only a card info item named CS with a value other than A
                // blocks the write-off, so a response with no CS item leaves this true.
                bool CS = true;
                var ret = PCX.GetInfo_V1(infoRequest, authResponse);
                // Every card info item is logged, whatever the return code, before the decision is
                // made.
                for (var i = 0; i < authResponse.GetCardInfoItemCount(); i++)
                {
                    var item = authResponse.GetCardInfoItemAt(i) as winpcxLib.CardInfoItem;
                    PluginContext.Log.InfoFormat("Name:{0}. Type:{1}. Relation:{2}. Value:{3}", item.Name, item.Type, item.Relation, item.Value);
                    //Алгоритм поведения очень минималистично слепили
                    if (item.Name == "CS" && item.Value != "A")
                    {
                        CS = false;
                    }
                }

                // Success needs both a zero return code and no blocking CS item. The point limits
                // arrive as strings in hundredths and are divided by 100, so "1550" becomes 15.50.
                // A non-numeric string makes decimal.Parse throw into the catch below.
                if (ret == 0 & CS)
                    return new SpasiboInfo { Success = true, Cheque = authResponse.ChequeMessage, MaxPoints = decimal.Parse(authResponse.MaxChequePoints) / 100, MinPoints = decimal.Parse(authResponse.MinChequePoints) / 100 };


                // A zero return code with a blocking CS item is reported as error -1 with a fixed
                // message rather than a message from the control.
                if (ret == 0 & !CS)
                    return new SpasiboInfo { Success = false, ErrorCode = -1, ErrorMessage = "Списание запрещено" };

                // Any nonzero return code is reported with the control's own message for that
                // code.
                return new SpasiboInfo { Success = false, ErrorCode = ret, ErrorMessage = PCX.GetErrorMessage(ret) };
            }
            catch (Exception ex)
            {
                // Logs the full exception, then rethrows it unchanged so the caller still sees the
                // failure.
                PluginContext.Log.Error(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Отправка на сервер PCX клиентской информации об авторизуемом чеке
        /// </summary>
        /// <param name="amountNal">Сумма оплаты наличными</param>
        /// <param name="amountCard">Сумма оплаты картой</param>
        /// <param name="pan4">Последние 4 цифры карты</param>
        /// <param name="hash">Хэш-код карты</param>
        /// <param name="amountBonus">Сумма списания спасибо</param>
        /// <param name="withdrawbonus">сумма списания бонусов</param>
        /// <param name="receipt">Перадается если оплата через терминал</param>
        /// <param name="cheque">Перадается если оплата через терминал</param>
        /// <param name="items">Строки заказа</param>
        /// <returns>AuthPoints_V1 ответ </returns>
        public static SpasiboInfo AuthPoints(decimal amountNal, decimal amountCard, decimal amountOtherCard, decimal amountBonus, decimal withdrawbonus, string receipt, 
                                             string cheque, string pan4, string hash, List<ChequeItem> items)
        {
            try
            {
                var ret = 0;
                //Создание запроса
                winpcxLib.winpcxAuthRequestData authRequest = PCX.CreateAuthRequest();        //Запрос
                winpcxLib.winpcxAuthResponseData authResponse = PCX.CreateAuthResponse();       //Ответ

                //Добавление расширения
                winpcxLib.IExtension newextCheque = PCX.CreateExtension();
                newextCheque.Type = "CHEQUE_MSG_REQ";
                newextCheque.Critical = 1;       //не игнорировать при ошибке
                newextCheque.AddParam("MSG_REQ", "Y"); //требовать вывод сообщения с баланом?
                authRequest.Extensions.AddItem(newextCheque);

                winpcxLib.IExtension costHavingExt = PCX.CreateExtension();
                costHavingExt.Type = "PURCHASE_EXT_PARAMS";
                costHavingExt.Critical = 1;       //не игнорировать при ошибке
                costHavingExt.AddParam("PAN4", pan4);
                costHavingExt.AddParam("RECEIPT", receipt);
                costHavingExt.AddParam("CHEQUE_NUM", cheque);
                authRequest.Extensions.AddItem(costHavingExt);

                authRequest.ClientID = hash.ToUpper();    //код карты должен быть заглавными буквами
                authRequest.ClientIDType = (int)enClientIDType.ID_CARD_HASH;
                authRequest.Currency = "643";
                // The total is summed before conversion, while each payment item below is
                // converted separately, so truncation can make the parts differ from the total:
                // amounts of 0.005 and 0.005 give a total of 1 but two items of 0.
                authRequest.Amount = ((int)((amountNal + amountCard + amountOtherCard + amountBonus + withdrawbonus) * 100)).ToString();

                
                // One payment item is added for each nonzero amount, in the fixed order P, C, I,
                // K, N. Zero amounts send no item, and negative amounts are still sent.
                if (withdrawbonus != 0)
                {
                    winpcxLib.winpcxPaymentItem paymentItem1 = PCX.CreatePaymentItem();
                    paymentItem1.PayMeans = "P";
                    paymentItem1.Amount = ((int)(withdrawbonus * 100)).ToString();
                    authRequest.Payment.AddItem(paymentItem1);
                }

                if (amountNal != 0)
                {
                    winpcxLib.winpcxPaymentItem paymentItem = PCX.CreatePaymentItem();
                    paymentItem.PayMeans = "C";
                    paymentItem.Amount = ((int)(amountNal * 100)).ToString();
                    authRequest.Payment.AddItem(paymentItem);
                }
                if (amountCard != 0)
                {
                    winpcxLib.winpcxPaymentItem paymentItem = PCX.CreatePaymentItem();
                    paymentItem.PayMeans = "I";
                    paymentItem.Amount = ((int)(amountCard * 100)).ToString();
                    authRequest.Payment.AddItem(paymentItem);
                }
                if (amountOtherCard != 0)
                {
                    winpcxLib.winpcxPaymentItem paymentItem = PCX.CreatePaymentItem();
                    paymentItem.PayMeans = "K";
                    paymentItem.Amount = ((int)(amountOtherCard * 100)).ToString();
                    authRequest.Payment.AddItem(paymentItem);
                }

                if (amountBonus != 0)
                {
                    winpcxLib.winpcxPaymentItem paymentItem = PCX.CreatePaymentItem();
                    paymentItem.PayMeans = "N";
                    paymentItem.Amount = ((int)(amountBonus * 100)).ToString();
                    authRequest.Payment.AddItem(paymentItem);
                }

                // Builds the same cheque lines as GetBalance, but here each amount is passed as a
                // string.
                if (items != null)
                {
                    foreach (var chequeitm in items)
                    {
                        winpcxLib.winpcxChequeItem chitm = PCX.CreateChequeItem();
                        chitm.Product = chequeitm.product;
                        chitm.Quantity = chequeitm.quantity;
                        chitm.Amount = ((int)(chequeitm.amount * 100)).ToString();
                        authRequest.Cheque.AddItem(chitm);
                    }
                }

                // The third argument is passed as 0 here, in Reverse_V2 and in Refund_V1.
                ret = PCX.AuthPoints_V1(authRequest, authResponse, 0);

                // This is read before the return code is checked, so a failed authorization still
                // returns any transaction ID the server produced, or an empty string when the
                // response has none.
                string transactionID = authResponse?.Transaction?.ID ?? "";

                if (ret == 0)
                    return new SpasiboInfo
                    {
                        Success = true,
                        Cheque = authResponse.ChequeMessage,
                        TransactionID = transactionID
                    };
                // On failure, the result carries the return code, its message, the transaction ID
                // and the cheque message, which may be null.
                return new SpasiboInfo { Success = false, ErrorCode = ret, ErrorMessage = PCX.GetErrorMessage(ret), TransactionID = transactionID, Cheque = authResponse?.ChequeMessage };
            }
            catch
            {
                throw;
            }
        }

        /// <param name="tID">ID транзакции</param>
        /// <param name="card">Последние 4 цифры карты</param>
        /// <param name="hash">Хэш-код карты</param>
        /// <returns>Reverse response</returns>
        public static SpasiboInfo Reverse(string tID, string card, string hash)
        {
            // There is no try block here, so exceptions from the control reach the caller without
            // being logged, unlike in GetBalance.
            winpcxLib.winpcxTransaction request = PCX.CreateTransaction();
            winpcxLib.IReverseResponse response = PCX.CreateReverseResponse();

            // Terminal, partner and location come from the same settings used in InitPCX. The hash
            // is passed as given, not upper-cased as in the other requests.
            request.Terminal = Properties.Settings.Default.Terminal;
            request.PartnerID = Properties.Settings.Default.PartnerID;
            request.Location = Properties.Settings.Default.Location;
            request.ClientID = hash; 
            request.ClientIDType = (int)enClientIDType.ID_CARD_HASH;         
            request.ID = tID;

            // Only PAN4 is sent. There is no cheque-message extension, receipt or cheque number.
            winpcxLib.IExtension extension = PCX.CreateExtension();
            extension.Type = "PURCHASE_EXT_PARAMS";
            extension.Critical = 1;
            extension.AddParam("PAN4", card);
            request.Extensions.AddItem(extension);

            var ret = PCX.Reverse_V2(request, response, 0);

            // Success returns only the cheque message; no transaction ID is read from the reverse
            // response.
            if (ret == 0)
                return new SpasiboInfo { Success = true, Cheque = response.ChequeMessage };
            else
                return new SpasiboInfo { Success = false, ErrorCode = ret, ErrorMessage = PCX.GetErrorMessage(ret), Cheque = response?.ChequeMessage };
        }

        /// <summary>
        /// Отправка на сервер PCX клиентской информации об авторизуемом чеке
        /// </summary>
        /// <param name="amountNal">Сумма оплаты наличными</param>
        /// <param name="amountCard">Сумма оплаты картой</param>
        /// <param name="pan4">Последние 4 цифры карты</param>
        /// <param name="hash">Хэш-код карты</param>
        /// <param name="amountBonus">Сумма списания спасибо</param>
        /// <param name="withdrawbonus">сумма списания бонусов</param>
        /// <param name="receipt">Перадается если оплата через терминал</param>
        /// <param name="cheque">Перадается если оплата через терминал</param>
        /// <param name="origID">ID транзакции НРД (tid)</param>
        /// <param name="items">Строки заказа</param>
        /// <returns>Refund result</returns>
        public static SpasiboInfo RefundPoints(decimal amountNal, decimal amountCard, decimal amountOtherCard, decimal amountBonus, decimal withdrawbonus, string receipt, 
                                               string cheque, string pan4, string hash, string origID, List<ChequeItem> items)
        {
            try
            {
                var ret = 0;
                //Создание запроса
                winpcxLib.winpcxRefundRequest refundRequest = PCX.CreateRefundRequest();        //Запрос
                winpcxLib.winpcxRefundResponse refundResponse = PCX.CreateRefundResponse();       //Ответ

                // The original transaction is named with the current location, partner and
                // terminal settings, so the refund refers to a transaction made under those same
                // settings.
                refundRequest.OrigID = origID;
                refundRequest.OrigLocation = Properties.Settings.Default.Location;
                refundRequest.OrigPartnerID = Properties.Settings.Default.PartnerID;
                refundRequest.OrigTerminal = Properties.Settings.Default.Terminal;
                                 
                //Добавление расширения
                winpcxLib.IExtension newextCheque = PCX.CreateExtension();
                newextCheque.Type = "CHEQUE_MSG_REQ";
                newextCheque.Critical = 1;       //не игнорировать при ошибке
                newextCheque.AddParam("MSG_REQ", "Y"); //требовать вывод сообщения с баланом?
                refundRequest.Extensions.AddItem(newextCheque);

                winpcxLib.IExtension costHavingExt = PCX.CreateExtension();
                costHavingExt.Type = "PURCHASE_EXT_PARAMS";
                costHavingExt.Critical = 1;       //не игнорировать при ошибке
                costHavingExt.AddParam("PAN4", pan4);
                costHavingExt.AddParam("RECEIPT", receipt);
                costHavingExt.AddParam("CHEQUE_NUM", cheque);
                refundRequest.Extensions.AddItem(costHavingExt);

                refundRequest.ClientID = hash.ToUpper();    //код карты должен быть заглавными буквами
                refundRequest.ClientIDType = (int)enClientIDType.ID_CARD_HASH;
                refundRequest.Currency = "643";
                // From here the request is built as in AuthPoints: a total in hundredths, one
                // payment item per nonzero amount in the same order, and the cheque lines.
                refundRequest.Amount = ((int)((amountNal + amountCard + amountOtherCard + amountBonus + withdrawbonus) * 100)).ToString();

                
                if (withdrawbonus != 0)
                {
                    winpcxLib.winpcxPaymentItem paymentItem1 = PCX.CreatePaymentItem();
                    paymentItem1.PayMeans = "P";
                    paymentItem1.Amount = ((int)(withdrawbonus * 100)).ToString();
                    refundRequest.Payment.AddItem(paymentItem1);
                }

                if (amountNal != 0)
                {
                    winpcxLib.winpcxPaymentItem paymentItem = PCX.CreatePaymentItem();
                    paymentItem.PayMeans = "C";
                    paymentItem.Amount = ((int)(amountNal * 100)).ToString();
                    refundRequest.Payment.AddItem(paymentItem);
                }
                if (amountCard != 0)
                {
                    winpcxLib.winpcxPaymentItem paymentItem = PCX.CreatePaymentItem();
                    paymentItem.PayMeans = "I";
                    paymentItem.Amount = ((int)(amountCard * 100)).ToString();
                    refundRequest.Payment.AddItem(paymentItem);
                }
                if (amountOtherCard != 0)
                {
                    winpcxLib.winpcxPaymentItem paymentItem = PCX.CreatePaymentItem();
                    paymentItem.PayMeans = "K";
                    paymentItem.Amount = ((int)(amountOtherCard * 100)).ToString();
                    refundRequest.Payment.AddItem(paymentItem);
                }

                if (amountBonus != 0)
                {
                    winpcxLib.winpcxPaymentItem paymentItem = PCX.CreatePaymentItem();
                    paymentItem.PayMeans = "N";
                    paymentItem.Amount = ((int)(amountBonus * 100)).ToString();
                    refundRequest.Payment.AddItem(paymentItem);
                }

                if (items != null)
                {
                    foreach (var chequeitm in items)
                    {
                        winpcxLib.winpcxChequeItem chitm = PCX.CreateChequeItem();
                        chitm.Product = chequeitm.product;
                        chitm.Quantity = chequeitm.quantity;
                        chitm.Amount = ((int)(chequeitm.amount * 100)).ToString();
                        refundRequest.Cheque.AddItem(chitm);
                    }
                }
                
                ret = PCX.Refund_V1(refundRequest, refundResponse, 0);
                // Read before the return code is checked; a response with no transaction gives "".
                var refTrId = refundResponse?.Transaction?.ID ?? "";
                // Collects the response extension parameters as name=value lines, each ending in
                // CRLF: parameters X=1 and Y=2 give two lines. If reading them throws, the
                // exception text is appended instead, so this step cannot stop the result from
                // being returned.
                var exts = "";
                try
                {
                    winpcxLib.Extensions exten = refundResponse.Extensions;
                    for (var i = 0; i < exten.GetParamCount(); i++)
                    {
                        exts += exten.GetParamName(i) + "=" + exten.GetParamValue(i) + "\r\n";
                    }
                }
                catch (Exception exc)
                {
                    exts += exc.ToString();
                }

                // Extra is filled only on failure. Success returns the cheque message and the
                // refund's own transaction ID.
                if (ret == 0)
                    return new SpasiboInfo { Success = true, Cheque = refundResponse.ChequeMessage, TransactionID = refTrId };
                return new SpasiboInfo { Success = false, ErrorCode = ret, ErrorMessage = PCX.GetErrorMessage(ret), TransactionID = refTrId, Extra = exts, Cheque = refundResponse?.ChequeMessage };
            }
            catch
            {
                throw;
            }
        }

        //Полезные методы
        public static void Close()
        {
            PluginContext.Log.Info("Disposing");
            // Finalize is called through the IWinPCXCtrl interface, and then _pcx is cleared so
            // the next request builds and initializes a new control. Calling Close when no control
            // exists only writes the log line.
            if (_pcx != null)
            {
                ((winpcxLib.IWinPCXCtrl)_pcx).Finalize(); //Как оказалось деструктор объекта "спасибо" - компонентом не поддерживается
                _pcx = null;
            }
        }
    }
}
