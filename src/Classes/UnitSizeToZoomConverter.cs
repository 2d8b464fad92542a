/*
 * Maps a unit size to a logarithmic zoom value and back. 0.0993542 is about 1/10.065, so the two
 * directions invert each other: a size of 10 gives about 23.18, and 23.18 converts back to about
 * 10.
 */
using System;
using System.Linq;
using System.Windows.Data;

namespace Rendario.Infra.LogViewer.Classes
{
  // Converts from unit size to zoom value and back
  public class UnitSizeToZoomConverter : System.Windows.Data.IValueConverter
  {
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      // The value must be a positive double, since its logarithm is taken.
      var v = (double)value;
      return 10.065 * System.Math.Log(v);
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var v = (double)value;
      return System.Math.Exp(v * 0.0993542);
    }
  }
}
