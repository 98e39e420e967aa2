namespace Resto.Front.Api.SberbankPlugin.SberbankProcessing
{
    /// <summary>
    /// Ответ сервера PCX (Сбербанк СПАСИБО).
    /// </summary>
    public class SpasiboInfo
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }

        /// <summary>Текст для печати.</summary>
        public string Cheque { get; set; }

        /// <summary>Баллы, доступные к списанию, в рублях.</summary>
        public decimal MaxPoints { get; set; }

        public decimal MinPoints { get; set; }

        /// <summary>ID транзакции PCX.</summary>
        public string TransactionID { get; set; }

        /// <summary>Параметры расширений ответа (только при ошибке).</summary>
        public string Extra { get; set; }
    }
}
