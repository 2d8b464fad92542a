/*
 * Static utilities for the log viewer: parsing time offsets and date patterns, searching the
 * visual tree, cleaning file names, generating distinct colours, measuring how much of a log file
 * holds non-zero data, and probing assemblies and native libraries. Helpers keeps shared static
 * state: a seeded Random used by CreateColors, the bannedChars and timeList tables read by
 * CreateFilename and ParseDateTimeOffset, and two cursors loaded from resources. PickBrush grows a
 * colour list owned by the caller through CreateColors, which builds each colour with HsvToRgb.
 * MathUtil holds clamping, rounding and date-pattern helpers; ValidateDate reuses ParseDate.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace Rendario.Infra.LogViewer.Classes
{
  public static class Helpers
  {
    /// <summary>
    /// The index of the unit in timeList picks the multiplier into milliseconds. A month counts as
    /// 30 days and a year as 365 days, so "2" with "hours" gives 2 * 1000 * 3600 = 7,200,000 ms.
    /// int.Parse throws on a value that is not numeric.
    /// </summary>
    public static TimeSpan ParseDateTimeOffset(string value, string time)
    {
      double totalOffset = 0;
      switch (timeList.IndexOf(time))
      {
        case 0:// Type is 'milliseconds'
          totalOffset = int.Parse(value);
          break;
        case 1:
          totalOffset = int.Parse(value) * 1000d;
          break;
        case 2:
          totalOffset = int.Parse(value) * 1000d * 60;
          break;
        case 3:
          totalOffset = int.Parse(value) * 1000d * 3600;
          break;
        case 4:
          totalOffset = int.Parse(value) * 1000d * 3600 * 24;
          break;
        case 5:
          totalOffset = int.Parse(value) * 1000d * 3600 * 24 * 30;
          break;
        case 6:
          totalOffset = int.Parse(value) * 1000d * 3600 * 24 * 365;
          break;
        // An unknown unit shows an error box and falls through with a zero offset, so callers get
        // TimeSpan.Zero rather than an exception.
        default:
          MessageBox.Show("Parsing of date time offset failed.", "Parse Error", MessageBoxButton.OK, MessageBoxImage.Hand);
          break;
      }
      return TimeSpan.FromMilliseconds(totalOffset);
    }

    // iterating though visual tree to get back the first object of the given type
    public static Visual GetDescendantByType(Visual element, Type type)
    {
      if (element == null)
      {
        return null;
      }
      // Matches the exact runtime type only; subclasses of the requested type are not returned.
      if (element.GetType() == type)
      {
        return element;
      }
      Visual foundElement = null;
      // Applies the template first so that templated children exist in the visual tree before they
      // are counted.
      if (element is FrameworkElement)
      {
        (element as FrameworkElement).ApplyTemplate();
      }
      // Depth-first, pre-order search: the first child subtree that yields a match ends the loop.
      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
      {
        Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
        foundElement = GetDescendantByType(visual, type);
        if (foundElement != null)
        {
          break;
        }
      }
      return foundElement;
    }

    //get the scroll viewer, to autoscroll the data grid
    public static DependencyObject GetScrollViewer(DependencyObject o)
    {
      // Uses "is", so derived ScrollViewer types match too. The search is depth-first and returns
      // the first one found.
      if (o is ScrollViewer)
      { return o; }

      for (int i = 0; i < VisualTreeHelper.GetChildrenCount(o); i++)
      {
        var child = VisualTreeHelper.GetChild(o, i);

        var result = GetScrollViewer(child);
        if (result == null)
        {
          continue;
        }
        else
        {
          return result;
        }
      }

      return null;
    }

    //creates filename from string
    public static string CreateFilename(string filename)
    {
      foreach (char c in System.IO.Path.GetInvalidFileNameChars())
      {
        filename = filename.Replace(c.ToString(), "");
      }
      foreach (char c in System.IO.Path.GetInvalidPathChars())
      {
        filename = filename.Replace(c.ToString(), "");
      }
      // bannedChars lists ".log" before "." so the whole extension goes; removing "." first would
      // leave "log" behind.
      foreach (string c in bannedChars)
      {
        filename = filename.Replace(c, "");
      }
      filename = string.Join("", filename.Where(x => x == '_' || char.IsLetterOrDigit(x)));
      return filename;
    }

    // picks random color
    public static Brush PickRandomBrush()
    {
      // Chooses any public static property of Brushes at random, using a new Random on each call
      // rather than the shared seeded one.
      Random rnd = new Random();
      Type brushesType = typeof(Brushes);

      PropertyInfo[] properties = brushesType.GetProperties();

      int random = rnd.Next(properties.Length);
      return (Brush)properties[random].GetValue(null, null);
    }

    // picks brush of the color at the given index, creating more colors when needed
    public static Brush PickBrush(int i, ref List<Color> colors)
    {
      if (i >= colors.Count)
        CreateColors(ref colors);
      return new SolidColorBrush(colors[i]);
    }

    // creates list of colors 
    public static void CreateColors(ref List<Color> colors)
    {
      double phi = 0.618033988749895;
      int count = colors.Count;

      while (colors.Count < count + 100)
      {
        // The hue is a random integer divided by 1000, shifted by the golden-ratio fraction and
        // wrapped into [0, 1), then scaled to degrees. Saturation 0.9 and value 0.99 keep colours
        // bright.
        double hue = rnd.Next();
        hue /= 1000;
        hue += phi;
        hue %= 1;
        Color c = HsvToRgb(hue * 360, 0.9, 0.99);
        if (!colors.Contains(c))
          colors.Add(c);
      }
    }

    // http://cs.stackexchange.com/questions/38238/algorithm-for-generationg-some-very-random-color?answertab=active#tab-top
    private static Color HsvToRgb(double h, double S, double V)
    {
      double H = h;
      while (H < 0) { H += 360; };
      while (H >= 360) { H -= 360; };
      double R, G, B;
      if (V <= 0)
      { R = G = B = 0; }
      else if (S <= 0)
      {
        R = G = B = V;
      }
      else
      {
        double hf = H / 60.0;
        int i = (int)Math.Floor(hf);
        double f = hf - i;
        double pv = V * (1 - S);
        double qv = V * (1 - S * f);
        double tv = V * (1 - S * (1 - f));
        switch (i)
        {
          // Red is the dominant color
          case 0:
            R = V;
            G = tv;
            B = pv;
            break;
          // Green is the dominant color
          case 1:
            R = qv;
            G = V;
            B = pv;
            break;
          case 2:
            R = pv;
            G = V;
            B = tv;
            break;
          // Blue is the dominant color
          case 3:
            R = pv;
            G = qv;
            B = V;
            break;
          case 4:
            R = tv;
            G = pv;
            B = V;
            break;
          // Red is the dominant color
          case 5:
            R = V;
            G = pv;
            B = qv;
            break;
          // Just in case we overshoot on our math by a little, we put these here. Since its a switch it won't slow us down at all to put these here.
          case 6:
            R = V;
            G = tv;
            B = pv;
            break;
          case -1:
            R = V;
            G = pv;
            B = qv;
            break;
          // The color is not defined
          default:
            R = G = B = V; // Just pretend its black/white
            break;
        }
      }
      return Color.FromRgb(Clamp((byte)(R * 255.0)), Clamp((byte)(G * 255.0)), Clamp((byte)(B * 255.0)));
    }
    private static byte Clamp(byte i)
    {
      if (i > 255)
        return 255;
      else
        return i;
    }

    // scroll list view
    public static void ScrollIntoView(ListView lv, int index)
    {
      if (index < 0) { return; }

      VirtualizingStackPanel host =
          (VirtualizingStackPanel)typeof(ItemsControl).InvokeMember(
          "_itemsHost",
          BindingFlags.Instance | BindingFlags.NonPublic |
          BindingFlags.GetField, null, lv, null);

      // Estimates the item's offset as a linear share of the scrollable height. With a height of
      // 500, 100 items and index 10, the estimate is 500 / 100 * 10 + 1 = 51.
      double height = host.ScrollOwner.ScrollableHeight;
      double valueToUse = ((height / lv.Items.Count) * index) + 1;

      var current = host.VerticalOffset - valueToUse;
      // Only scrolls when the estimate falls outside the current viewport, so an item already in
      // view does not move.
      if (current > host.ViewportHeight || current < 0)
      {
        host.SetVerticalOffset(Math.Round(valueToUse, 1));
      }
    }

    // returns current storage usage percentage
    public static double GetLogFileUsage(String path)
    {
      long position = 0;
      using (var fs = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      {
        long fileSize = fs.Length;
        // An empty file reports 1.
        if (fileSize == 0)
          return 1;
        long window = fileSize / 100;
        // Files under 100 bytes would give a zero window, so the whole file becomes a single
        // window.
        if (0 == window)
          window = fileSize;
        long index = fileSize - window;

        while (index >= 0)
        {
          fs.Seek(index, SeekOrigin.Begin);
          var data = new BinaryReader(fs).ReadBytes((int)window);
          for (long i = window - 1; i >= 0; --i)
          {
            if (data[i] != 0x00)
            {
              position = index + i;
              double usage = ((position / (fileSize * 1.0)) * 100);
              // Any non-zero usage below 1% is reported as 1 rather than rounded down to 0.
              if (usage > 0 && usage < 1)
                return 1;
              return Math.Round(usage, 0);
            }
          }
          index -= window;
        }
      }

      // Reached when no non-zero byte was found in the scanned windows.
      return 0;
    }

    //find element by name
    public static FrameworkElement FindByName(string name, FrameworkElement root)
    {
      Stack<FrameworkElement> tree = new Stack<FrameworkElement>();
      tree.Push(root);

      while (tree.Count > 0)
      {
        FrameworkElement current = tree.Pop();
        if (current.Name == name)
          return current;

        int count = VisualTreeHelper.GetChildrenCount(current);
        for (int i = 0; i < count; ++i)
        {
          DependencyObject child = VisualTreeHelper.GetChild(current, i);
          if (child is FrameworkElement)
            tree.Push((FrameworkElement)child);
        }
      }

      return null;
    }

    // cursores
    public static Cursor CursorGrab = new System.Windows.Input.Cursor(new MemoryStream(Properties.Resources.grab));
    public static Cursor CursorGrabbed = new System.Windows.Input.Cursor(new MemoryStream(Properties.Resources.grabbing));

    // checks if given assembly is debug assembly
    public static bool IsAssemblyDebugBuild(string filepath)
    {
      return IsAssemblyDebugBuild(Assembly.LoadFile(System.IO.Path.GetFullPath(filepath)));
    }
    private static bool IsAssemblyDebugBuild(Assembly assembly)
    {
      foreach (var attribute in assembly.GetCustomAttributes(false))
      {
        var debuggableAttribute = attribute as DebuggableAttribute;
        if (debuggableAttribute != null)
        {
          return debuggableAttribute.IsJITTrackingEnabled;
        }
      }
      return false;
    }

    [DllImport("kernel32", SetLastError = true)]
    static extern IntPtr LoadLibrary(string lpFileName);

    [DllImport("kernel32", SetLastError = true)]
    static extern bool FreeLibrary(IntPtr hModule);

    /// <summary>
    /// Reports whether the native library can be loaded, freeing the handle straight away.
    /// </summary>
    public static bool CheckLibraryAvailable(string fileName)
    {
      IntPtr handle = LoadLibrary(fileName);
      bool isLoaded = (handle != IntPtr.Zero);
      if (isLoaded)
      {
        FreeLibrary(handle);
      }
      return isLoaded;
    }

    public static string[] bannedChars = new string[]
    {
      ".log",
      " ",
      "\\",
      "/",
      ":",
      ".",
      "-",
      ";",
      ")",
      "(",
    };

    /// <summary>
    /// The order must match the cases in ParseDateTimeOffset, which use the index of the unit.
    /// </summary>
    public static List<string> timeList = new List<string>() { "milliseconds", "seconds", "minutes", "hours", "days", "months", "years" };

    static Random rnd = new Random(360);
  }

  public static class MathUtil
  {
    /// <summary>
    /// A parse failure yields 0, which is then stepped without being clamped first. For "5" with
    /// range 0..5, incrementing stays at 5.
    /// </summary>
    public static Int32 IncrementDecrementNumber(string num, Int32 minValue, Int32 maxVal, bool increment)
    {
      Int32 result = ValidateNumber(num, minValue, maxVal);

      if (increment)
        result = Math.Min(result + 1, maxVal);
      else
        result = Math.Max(result - 1, minValue);

      return result;
    }

    /// <summary>
    /// Returns 0 for text that is not a number, even when 0 lies outside the range.
    /// </summary>
    public static Int32 ValidateNumber(string newNum, int minValue, int maxValue)
    {
      int result;
      if (!int.TryParse(newNum, out result))
      {
        return 0;
      }
      return ValidateNumber(result, minValue, maxValue);
    }

    public static Int32 ValidateNumber(Int32 newNum, Int32 minValue, Int32 maxValue)
    {
      newNum = Math.Max(newNum, minValue);
      newNum = Math.Min(newNum, maxValue);
      return newNum;
    }

    ///<summary>Round given date upwards to nearest interval</summary>
    ///<param name="dt">Value to round</param>
    ///<param name="d">Interval to round to</param>
    public static DateTime RoundUp(DateTime dt, TimeSpan d)
    {
      // Integer division on ticks rounds up. A time of 10:07 with a 15-minute interval becomes
      // 10:15, and a time already on the interval stays the same.
      return new DateTime((dt.Ticks + d.Ticks - 1) / d.Ticks * d.Ticks);
    }

    /// <summary>
    /// Tries formats from coarsest to finest. start is the parsed value and end is one unit of that
    /// format later, so a yyyy-MM value covers the whole month. On failure end is MinValue and the
    /// method returns false.
    /// </summary>
    internal static bool ParseDate(string pattern, out DateTime start, out DateTime end)
    {
      if (DateTime.TryParseExact(pattern, "yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out start))
      {
        end = start.AddYears(1);
      }
      else if (DateTime.TryParseExact(pattern, "yyyy-MM", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out start))
      {
        end = start.AddMonths(1);
      }
      else if (DateTime.TryParseExact(pattern, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out start))
      {
        end = start.AddDays(1);
      }
      else if (DateTime.TryParseExact(pattern, "yyyy-MM-dd HH", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out start))
      {
        end = start.AddHours(1);
      }
      else if (DateTime.TryParseExact(pattern, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out start))
      {
        end = start.AddMinutes(1);
      }
      else if (DateTime.TryParseExact(pattern, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out start))
      {
        end = start.AddSeconds(1);
      }
      else
      {
        end = DateTime.MinValue;
        return false;
      }
      return true;
    }
    internal static bool ValidateDate(string pattern)
    {
      DateTime start, end;
      if (ParseDate(pattern, out start, out end))
        return true;
      return false;
    }
  }
}
