/*
 * Finds drive-letter paths such as C:\logs\a b.log in free text, each ending at the first
 * extension followed by whitespace, a quote or the end, and returns them with surrounding quotes
 * and spaces trimmed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Rendario.Infra.LogViewer.Classes
{
 public static class FileNameFromTextExtractor
 {
  public static List<string> GetFullFilePathFromText(string text)
  {
   List<string> ret = new List<string>();
   MatchCollection mc = Regex.Matches(text, @"(\s|""|'|)\w:\\.+?\.\w+(\s|""|'|$)", RegexOptions.IgnoreCase);
   if (mc.Count > 0)
   {
    foreach (Match match in mc)
    {
     ret.Add(match.Value.Trim(new char[] { '\'', ' ', '"' }));
    }
   }

   return ret;
  }
 }
}
