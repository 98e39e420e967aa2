using System;
using Newtonsoft.Json;

namespace Resto.Front.Api.SberbankPlugin.SberbankProcessing
{
    /// <summary>
    /// Представляет результат выполнения запроса к терминалу
    /// с расширенным списком параметров
    /// </summary>
    internal class ResultPaymentCustomData: Result
    {
        ///<summary>
        /// Создает экземпляр класса Result по умолчанию.
        ///</summary>
        public ResultPaymentCustomData()
        {
        }

        /// <summary>
        /// Создает экземпляр класса Result.
        /// </summary>
        /// <param name="clientCard">Хэш идентификатора карты лояльности.</param>
        /// <param name="success">Успех выполнения команды.</param>
        /// <param name="errorCode">Код ошибки.</param>
        /// <param name="errorMessage">Сообщение об ошибке.</param>
        /// <param name="cheque">Чек.</param>
        /// <param name="rRN">RRN.</param>
        /// <param name="card">Номер карты.</param>
        /// <param name="hash">Хэш номера карты.</param>
        /// <param name="cardType">Тип карты.</param>
        /// <param name="sum">Сумма операции.</param>
        /// <param name="cardEntryMode">Способ считывания карты.</param>
        /// <param name="terminalNumber">Идентификатор (номер) выполнявшего операцию терминала в системе ПО "Мультикарта".</param>
        /// <param name="authCode">Код авторизации.</param>
        /// <param name="bin">Бин карты</param>
        /// <param name="ts">Время транзакции, которое отобразилось на терминале</param>
        [JsonConstructor]
        public ResultPaymentCustomData(
            string clientCard,
            bool success,
            int errorCode,
            string errorMessage,
            string cheque,
            string rRN,
            string card,
            string hash,
            string cardType,
            decimal sum,
            string cardEntryMode,
            string terminalNumber,
            string authCode,
            string bin,
            string ts)
        {
            // Used by Newtonsoft.Json on deserialization. Parameter names have to match the JSON
            // property names (case-insensitive) for the values to be bound.
            ClientCard = clientCard;
            Success = success;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            Cheque = cheque;
            RRN = rRN;
            Card = card;
            Hash = hash;
            CardType = cardType;
            Sum = sum;
            CardEntryMode = cardEntryMode;
            TerminalNumber = terminalNumber;
            AuthCode = authCode;
            Bin = bin;
            Ts = ts;
        }
        /// <summary>
        /// Создает экземпляр класса ResultPaymentCustomData.
        /// </summary>
        /// <param name="result">Результат выполнения запроса к терминалу.</param>
        public ResultPaymentCustomData(Result result)
        {
            // A null result leaves every field at its default; only Ts is always filled in.
            if (result != null)
            {
                ClientCard = result.ClientCard;
                Success = result.Success;
                ErrorCode = result.ErrorCode;
                ErrorMessage = result.ErrorMessage;
                Cheque = result.Cheque;
                RRN = result.RRN;
                Card = result.Card;
                Hash = result.Hash;
                CardType = result.CardType;
                Sum = result.Sum;
                CardEntryMode = result.CardEntryMode;
                TerminalNumber = result.TerminalNumber;
                AuthCode = result.AuthCode;
                // The BIN is the first six characters of Card, for example "4276123412341234"
                // gives "427612". A null Card, or one shorter than six characters, has no BIN.
                Bin = result.Card?.Length >= 6 ? result.Card.Substring(0,6) : null;
            }
            // Ts is the local time when this object is built, not the terminal's time, for example
            // "2024-03-05T14:07:09", with no zone offset.
            Ts = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }

        public override string ToString()
        {
            return base.ToString() + " Bin: " + Bin + ", Ts: " + Ts;
        }

        /// <summary>
        /// Представляет бин карты
        /// </summary>
        [JsonProperty("bin")]
        public string Bin
        {
            get;
            set;
        }

        /// <summary>
        /// Представляет время операции
        /// </summary>
        [JsonProperty("ts")]
        public string Ts
        {
            get;
            set;
        }
    }
}
