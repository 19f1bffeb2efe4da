/*
 * Value converters and a template selector for XAML bindings. The converters turn a bound value
 * into a boolean (non-null, zero) or display text (a translated enum name, a general date and
 * time). Each ConvertBack throws NotSupportedException, so they work only in one-way bindings. The
 * selector picks the cell view for a list item from its Sensor type.
 */
using System.Globalization;
using HiveGateway.Extensions;
using HiveGateway.Services;
using HiveGateway.Views;
using Xamarin.Forms;

namespace HiveGateway
{
    public class NotNullConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public class IsZeroConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // True only for a boxed int equal to 0, so a long or double 0, or null, gives false.
            return value is int number && number == 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Shows an enum value as the text of its resource key: the type name, an underscore and the value name.
    /// </summary>
    public class EnumTranslator : IValueConverter
    {
        public static string Translate(Enum value)
        {
            // For SensorType.Internal the key is SensorType_Internal. An undefined value such as
            // 0x0105 formats as its number, giving SensorType_261. Translate returns the key
            // itself when no text exists for it.
            return $"{value.GetType().Name}_{value}".Translate();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are not enums pass through unchanged, so a bound string shows as it is.
            return value is Enum e ? Translate(e) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A time in the current culture's general form; nothing when there is none.
    /// </summary>
    public class DateFormatter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The as-cast yields null for null and for anything that is not a DateTime, so those
            // show as empty text. The binding's culture, not CurrentUICulture, picks the format.
            return (value as DateTime?)?.ToString("g", culture) ?? "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Each sensor in the view for its type, inside a ViewCell for the ListView.
    /// </summary>
    public class SensorTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Each template is built once per selector and the same instance is returned every time.
        /// This matters because ListView on Android accepts only a fixed set of template instances
        /// from a selector.
        /// </summary>
        private readonly DataTemplate internalTemplate = new DataTemplate(() => new ViewCell { View = new InternalSensorView() });
        private readonly DataTemplate externalTemplate = new DataTemplate(() => new ViewCell { View = new ExternalSensorView() });
        private readonly DataTemplate unknownTemplate = new DataTemplate(() => new ViewCell { View = new UnknownSensorView() });

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // A null item or an item that is not a Sensor gives a null type and falls to the
            // unknown view, as does any type other than Internal and External.
            switch ((item as Sensor)?.Type)
            {
                case SensorType.Internal: return internalTemplate;
                case SensorType.External: return externalTemplate;
                default: return unknownTemplate;
            }
        }
    }
}
