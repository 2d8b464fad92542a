/*
 * Joins a list of category names into one comma-separated string for WPF binding. Each name is
 * found in LogReaderDataProvider.LoggingCategoryNames by value, and its key is used as the suffix
 * for CategoriesCollection.FormatCategoryNameWithSuffix. Conversion back is not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Data;

namespace Rendario.Infra.LogViewer.Classes
{
  // converts category name into full name with suffix
  public class CategoryNameConverter : IValueConverter
  {
    /// <summary>
    /// Expects a non-empty List&lt;string&gt;, because Last is read before the loop. The comma is
    /// left out for any name equal to the last one, so "A" and "B" give "A(suffix), B(suffix)" in
    /// whatever form the formatter returns.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      var sb = new System.Text.StringBuilder();
      var cats = (List<string>)value;
      string lastCat = cats.Last();
      
      foreach(string catName in cats)
      {
        // Looks each name up by value, so the matching key becomes the suffix.
        uint? suffix = LogReaderDataProvider.LoggingCategoryNames.Where(a => a.Value.Equals(catName)).Select(a => a.Key).SingleOrDefault();
        if (suffix.HasValue)
        {
          string res = CategoriesCollection.FormatCategoryNameWithSuffix(catName, suffix.Value);

          if (lastCat.Equals(catName))
            sb.AppendFormat("{0}", res);
          else
            sb.AppendFormat("{0}, ", res);
        }
      }
      return sb.ToString();
    }
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }

}
