using System;
using System.Collections.Generic;
using System.IO;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SberbankPlugin.Properties;
using Resto.Front.Api.SberbankPlugin.SberbankProcessing;
using Resto.Front.Api.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.SberbankPlugin.Tests
{
    /// <summary>
    /// Each test gets a fresh in-memory host (one folder for the whole run, since the bonus storage
    /// keeps the first data folder it sees); settings a test changes are put back after it.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        protected static readonly string Root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sberbank-plugin-tests-" + Guid.NewGuid().ToString("N"))).FullName;
        protected readonly Host host = Host.Install(Root);
        private readonly Dictionary<string, object> changed = new Dictionary<string, object>();

        /// <summary>
        /// Presents a card on the pinpad stand-in (stubs/SBRFSRV) and sets the terminal's mode
        /// (charge, interrupt, verify, decline); its journal is kept beside the config for the run.
        /// </summary>
        protected static void Pinpad(string mode = "charge", string card = "4276380012345678", string cardType = "1", string hash = "A1B2C3D4", string ownCard = "1")
        {
            var config = Path.Combine(Root, "pinpad.cfg");
            File.WriteAllText(config, $"Card={card}\nCardType={cardType}\nHash={hash}\nOwnCard={ownCard}\nMode={mode}\n");
            Environment.SetEnvironmentVariable("SBRFSRV_CONFIG", config);
        }

        /// <summary>An order item that is no product item (a compound item, say).</summary>
        protected sealed class CompoundItem : IOrderItem
        {
            public bool Deleted => false;
        }

        protected void Set(string name, object value)
        {
            if (!changed.ContainsKey(name))
                changed[name] = Settings.Default[name];
            Settings.Default[name] = value;
        }

        public virtual void Dispose()
        {
            foreach (var setting in changed)
                Settings.Default[setting.Key] = setting.Value;
            SberbankPlugin.Bins.Clear();
            SberbankPlugin.Slips.Clear();
            Sberbank._server = null;
        }
    }
}
