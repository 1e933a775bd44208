using System;
using System.Globalization;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Data;

namespace ObveRio.ViewModel.Converter
{
    /// <summary>
    /// Collapsed when the value is a positive int. Zero, negative and non-int values give Visible.
    /// </summary>
    class ComboCountVisbilityConverte : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Visibility visibility = Visibility.Visible;
            if (value is int)
            {
                if ((int)value > 0)
                {
                    visibility = Visibility.Collapsed;
                }
                else
                {
                    visibility = Visibility.Visible;
                }
            }
            return visibility;
        }

        /// <summary>
        /// These converters are one-way only, and a two-way binding will throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Visible only when the value is null, which is the inverse of ObjectVisbilityConverte.
    /// </summary>
    class ReverseObjectVisbilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value == null) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    class ObjectVisbilityConverte : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value == null) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// A bool passes through unchanged. Any other non-null value gives true, and null gives false.
    /// </summary>
    class ButtonEnableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                if ((bool)value)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return (value != null) ? true : false;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// True when the value's string form equals the parameter, so an enum value Done with parameter
    /// "Done" gives true. A null value compares as the empty string. The parameter must be
    /// non-null.
    /// </summary>
    class StateMachineEnableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string val = (value != null) ? value.ToString() : string.Empty;
            string param = parameter.ToString();

            return (val == param) ? true : false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

}
