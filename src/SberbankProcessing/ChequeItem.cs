/*
 * Plain data holder for one cheque line: amount, product text, position and quantity.
 */
namespace Resto.Front.Api.SberbankPlugin.SberbankProcessing
{
    public class ChequeItem
    {
        public decimal amount { get; set; }


        public string product { get; set; }


        public ulong position { get; set; }

        
        public float quantity { get; set; }
    }
}
