/*
 * Converts between SolidColorBrush values and names for WPF binding. The static constructor
 * collects the names of Brushes' SolidColorBrush properties in alphabetical order, maps each
 * colour string to the first name that has it, and caches the brushes in BrushesList. Convert
 * returns the name when one exists and otherwise the BrushConverter string, while ConvertBack
 * parses text back into a brush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Media;

namespace Rendario.Infra.LogViewer.Classes
{
  // Converts from Brush to string representation and back
  public class MyBrushConverter : IValueConverter
  {
    static BrushConverter bc;

    static MyBrushConverter()
    {
      bc = new BrushConverter();
      var type = typeof(Brushes);
      var props = type.GetProperties(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
      var namesList = props.Where(item => item.PropertyType == typeof(SolidColorBrush)).Select(item => item.Name).OrderBy(item => item);
      brushesNames = namesList.ToList();

      map = new Dictionary<string, string>();
      foreach(string name in brushesNames)
      {
        var brush = bc.ConvertFromString(name) as SolidColorBrush;
        if (brush != null)
        {
          string brushS = brush.ToString();
          // Several names can share one colour value; because names are sorted, the alphabetically
          // first name is kept.
          if (!map.ContainsKey(brushS))
            map.Add(brushS, name);
        }
      }
      brushesList = brushesNames.Select(item => bc.ConvertFromString(item) as SolidColorBrush).ToList();
    }

    static List<SolidColorBrush> brushesList;
    public static List<SolidColorBrush> BrushesList => brushesList;

    static List<string> brushesNames;

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      SolidColorBrush sb = value as SolidColorBrush;
      string res = null;
      if (sb == null || !map.TryGetValue(sb.ToString(), out res))
        return bc.ConvertToString(value); // works for non-SolidColorBrush instances
      return res;
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      return bc.ConvertFromString(value as string);
    }

    public static string Convert(SolidColorBrush brush)
    {
      string res = null;
      if (!map.TryGetValue(brush.ToString(), out res))
        return bc.ConvertToString(brush);
      return res ?? string.Empty;
    }

    /// <summary>
    /// Null or empty text gives White instead of a parse attempt.
    /// </summary>
    public static SolidColorBrush ConvertBack(string value)
    {
      if (!string.IsNullOrEmpty(value))
        return bc.ConvertFromString(value) as SolidColorBrush;
      return Brushes.White;
    }

    static Dictionary<string, string> map;
  }
}
