/*
 * Carries one string value, RRN, as a plain mutable data holder.
 */
namespace Resto.Front.Api.SberbankPlugin.SberbankProcessing
{
    public class ResultShort
    {
        public string RRN { get; set; }
    }
}
