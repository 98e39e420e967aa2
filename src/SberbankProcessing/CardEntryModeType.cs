/*
 * Lists the codes a terminal reports for how a card was read, each as a string constant with a
 * Russian description. It maps a code back to its constant name and description by reflection. R
 * and E share the same description.
 */
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Resto.Front.Api.SberbankPlugin.SberbankProcessing
{
    /// <summary>
    /// Способ считывания карты.
    /// </summary>
    public static class CardEntryModeType
    {
        ///<summary>Считана магнитная полоса</summary>
        [Description("Считана магнитная полоса")]
        public const string D = "68";
        ///<summary>Ручной ввод номера карты</summary>
        [Description("Ручной ввод номера карты")]
        public const string M = "77";
        ///<summary>Считан чипа</summary>
        [Description("Считан чипа")]
        public const string C = "67";
        ///<summary>Карта считана в режиме Fallback</summary>
        [Description("Карта считана в режиме Fallback")]
        public const string F = "70";
        ///<summary>Карта считана бесконтактно</summary>
        [Description("Карта считана бесконтактно")]
        public const string R = "82";
        ///<summary>Карта считана бесконтактно</summary>
        [Description("Карта считана бесконтактно")]
        public const string E = "69";
        ///<summary>Вместо карты использован идентификатор</summary>
        [Description("Вместо карты использован идентификатор")]
        public const string I = "73";
        ///<summary>Использован SberPay QR код</summary>
        [Description("Использован SberPay QR код")]
        public const string Q = "81";
        ///<summary>Использован SBP QR код</summary>
        [Description("Использован SBP QR код")]
        public const string B = "66";
        ///<summary>Биометрическая операция</summary>
        [Description("Биометрическая операция")]
        public const string P = "80";
        ///<summary>Операция кредитования или рассрочки</summary>
        [Description("Операция кредитования или рассрочки")]
        public const string L = "76";

        /// <summary>
        /// Searches the public static fields for one whose constant value equals cardEntryMode and
        /// returns its name and Description text, so "82" gives ("R", "Карта считана
        /// бесконтактно"). A null or unknown code matches no field and yields (null, null).
        /// </summary>
        public static (string, string) GetDescription(string cardEntryMode)
        {
            // For these const string fields, the raw constant value and GetValue(null) give the
            // same string, so either test finds the same field.
            var field = typeof(CardEntryModeType).GetFields().FirstOrDefault(x => x.GetRawConstantValue().ToString() == cardEntryMode ||
                                                                                  x.GetValue(null).ToString() == cardEntryMode);

            if (field == null)
            {
                return (null, null);
            }

            // Every field here carries a Description attribute. A field added without one would
            // make GetCustomAttribute return null and this line throw.
            return (field.Name,field.GetCustomAttribute<DescriptionAttribute>().Description);
        }
    }
}
