using System.Globalization;
using System.Resources;
using HiveGateway.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HiveGateway.Extensions
{
    [ContentProperty(nameof(Key))]
    public class TranslateExtension : IMarkupExtension
    {
        public string Key { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return Key.Translate();
        }
    }

    public static class TranslationExtensions
    {
        private static readonly ResourceManager Resources = new ResourceManager("HiveGateway.Resources.AppResources", typeof(TranslationExtensions).Assembly);

        /// <summary>
        /// The text for the key in the current UI culture; the key itself when none is found.
        /// </summary>
        public static string Translate(this string key)
        {
            return Resources.GetString(key, CultureInfo.CurrentUICulture) ?? key;
        }

        /// <summary>
        /// The translated name, or the class and type bytes in hex for a type the app doesn't know.
        /// </summary>
        public static string ToDisplayString(this SensorType type)
        {
            return Enum.IsDefined(typeof(SensorType), type) ? EnumTranslator.Translate(type) : ((ushort)type).ToString("X4");
        }
    }
}
