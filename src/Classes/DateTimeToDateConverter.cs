using System;
using System.Windows.Data;

namespace Rendario.Infra.LogViewer.Classes
{
  // Converts a date and time to its date only (for the date picker)
  public class DateTimeToDateConverter : System.Windows.Data.IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      return ((DateTime)value).Date;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      return value;
    }
  }
}
