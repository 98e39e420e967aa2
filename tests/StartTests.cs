/*
 * Starts the plug-in with its default settings and in bin mode. In both cases start ends with a
 * licence refusal and a shutdown request, and in bin mode the bin file has already been read by
 * then. A separate check covers the card-entry-mode description lookup for a known and an unknown
 * code.
 */
using System.IO;
using System.Linq;
using Resto.Front.Api.SberbankPlugin.SberbankProcessing;
using Xunit;

namespace Resto.Front.Api.SberbankPlugin.Tests
{
    public class StartTests : PluginTest
    {
        [Fact]
        public void StartEndsInLicenceRefusalAndShutdownRequest()
        {
            using (new SberbankPlugin())
            {
            }

            Assert.Contains(host.Log, l => l.StartsWith("WARN No licence for module 21018208"));
            Assert.Equal("Not inited", host.ShutdownRequests.Last());
        }

        [Fact]
        public void BinModeLoadsFirstFieldsOfBinFileBeforeRefusal()
        {
            var file = Path.Combine(Root, "bins.csv");
            // The header line is skipped, and ";", "," and tab all act as separators, keeping only
            // the first field. "111111;short;line", with three fields, is dropped.
            File.WriteAllText(file, "bin;bank;country;type;level\n427600;SB;RU;VISA;CLASSIC\n220220,SB,RU,MIR,STD\n5469\tSB\tRU\tMC\tGOLD\n111111;short;line\n");
            Set("Discount", (int)DiscountType.Bin);
            Set("BinFilePath", file);

            using (new SberbankPlugin())
            {
            }

            Assert.Equal(new[] { "427600", "220220", "5469" }, SberbankPlugin.Bins);
            Assert.Equal("Not inited", host.ShutdownRequests.Last());
        }

        [Fact]
        public void CardEntryModeDescriptionForKnownAndUnknownCode()
        {
            Assert.Equal(("C", "Считан чипа"), CardEntryModeType.GetDescription("67"));
            // An unknown code returns a pair of nulls rather than throwing.
            Assert.Equal(((string)null, (string)null), CardEntryModeType.GetDescription("00"));
        }
    }
}
