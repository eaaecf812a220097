using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace RestaurantManager.Helpers
{
    /// <summary>
    /// Цвет срока годности: истёк — красный, осталось три дня или меньше — оранжевый, иначе
    /// (или без даты) — кисть из ConverterParameter.
    /// </summary>
    public class ExpiryDateToColorConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is DateTime expiry)
            {
                if (expiry.Date < DateTime.Today) return Brushes.Red;
                if (expiry.Date <= DateTime.Today.AddDays(3)) return Brushes.Orange;
            }
            return parameter;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
