/*
 * Turns an enum value into true when it equals the member named by the converter parameter, and
 * turns true back into that member, so several boolean controls can each stand for one enum value.
 */
using System;
using System.Windows.Data;

namespace MGConfig.Util
{
    class EnumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string paramString = parameter as string;

            if (paramString == null)
            {
                return Binding.DoNothing;
            }

            if (Enum.IsDefined(value.GetType(), value) == false)
            {
                return Binding.DoNothing;
            }

            return Enum.Parse(value.GetType(), paramString).Equals(value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string paramString = parameter as string;

            // A false value is ignored, so clearing one option never writes back; only the option
            // becoming true sets the enum.
            if ((bool)value == false)
            {
                return Binding.DoNothing;
            }

            if (paramString == null)
            {
                return Binding.DoNothing;
            }

            return Enum.Parse(targetType, paramString);
        }
    }
}
