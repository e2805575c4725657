using Xamarin.Forms;

namespace FirmwareManager
{
    /// <summary>
    /// Convert a bool into its inverse, and a list into whether it is null or empty
    /// </summary>
    public class BoolInverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is System.Collections.ICollection list ? list.Count == 0 : !(value is bool b && b);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Convert a Busy progress double into a bool IsNaN
    /// </summary>
    public class IsNaN : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return System.Double.IsNaN((double)value);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Convert a Busy progress double into a bool IsntNaN
    /// </summary>
    public class IsntNaN : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (double)value >= 0;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Convert a Is Authenicated into a Text for UI
    /// </summary>
    public class Authenticated : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return (bool)value ? "Authenticated" : "Not authenicated";
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }

    /// <summary>
    /// Convert a BluetoothAddress to a string
    /// </summary>
    public class BluetoothAddress : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value == null ? string.Empty : (value as InTheHand.Net.BluetoothAddress).ToString();
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
