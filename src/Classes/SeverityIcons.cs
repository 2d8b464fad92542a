/*
 * Loads the severity images once from application resources, freezing them, and maps a severity
 * bit mask to one image, chosen by the highest set bit of the low four.
 */
using System.Windows;
using System.Windows.Media.Imaging;


namespace Rendario.Infra.LogViewer.Classes
{
  public static class SeverityIcons
  {
    private static BitmapImage fatalIcon;
    private static BitmapImage errorIcon;
    private static BitmapImage warningIcon;
    private static BitmapImage informationalIcon;
    private static BitmapImage emptyIcon;


    static SeverityIcons()
    {
      // Loaded first so that LoadIcon can fall back to it when a later lookup throws.
      emptyIcon = LoadIcon("EmptyImg");
      fatalIcon = LoadIcon("FatalImg");
      errorIcon = LoadIcon("ErrorImg");
      warningIcon = LoadIcon("WarningImg");
      informationalIcon = LoadIcon("InformationalImg");
    }

    private static BitmapImage LoadIcon(string severityName)
    {
      try
      {
        BitmapImage bitmap = Application.Current.TryFindResource(severityName) as BitmapImage;
        // Freezing makes the image read-only and usable from threads other than the one that
        // created it.
        if ((bitmap != null) && bitmap.CanFreeze)
        {
          bitmap.Freeze();
        }
        
        return bitmap;
      }
      catch
      { }
      return emptyIcon;
    }

    /// <summary>
    /// Bits are tested from 8 down to 1. Example: 12 (8|4) gives the fatal image, 6 gives the error
    /// image, and 0 or any value with none of the low four bits set gives the empty image.
    /// </summary>
    public static BitmapImage GetIconImage(uint severity)
    {
      if( ( severity & 8u ) == 8u )
      {
        return fatalIcon;
      }

      if( ( severity & 4u ) == 4u )
      {
        return errorIcon;
      }

      if( ( severity & 2u ) == 2u )
      {
        return warningIcon;
      }

      if( ( severity & 1u ) == 1u )
      {
        return informationalIcon;
      }

      return emptyIcon;
    }
  }
}
