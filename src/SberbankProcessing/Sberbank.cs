/*
 * Wraps the SBRFSRV Server component in static card operations for the plugin: reading a card,
 * payment, return, cancellation, reconciliation and two reports. Each method follows the same
 * pattern: inputs are passed with SParam, one NFun call runs with a fixed number, and on a zero
 * return, outputs such as Cheque or card details are read back with GParamString into a Result or
 * InfoResult. Non-zero returns are copied into ErrorCode with a fixed Russian message. Where a try
 * block exists, exceptions become ErrorCode -1 with the exception text. Only Pay shares state
 * across calls, through the static _server field.
 */
using Resto.Front.Api;
using Resto.Front.Api.SberbankPlugin;
using SBRFSRV;
using System;
using System.Data.SqlServerCe;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using System.IO;
using System.Xml.Serialization;

namespace Resto.Front.Api.SberbankPlugin.SberbankProcessing
{
    /// <summary>
    /// Stateless apart from _server, so every method other than Pay builds its own Server instance
    /// and abandons it on return.
    /// </summary>
    public static class Sberbank
    {
        /// <summary>
        /// Holds the Server from a Pay call that returned 4353, so the next Pay reuses it instead
        /// of creating a new one; Pay resets it to null on every other outcome, including
        /// exceptions.
        /// </summary>
        public static Server _server;

        /// <summary>
        /// Serializes a card description to XML for logging, copying only Success, ErrorCode,
        /// CardName, CardType, TrxDate, TrxTime, TermNum, OwnCard and OutText into a fresh
        /// InfoResult.
        /// </summary>
        private static string DescribeCard(InfoResult info)
        {
            // Fields not copied here, such as ClientCard, Hash, CardData and CardLSData, keep
            // whatever a new InfoResult holds, so they do not carry the card's values into the log
            // text.
            var entry = new InfoResult();
            entry.Success = info.Success;
            entry.ErrorCode = info.ErrorCode;
            entry.CardName = info.CardName;
            entry.CardType = info.CardType;
            entry.TrxDate = info.TrxDate;
            entry.TrxTime = info.TrxTime;
            entry.TermNum = info.TermNum;
            entry.OwnCard = info.OwnCard;
            entry.OutText = info.OutText;

            StringBuilder sb = new StringBuilder();
            XmlSerializer ser = new XmlSerializer(typeof(InfoResult));
            ser.Serialize(new StringWriter(sb), entry);
            return sb.ToString();
        }

        /// <summary>
        /// Runs NFun(5002) after setting CardType to 0, and returns either the full set of card
        /// fields or, on a non-zero code, a result with only Success and ErrorCode filled.
        /// </summary>
        public static InfoResult ReadCard()
        {
            InfoResult result = new InfoResult();
            try
            {
                Server server = new Server();
                server.SParam("CardType", 0);
                int RetCode = server.NFun(5002);


                // On failure, none of the GParamString reads run, so every card field stays at its
                // InfoResult default.
                if (RetCode != 0)
                {
                    result.ErrorCode = RetCode;
                    result.Success = false;                    
                    return result;
                }
                result.ErrorCode = 0;
                result.Success = true;

                result.CardName = server.GParamString("CardName");
                result.CardType = server.GParamString("CardType");
                result.TrxDate = server.GParamString("TrxDate");
                result.TrxTime = server.GParamString("TrxTime");
                result.TermNum = server.GParamString("TermNum");
                result.ClientCard = server.GParamString("ClientCard");
                result.ClientExpiryDate = server.GParamString("ClientExpiryDate");
                result.Hash = server.GParamString("Hash");
                result.OwnCard = server.GParamString("OwnCard");
                result.CardData = server.GParamString("CardData");
                result.CardLSData = server.GParamString("CardLSData");
                result.OutText = server.GParamString("OutText");
                result.LoyaltyIdentifier = server.GParamString("LoyaltyIdentifier");

                // Logging runs only on the success path; the failure and exception paths return
                // without writing to the log.
                PluginContext.Log.Info(DescribeCard(result));

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, from constructing Server onward, becomes ErrorCode -1 with the
                // full exception text in ErrorMessage instead of propagating to the caller.
                result.Success = false;                
                result.ErrorMessage = ex.ToString();
                result.ErrorCode = -1;
                return result;
            }

        }

        /// <summary>
        /// Sends Amount 0 regardless of the sum argument, identifying the operation by RRN and the
        /// QSELECT Track2 value. There is no try block, so an exception from Server propagates to
        /// the caller.
        /// </summary>
        public static Result Void(decimal sum, string RRN, int? department = null)
        {
            Result result = new Result();
            Server server = new Server();
            server.SParam("Amount", 0);
            server.SParam("RRN", RRN);
            server.SParam("Track2", "QSELECT");
            // Department is passed and logged only when supplied; when it is null, the Server gets
            // no Department value from this call.
            if (department != null)
            {
                server.SParam("Department", department.Value);
                PluginContext.Log.Info("Department is " + department.Value);
            }

            int RetCode = server.NFun(4003);
            if (RetCode == 0)
            {
                result.Success = true;                
                result.Cheque = server.GParamString("Cheque");
                return result;
            }
            else
            {
                result.Success = false;
                result.ErrorCode = RetCode;
                result.ErrorMessage = "Ошибка при отмене операции";
                return result;
            }
        }

        /// <summary>
        /// Passes the amount in hundredths along with RRN and QSELECT, and optionally Department,
        /// then calls NFun(4002). It returns the Cheque on a zero code.
        /// </summary>
        public static Result ReturnPayment(decimal sum, int? department, string RRN)
        {
            Result result = new Result();
            try
            {
                Server server = new Server();

                // The decimal-to-int cast truncates toward zero: 12.345 becomes 1234.5 and then
                // 1234. An amount too large for int throws OverflowException, which the catch
                // turns into ErrorCode -1.
                server.SParam("Amount", (int)(sum*100));
                server.SParam("RRN", RRN);
                server.SParam("Track2", "QSELECT");
               
                if (department != null)
                {
                    server.SParam("Department", department.Value);
                    PluginContext.Log.Info("Department is " + department.Value);
                }
                int RetCode = server.NFun(4002);
                if (RetCode != 0)
                {
                    result.Success = false;                    
                    result.ErrorCode = RetCode;
                    result.ErrorMessage = "Ошибка при возврате";
                    return result;
                }
                {
                    result.Success = true;
                    result.ErrorCode = 0;
                    result.Cheque = server.GParamString("Cheque");
                    return result;
                }
                
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.ToString();
                result.ErrorCode = -1;
                return result;
            }
        }

        

        /// <summary>
        /// Uses the same NFun(4002) call as the overload above, but sends only Amount, with no RRN,
        /// Track2 or Department values.
        /// </summary>
        public static Result ReturnPayment(decimal sum)
        {
            Result result = new Result();
            try
            {
                Server server = new Server();

                // The same hundredths conversion as in the other overload: 99.999 becomes 9999.9
                // and then 9999.
                server.SParam("Amount", (int)(sum * 100));


                int RetCode = server.NFun(4002);
                if (RetCode != 0)
                {
                    result.Success = false;
                    result.ErrorCode = RetCode;
                    result.ErrorMessage = "Ошибка при возврате";
                    return result;
                }
                {
                    result.Success = true;
                    result.ErrorCode = 0;
                    result.Cheque = server.GParamString("Cheque");
                    return result;
                }

            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.ToString();
                result.ErrorCode = -1;
                return result;
            }
        }

        /// <summary>
        /// Calls NFun(6000) with no inputs and returns the Cheque on a zero code. Like Void and
        /// both report methods, it has no try block, so exceptions reach the caller.
        /// </summary>
        public static Result Sverka()
        {
            Result result = new Result();
            Server server = new Server();

            int RetCode = server.NFun(6000);
            if (RetCode == 0)
            {
                result.Success = true;
                result.Cheque = server.GParamString("Cheque");
                return result;
            }
            else
            {
                result.Success = false;
                result.ErrorCode = RetCode;
                result.ErrorMessage = "Ошибка при сверке";
                return result;
            }
        }

        /// <summary>
        /// Calls NFun(7004) with no inputs and returns the Cheque text on success.
        /// </summary>
        public static Result ShortReport()
        {
            Result result = new Result();
            Server server = new Server();

            int RetCode = server.NFun(7004);
            if (RetCode == 0)
            {
                result.Success = true;
                result.Cheque = server.GParamString("Cheque");
                return result;
            }
            else
            {
                result.Success = false;                
                result.ErrorCode = RetCode;
                result.ErrorMessage = "Ошибка при кратком отчете";
                return result;
            }
        }

        /// <summary>
        /// Calls NFun(7000) with no inputs and returns the Cheque text on success.
        /// </summary>
        public static Result Report()
        {
            Result result = new Result();
            Server server = new Server();

            int RetCode = server.NFun(7000);
            if (RetCode == 0)
            {
                result.Success = true;
                result.Cheque = server.GParamString("Cheque");
                return result;
            }
            else
            {
                result.Success = false;
                result.ErrorCode = RetCode;
                result.ErrorMessage = "Ошибка при кратком отчете";
                return result;
            }
        }

        

        /// <summary>
        /// Makes a payment with NFun(4000) and splits its handling three ways: a return code of
        /// 4353 is treated as success with card details and keeps the Server in _server; 0 is
        /// success with Cheque and RRN; any other code is a failure. IsSberbank is true only when
        /// OwnCard reads exactly "1".
        /// </summary>
        public static Result Pay(decimal amount, int? department, out bool IsSberbank)
        {
            Result result = new Result();
            try
            {
                Server server;
                // Reuses the Server kept by an earlier 4353 outcome; otherwise a new one is
                // created.
                if (_server == null)
                {
                    server = new Server();

                }
                else
                {
                    server = _server;
                }
                
                server.SParam("Amount", (int)(amount * 100));
                if (department != null)
                    {
                        server.SParam("Department", department.Value);
                        PluginContext.Log.Info("Department is " + department.Value);
                    }
                int RetCode = server.NFun(4000);
                
                // OwnCard is read before RetCode is checked, so IsSberbank is assigned on every
                // path that returns normally, including failures. The catch assigns it on the
                // exception path.
                var ownCard = server.GParamString("OwnCard");
                PluginContext.Log.InfoFormat("Own card is {0}", ownCard);
                IsSberbank = ownCard == "1";

                // In this branch no Cheque is read; the result carries RRN, card, hash and card
                // type, and ErrorCode holds 4353 instead of 0 even though Success is true.
                if (RetCode == 4353)
                {
                    var hash = server.GParamString("Hash");
                    var card = server.GParamString("ClientCard");
                    var cardType = server.GParamString("CardType");

                    var OutText = server.GParamString("OutText");
                    result.RRN = server.GParamString("RRN");

                    var resultInfo = new InfoResult();

                    resultInfo.CardName = server.GParamString("CardName");
                    resultInfo.CardType = server.GParamString("CardType");
                    resultInfo.TrxDate = server.GParamString("TrxDate");
                    resultInfo.TrxTime = server.GParamString("TrxTime");
                    resultInfo.TermNum = server.GParamString("TermNum");
                    resultInfo.ClientCard = server.GParamString("ClientCard");
                    resultInfo.ClientExpiryDate = server.GParamString("ClientExpiryDate");
                    resultInfo.Hash = server.GParamString("Hash");
                    resultInfo.OwnCard = server.GParamString("OwnCard");
                    resultInfo.CardData = server.GParamString("CardData");
                    resultInfo.CardLSData = server.GParamString("CardLSData");
                    resultInfo.OutText = server.GParamString("OutText");
                    resultInfo.LoyaltyIdentifier = server.GParamString("LoyaltyIdentifier");
                    result.ClientCard = resultInfo.ClientCard;

                    PluginContext.Log.Info(DescribeCard(resultInfo));

                    PluginContext.Log.InfoFormat("CardType {0} OutText {1}",
                                cardType, OutText);


                    result.CardType = cardType;
                    result.Hash = hash;
                    result.Card = card;
                    result.Success = true;
                    result.ErrorCode = RetCode;
                    // Storing the server here is the only place _server becomes non-null, so the
                    // next Pay call runs on this same instance.
                    _server = server;
                    return result;
                }
                else
                {
                    // Every outcome except 4353 drops the kept server, so the next Pay starts with
                    // a new Server.
                    _server = null;
                    if (RetCode != 0)
                    {
                        result.Success = false;
                        result.ErrorCode = RetCode;
                        result.ErrorMessage = "Ошибка при оплате";
                        return result;
                    }
                    
                    // Result is freshly created in this call, so Hash and Card are still unset on
                    // the zero-code path and the card details are read here.
                    if (result.Hash == null || result.Card == null)
                    {
                        var hash = server.GParamString("Hash");
                        var card = server.GParamString("ClientCard");
                        var cardType = server.GParamString("CardType");
                        result.Hash = hash;
                        result.Card = card;
                        result.CardType = cardType;
                    }
                    

                    result.Success = true;
                    result.ErrorCode = 0;
                    result.Cheque = server.GParamString("Cheque");
                    result.RRN = server.GParamString("RRN");
                    return result;
                }

            }
            catch (Exception ex)
            {
                // Clearing _server and forcing IsSberbank to false keeps the out parameter
                // assigned and stops a failed server being reused by the next Pay.
                _server = null;
                result.Success = false;
                result.ErrorMessage = ex.ToString();
                result.ErrorCode = -1;
                IsSberbank = false;
                return result;
            }
        }
    }
}
