/*
 * Holds an amount and an optional department number.
 */
namespace Resto.Front.Api.SberbankPlugin
{
    public class Request
    {
        public decimal sum { get; set; }
        public int? department { get; set; }

        
    }
}
