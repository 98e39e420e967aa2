/*
 * Groups settable values: a sum with its minimum and maximum, a TID, a card, a hash, a receipt,
 * cheque text and an authorisation flag.
 */
using Resto.Front.Api.SberbankPlugin;

public class PSXData
{
    public decimal sum { get; set; }
    public string TID { get; set; }
    public string card { get; set; }
    public string cheque { get; set; }
    public string receipt { get; set; }
    public string hash { get; set; }
    public decimal max_sum { get; set; }
    public bool IsAuthRequired { get; set; }
    public decimal min_sum { get; set; }
}
