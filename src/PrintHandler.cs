/*
 * Replaces placeholder bank_slip sections in documents about to be formatted with slip markup
 * stored in SberbankPlugin.Slips. The constructor registers the handler, and Dispose ends that
 * registration, so the handler runs only between the two calls.
 */
using System;
using System.Linq;

using System.Xml.Linq;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.SberbankPlugin.Properties;

namespace Resto.Front.Api.SberbankPlugin
{
    public sealed class PrintHandler : IDisposable
    {

        public void Dispose()
        {
            // Ends the registration made in the constructor.
            beforeFormatHandlerSubscription.Dispose();
        }

        private readonly IDisposable beforeFormatHandlerSubscription;

        public PrintHandler()
        {
            // обработчик используется для печати бонусного чека сбербанка
            beforeFormatHandlerSubscription =
                PluginContext.Operations.RegisterBeforeFormatDocumentHandler(BeforeFormatDocumentHandler);
        }

        /// <summary>
        /// Only top-level elements of Markup are checked, so a bank_slip section nested inside
        /// another element stays as it is. A section is replaced only when its data attribute
        /// parses as a Guid that is a key in Slips; anything else is skipped.
        /// </summary>
        private Document BeforeFormatDocumentHandler((Guid orderGuid, Document doc) arg)
        {
            PluginContext.Log.Info("BeforeFormatDocumentHandler");
            bool changed = false;
            // замена секции на выходе в чеке заказа
            foreach (var element in arg.doc.Markup.Elements().ToList())
            {
                // With EnableOrderPrint off, every element is skipped and the method returns null.
                if (!Settings.Default.EnableOrderPrint)
                    continue;

                if (element.Name.LocalName != "section")
                {
                    continue;
                }
                if (element.Attribute("name")?.Value != "bank_slip")
                {
                    continue;
                }

                if (element.Attribute("data") == null)
                {
                    continue;
                }

                Guid guid;
                if (!Guid.TryParse(element.Attribute("data").Value, out guid))
                {
                    continue;
                }

                if (!SberbankPlugin.Slips.ContainsKey(guid))
                {
                    continue;
                }

                var slip = SberbankPlugin.Slips[guid];
                // The loop walks a copy of Elements(), so replacing this element does not end it and
                // every matching section is replaced.
                element.ReplaceWith(slip);
                changed = true;
            }

            // Null is returned when nothing was replaced; otherwise the modified arg.doc is
            // returned.
            if (!changed)
            {
                return null;
            }

            return arg.doc;
        }
    }
}
