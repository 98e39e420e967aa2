/*
 * Data shapes of the JSON messages TruckMethods exchanges with the discount server, where one
 * Message type serves as both request and reply. Money amounts are whole numbers in hundredths,
 * made by multiplying decimal sums by 100 and truncating, and null members are left out when
 * sending.
 */
namespace Resto.Front.Api.SberbankPlugin.TruckDiscount
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// TruckMethods fills all four fields from decimal sums, so 12.34 in cash becomes a Cash value
    /// of 1234.
    /// </summary>
    public class Amount
    {
        public int Cash { get; set; }
        public int Card { get; set; }
        public int Total { get; set; }
        public int Discount { get; set; }
    }

    public class Tax
    {
        public int TaxRate { get; set; }
        public int TaxAmont { get; set; }
    }

    public class KKMInfo
    {
        public string Owner { get; set; }
        public string RegistrationNumber { get; set; }
        public string FiscalFeature { get; set; }
        public string FiscalStoreNumber { get; set; }
        public string FiscalDocNumber { get; set; }
        public string FiscalBuyerAddress { get; set; }
        public int TaxMode { get; set; }
        public int OperationType { get; set; }
        public string DateTime { get; set; }
        public Amount Amount { get; set; }
        public List<Tax> Tax { get; set; }
        public int TaxInAmount { get; set; }
    }

    /// <summary>
    /// Method selects the operation, such as IsClientRequest or PaymentRequest, and ErrorCode and
    /// ErrorDescription are read from replies. Value-type members such as ErrorCode and Version are
    /// always serialized, as 0 when unset, because only null members are skipped.
    /// </summary>
    public class Message
    {
        public string Method { get; set; }
        public Host Host { get; set; }
        public OriginHost OriginHost { get; set; }
        public CardInfo CardInfo { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public Transaction Transaction { get; set; }
        public int Version { get; set; }
    }

    public class Host
    {
        public string ProcessingID { get; set; }
        public string HostID { get; set; }
    }

    public class OriginHost
    {
        public string HostID { get; set; }
        public string ShiftStartTime { get; set; }
        public int ShiftNumber { get; set; }
        public int Currency { get; set; }
    }

    /// <summary>
    /// Requests send the hash, masked number and numeric type of a card read by the plugin;
    /// CardNumber stays null and so is not sent.
    /// </summary>
    public class CardInfo
    {
        public int CardType { get; set; }
        public string CardNumber { get; set; }
        public string CardMaskedNumber { get; set; }
        public string CardHashNumber { get; set; }
    }

    public class Preset
    {
        public int Mode { get; set; }
        public int Price { get; set; }
        public int Quantity { get; set; }
        public int Amount { get; set; }
        public int TaxInAmount { get; set; }
    }

    /// <summary>
    /// A per-item price block that carries discount fields and an item-level error code in addition
    /// to the Preset fields.
    /// </summary>
    public class ItemPrice
    {
        public int Mode { get; set; }
        public int Price { get; set; }
        public int Quantity { get; set; }
        public int Amount { get; set; }
        public int TaxInAmount { get; set; }
        public decimal DiscountRate { get; set; }
        public int DiscountPrice { get; set; }
        public int DiscountAmount { get; set; }
        public int ErrorCode { get; set; }
        public string ErrorDescription { get; set; }
        public int QuantityLimit { get; set; }
    }

    public class Item
    {
        public int Index { get; set; }
        public string ProductIndex { get; set; }
        public string ProductName { get; set; }
        public int TaxRate { get; set; }
        public string UnitName { get; set; }
        public string QuantityUnitName { get; set; }
        public string PriceUnitName { get; set; }
        public Preset Preset { get; set; }
        public ItemPrice Price { get; set; }
    }

    /// <summary>
    /// Built by PrepareRequest from the order and passed back into PaymentRequest or ReturnRequest,
    /// which attach KKMInfo to it before sending.
    /// </summary>
    public class Transaction
    {
        public string StartTime { get; set; }
        public int TransactionNumber { get; set; }
        public string TransactionId { get; set; }
        public int ItemCount { get; set; }
        public List<Item> Items { get; set; }
        public int TotalAmount { get; set; }
        public int TotalDiscountAmount { get; set; }
        public int TotalTax { get; set; }
        public CardInfo CardInfo { get; set; }
        public KKMInfo KKMInfo { get; set; }
    }
}
