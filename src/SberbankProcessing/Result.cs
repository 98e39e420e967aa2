namespace Resto.Front.Api.SberbankPlugin.SberbankProcessing
{
    /// <summary>
    /// Представляет результат выполнения запроса к терминалу.
    /// </summary>
    public class Result
    {
        /// <summary>Хэш идентификатора карты лояльности (номер карты от терминала).</summary>
        public string ClientCard { get; set; }

        /// <summary>Успех выполнения команды.</summary>
        public bool Success { get; set; }

        /// <summary>Код ошибки.</summary>
        public int ErrorCode { get; set; }

        /// <summary>Сообщение об ошибке.</summary>
        public string ErrorMessage { get; set; }

        /// <summary>Чек.</summary>
        public string Cheque { get; set; }

        /// <summary>RRN.</summary>
        public string RRN { get; set; }

        /// <summary>Номер карты.</summary>
        public string Card { get; set; }

        /// <summary>Хэш номера карты.</summary>
        public string Hash { get; set; }

        /// <summary>Тип карты.</summary>
        public string CardType { get; set; }

        /// <summary>Сумма операции.</summary>
        public decimal Sum { get; set; }

        /// <summary>Способ считывания карты.</summary>
        public string CardEntryMode { get; set; }

        /// <summary>Идентификатор (номер) выполнявшего операцию терминала.</summary>
        public string TerminalNumber { get; set; }

        /// <summary>Код авторизации.</summary>
        public string AuthCode { get; set; }

        /// <summary>
        /// Без номера карты и хэша, чтобы они не попадали в лог.
        /// </summary>
        public override string ToString()
        {
            return "Success: " + Success + ", ErrorCode: " + ErrorCode + ", ErrorMessage: " + ErrorMessage + ", RRN: " + RRN + ", CardType: " + CardType;
        }
    }
}
