namespace Resto.Front.Api.SberbankPlugin.SberbankProcessing
{
    /// <summary>
    /// Тип идентификатора клиента в запросах PCX.
    /// </summary>
    public enum enClientIDType
    {
        ID_CARD_HASH
    }

    /// <summary>
    /// Вид скидки по карте (настройка Discount); 0 и меньше — скидки выключены.
    /// </summary>
    public enum DiscountType
    {
        None = 0,
        CardType,
        Pattern,
        Bin,
        TruckDriver
    }

    public enum DiscountAction
    {
        None,
        UseDiscount
    }
}
