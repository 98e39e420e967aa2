/*
 * A plain carrier with settable properties and no logic of its own; the code that reads the card
 * fills it in, and every string stays null until set, while Success defaults to false and
 * ErrorCode to zero.
 */
namespace Resto.Front.Api.SberbankPlugin.SberbankProcessing
{
    /// <summary>
    /// Данные карты, считанной терминалом без оплаты (функция 5002).
    /// </summary>
    public class InfoResult
    {
        public bool Success { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string CardName { get; set; }
        public string CardType { get; set; }
        public string TrxDate { get; set; }
        public string TrxTime { get; set; }
        public string TermNum { get; set; }
        public string ClientCard { get; set; }
        public string ClientExpiryDate { get; set; }
        public string Hash { get; set; }
        public string OwnCard { get; set; }
        public string CardData { get; set; }
        public string CardLSData { get; set; }
        public string OutText { get; set; }
        public string LoyaltyIdentifier { get; set; }
    }
}
