/*
 * Helpers shared by the plugin. They turn the bank's cheque text into printer markup and flatten
 * an order's undeleted product items, each followed by its modifiers, into numbered position
 * lists. They also mask card numbers and map points of sale to department numbers taken from
 * plugin settings. FillDepartments rebuilds the static Departments dictionary, and GetDepartment
 * returns configured numbers only after it has run.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.SberbankPlugin.Properties;
using Resto.Front.Api.SberbankPlugin.SberbankProcessing;
using Resto.Front.Api.SberbankPlugin.TruckDiscount;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Resto.Front.Api.SberbankPlugin
{
    /// <summary>
    /// Дополнительные методы.
    /// </summary>
    public static class Methods
    {
        /// <summary>
        /// Словарь для номеров отделов (подтипов чека) для каждой станции при наличии.
        /// </summary>
        public static Dictionary<Guid, int> Departments;

        /// <summary>
        /// Splits the text on the \x01 and \x1B control characters and turns each piece into lines,
        /// with a pagecut between pieces. For example, "A\x01B" gives doc(left A, pagecut, left B).
        /// </summary>
        public static XElement GetPrintDoc(string cheque)
        {
            char[] separator = new char[] { '\x0001', '\x001B' };
            var strings = cheque.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            // The index and the piece count are passed on so that the last piece gets no pagecut.
            return new XElement("doc", strings.SelectMany((ch, n) => GetChequeAndPagecut(ch, n, strings.Length)));
        }

        /// <summary>
        /// Получение элементов для атола
        /// </summary>
        public static Item[] GetTruckItems(IOrder order)
        {
            List<Item> items = new List<Item>();
            // One counter numbers products and modifiers together, so indexes run on without gaps
            // across the whole order.
            int i = 0;
            // Only product items are taken; other items (a compound item, say) are skipped.
            foreach (var product in order.Items.OfType<IOrderProductItem>().Where(a => !a.Deleted))
            {
                // The cast happens before the multiplication, so 18.5% gives TaxRate 18000. Price
                // and Amount are kept in hundredths (12.34 becomes 1234), and Quantity is
                // truncated (1.5 becomes 1). TaxInAmount is the tax contained in ResultSum: 20% on
                // 120 gives 20*120/120 = 20, stored as 2000.
                Item ti = new Item
                {
                    Index = i++,
                    ProductIndex = product.Product.Number,
                    ProductName = product.Product.Name,
                    TaxRate = (int)(product.TaxPercent ?? 0)*1000,
                    UnitName = "шт",
                    QuantityUnitName = "шт",
                    PriceUnitName = "шт",

                    Preset = new Preset
                    {
                        Mode = 2,
                        Price = (int)(product.Price * 100),
                        Quantity = (int)(product.Amount),
                        Amount = (int)(product.ResultSum * 100),
                        TaxInAmount = (int)((product.TaxPercent ?? 0) * product.ResultSum / (100 + (product.TaxPercent ?? 0)) * 100)
                    }
                };
                items.Add(ti);
                // Each modifier follows its product, has its own index and is priced the same way.
                foreach (var modifier in product.AssignedModifiers)
                {
                    // Modifier items set UnitName to empty and leave the quantity and price unit
                    // names unset.
                    Item tim = new Item
                    {
                        Index = i++,
                        ProductIndex = modifier.Product.Number,
                        ProductName = modifier.Product.Name,
                        TaxRate = (int)(modifier.TaxPercent ?? 0) * 1000,
                        UnitName = "",

                        Preset = new Preset
                        {
                            Mode = 2,
                            Price = (int)(modifier.Price * 100),
                            Quantity = (int)(modifier.Amount),
                            Amount = (int)(modifier.ResultSum * 100),
                            TaxInAmount = (int)((modifier.TaxPercent ?? 0) * modifier.ResultSum / (100 + (modifier.TaxPercent ?? 0)) * 100)
                        }
                    };
                    items.Add(tim);
                }
            }

            return items.ToArray();
        }

        /// <summary>
        /// Positions follow the same product-then-modifier order as GetTruckItems; amounts use
        /// Cost, not ResultSum.
        /// </summary>
        public static ChequeItem[] GetCheque(IOrder order)
        {
            List<ChequeItem> items = new List<ChequeItem>();
            int i = 0;
            foreach (var product in order.Items.OfType<IOrderProductItem>().Where(a => !a.Deleted))
            {
                // Cost is passed as is, not converted to hundredths, and Amount is narrowed to
                // float.
                ChequeItem ci = new ChequeItem
                {
                    amount = product.Cost,
                    product = product.Product.Number,
                    position = (ulong)i++,
                    quantity = (float)product.Amount
                };

                items.Add(ci);
                foreach (var modifier in product.AssignedModifiers)
                {
                    ChequeItem cim = new ChequeItem
                    {
                        amount = modifier.Cost,
                        product = modifier.Product.Number,
                        position = (ulong)i++,
                        quantity = (float)modifier.Amount
                    };
                    items.Add(cim);
                }
            }

            return items.ToArray();
        }

        /// <summary>
        /// The card with its first six characters masked; a null card, or one shorter than six
        /// characters, gives the mask alone.
        /// </summary>
        public static string MaskCard(string card)
        {
            // Example: "1234567890" gives "******7890".
            return "******" + (card == null || card.Length < 6 ? "" : card.Substring(6));
        }

        /// <summary>
        /// Empty lines are dropped by the split, lines made only of whitespace become np, and every
        /// other line becomes a left element.
        /// </summary>
        private static IEnumerable<XElement> GetChequeAndPagecut(string text, int number, int count)
        {
            var strings = text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            foreach(string s in strings)
            {
                if(string.IsNullOrWhiteSpace(s))
                {
                    yield return new XElement("np");
                    continue;
                }

                yield return new XElement("left", s);
            }

            // Only pieces before the last are followed by a pagecut.
            if (number < count - 1)
            {
                yield return new XElement("pagecut");
            }
        }

        /// <summary>
        /// Сформировать словарь номеров отделов (подтипов чека) для каждой станции по пулу предоставленных номеров, указанному в плагине.
        /// </summary>
        public static void FillDepartments()
        {
            try
            {
                //номер отдела выбирается только для станции
                Departments = new Dictionary<Guid, int>();

                // Each point of sale of the host terminal is compared against each settings line
                // of the form "name|code".
                foreach (var pos in PluginContext.Operations.GetHostTerminalPointsOfSale())
                {
                    foreach(var depLine in Settings.Default.Departments)
                    {
                        // Only the name is trimmed before matching. For example, "Bar | 3" matches
                        // a point of sale named "Bar" with code 3, since int.Parse accepts
                        // surrounding spaces.
                        string departmentName = depLine.Split('|')[0];
                        int departmentCode = int.Parse(depLine.Split('|')[1]);
                        if(pos.Name == departmentName.Trim())
                        {
                            PluginContext.Log.InfoFormat("DepName {0} DepCode {1}", departmentName, departmentCode);
                            // A second match for the same point of sale makes Add throw. A line
                            // without '|' or with a non-numeric code also throws. In both cases
                            // the catch logs the error and keeps the entries added so far.
                            Departments.Add(pos.Id, departmentCode);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
            }
        }

        /// <summary>
        /// Получить для pos-терминала номер отдела (подтипа чека) или null, если параметр UseDepartments установлен как false
        /// </summary>
        /// <param name="pos">pos-терминал</param>
        public static int? GetDepartment(this IPointOfSale pos)
        {
            // When the setting is off, no department is chosen and the result is null.
            if (!Settings.Default.UseDepartments)
                return null;
            PluginContext.Log.InfoFormat("Pos {0}", pos.Name);
            int? res = null;
            // A point of sale with no entry, or a call made before FillDepartments, gets 255.
            if (Departments != null && Departments.ContainsKey(pos.Id))
            {
                res = Departments[pos.Id];
            }
            else
            {
                res = 255;
            }
            PluginContext.Log.Info("Selected department is " + res);
            return res;
        }
    }
}
