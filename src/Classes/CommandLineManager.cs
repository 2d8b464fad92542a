/*
 * Turns command-line arguments into two results: the log files to open, and a starting filter for
 * the viewer. InitStartingFilter parses the option tokens into process IDs, per-severity category
 * masks, originators and include/exclude text, and keeps them on the instance. CreateFilter then
 * combines that state with the process and originator maps it is given to build a SimpleLogFilter.
 * It must therefore run on an instance made by InitStartingFilter, because the constructor leaves
 * those properties null. ProcessFilesToOpen works separately on the same arguments, expanding
 * files, folders and wildcard patterns into full paths.
 */
using Rendario.Infra.LogReader;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Infra.LogViewer.Classes
{
 public class CommandLineManager
 {

  /// <summary>
  /// Filled from every -include= argument split on ';'; CreateFilter reads only the first entry, so
  /// text containing ';' is cut at it.
  /// </summary>
  public List<string> IncludeData { get; set; }
  public List<string> ExcludeData { get; set; }
  /// <summary>
  /// Process IDs from -proc=; entries that do not parse as uint are dropped, and CreateFilter adds
  /// no process filter when the set is empty.
  /// </summary>
  public HashSet<uint> ProcIDs { get; set; }
  /// <summary>
  /// Names from -origin= with duplicates removed; CreateFilter adds no originator filter when the
  /// set is empty.
  /// </summary>
  public HashSet<string> Originators { get; set; }

  /// <summary>
  /// Maps each severity bit (8, 4, 2, 1) to the category mask copied into both severity filters; a
  /// severity not chosen with -severity gets mask 0.
  /// </summary>
  public Dictionary<uint, uint> Severities { get; private set; }

  public CommandLineManager()
  {
   Severities = new Dictionary<uint, uint>();
  }

  /// <summary>
  /// Collects every argument that does not start with token and splits each on ';', so
  /// "a.log;b.log" yields two entries and "a;;b" yields an empty one between them.
  /// </summary>
  private static List<string> ExtractDataWithoutToken(string[] args, string token)
  {
   List<string> list = new List<string>();
   var filteredArgs = args.Where(o => !o.StartsWith(token));
   foreach (string arg in filteredArgs)
   {
    string[] split = arg.Split(';');
    list.AddRange(split);
   }
   return list;
  }

  /// <summary>
  /// For each argument starting with token, removes the token and splits the rest on ';'; repeated
  /// tokens add up in order, and "-proc=" alone yields one empty string.
  /// </summary>
  private static List<string> ExtractDataForToken(string[] args, string token)
  {
   List<string> list = new List<string>();

   var matchingArgs = args.Where(o => o.StartsWith(token));

   foreach (string arg in matchingArgs)
   {
    string strippedArg = arg.Substring(token.Length, arg.Length - token.Length);
    string[] split = strippedArg.Split(';');
    list.AddRange(split);
   }
   return list;
  }

  /// <summary>
  /// Unions the originator sets of all message types, skipping null sets, into a new set, so the
  /// sets in the map are not modified.
  /// </summary>
  private static HashSet<string> JoinOriginators(Dictionary<MessageType, HashSet<string>> map)
  {
   var hashSets =
    from item in map
    where item.Value != null
    select item.Value;

   var res = new HashSet<string>();
   foreach (var hashSet in hashSets)
   {
    res.UnionWith(hashSet);
   }

   return res;
  }

  /// <summary>
  /// Unions the pairs of all message types, skipping null sets, then keeps only Item1, so pairs
  /// sharing an Item1 collapse: {(5,1),(5,2),(7,1)} gives {5,7}.
  /// </summary>
  private static HashSet<uint> JoinProcessIDs(Dictionary<MessageType, HashSet<Tuple<uint, uint>>> map)
  {
   var hashSets =
    from item in map
    where item.Value != null
    select item.Value;

   var res = new HashSet<Tuple<uint, uint>>();
   foreach (var hashSet in hashSets)
   {
    res.UnionWith(hashSet);
   }

   return new HashSet<uint>(res.Select(o=> o.Item1));
  }

  
  /// <summary>
  /// Exact, case-sensitive match; each known name has its own bit, and anything else returns 0,
  /// which InitStartingFilter skips.
  /// </summary>
  private static uint GetValueFromSeverityName(string severity)
  {
   if ("Fatal" == severity)
   {
    return 8u;
   }
   if ("Error" == severity)
   {
    return 4u;
   }
   if ("Warning" == severity)
   {
    return 2u;
   }
   if ("Informational" == severity)
   {
    return 1u;
   }
   return 0;
  }

  /// <summary>
  /// The four severity bits, used to give every severity an entry in Severities.
  /// </summary>
  private static uint[] GetAllSeverities()
  {
   return new uint[] 
   {
    8u,
    4u,
    2u,
    1u
   };
  }

  /// <summary>
  /// Expands arguments in three passes and returns full paths without duplicates: existing files
  /// named without wildcards, every *.log file below an existing folder, and wildcard patterns
  /// searched in one folder. An argument matching none of these adds nothing.
  /// </summary>
  private static List<string> ProcessFilesToOpenInternal(List<string> args)
  {
   List<string> list = new List<string>(args.Count);

   char[] anyOfPattern = new char[] { '*', '?' };
   char[] pathSeperators = new char[] { '\\', '/' };

   // Enumerates from the folder made absolute, so results are full paths; AttributesToSkip = 0
   // keeps hidden and system files that the default options leave out, and an exception while
   // starting the enumeration yields an empty sequence.
   Func<string, string, System.IO.SearchOption, IEnumerable<string>> DirectoryFilesSelector = 
    (dirname, pattern, searchOption) =>
    {
     try
     {
      // as with searchOption, but an inaccessible subfolder is skipped instead of ending the enumeration
      return System.IO.Directory.EnumerateFiles(System.IO.Path.GetFullPath(dirname), pattern, new System.IO.EnumerationOptions
       { RecurseSubdirectories = searchOption == System.IO.SearchOption.AllDirectories, MatchType = System.IO.MatchType.Win32, AttributesToSkip = 0 });
     }
     catch
     {
      return Enumerable.Empty<string>();
     }
    };

   
   // Wildcard characters are rejected before the existence check, so a pattern is handled only by
   // the wildcard loop below.
   Func<string, bool> IsFileFullPathValid = 
    (fname) => ((fname.IndexOfAny(anyOfPattern) == -1) && System.IO.File.Exists(fname));

   var filesCollection = args.Where(IsFileFullPathValid);
   list.AddRange(filesCollection.Select(item => System.IO.Path.GetFullPath(item)));

   Func<string, bool> IsDirFullPathValid =
    (dirname) => {
     return (dirname.IndexOfAny(anyOfPattern) == -1) && System.IO.Directory.Exists(dirname);
    };

   var directoriesCollection = args.Where(IsDirFullPathValid);
   list.AddRange(
    directoriesCollection.SelectMany(dir => DirectoryFilesSelector(dir, "*.log", System.IO.SearchOption.AllDirectories)));

   // Process cases of "cV*.log"
   foreach (string item in args)
   {
    int index = item.IndexOfAny(anyOfPattern);
    if ( index != -1 )
    {
     try
     {
      // The pattern starts at the first wildcard: "logs\cV*.log" gives pattern "*.log" and path
      // "logs\cV", and the step below moves "cV" into the pattern, giving folder "logs\" and
      // pattern "cV*.log".
      string searchPattern = item.Substring(index);
      string pathName = item.Substring(0, index);
      // A pattern with no folder part, such as "*.log", is searched in the current directory.
      if (string.IsNullOrWhiteSpace(pathName) )
      {
       pathName = System.IO.Directory.GetCurrentDirectory();
      }
      else
      {
       var lastSeparatorIndex = pathName.LastIndexOfAny(pathSeperators);
       // Only a separator before the last character splits the name; a path already ending in a
       // separator is used as the folder unchanged.
       if ((lastSeparatorIndex > -1) && (lastSeparatorIndex < (pathName.Length - 1)))
       {
        searchPattern = pathName.Substring(lastSeparatorIndex + 1)  +  searchPattern;
        pathName = pathName.Substring(0, lastSeparatorIndex  + 1);
       }
      }

      // A folder that does not exist adds nothing, and unlike the folder pass this search is not
      // recursive.
      if (System.IO.Directory.Exists(pathName))
      {
       list.AddRange(DirectoryFilesSelector(pathName, searchPattern, System.IO.SearchOption.TopDirectoryOnly));
      }
     }
     catch { }
    }
   }

   // Distinct compares the full paths as exact strings, so a file reached both through a folder
   // and through a wildcard appears once.
   return list.Distinct().ToList();
  }

  /// <summary>
  /// Anything not starting with '-' counts as an include, whether it has a '+' prefix or no prefix.
  /// </summary>
  private static bool IsInclude(string input)
  {
   return !input.StartsWith("-");
  }

  /// <summary>
  /// Removes one leading '-' or '+', so "-CAT_STARTUP" becomes "CAT_STARTUP".
  /// </summary>
  private static string StripInclude(string input)
  {
   if (input.StartsWith("-") || input.StartsWith("+"))
   {
    return input.Substring(1);
   }
   return input;
  }

  /// <summary>
  /// Removes a case-sensitive "RegEx:" prefix of 6 characters.
  /// </summary>
  private static string StripRegEx(string input)
  {
   if (input.StartsWith("RegEx:"))
   {
    return input.Substring(6);
   }
   return input;
  }



   /// <summary>
   /// Each part is applied to both the Logging and the Infra variants of the process, originator
   /// and severity filters; parts left empty on the command line are not applied.
   /// </summary>
   public SimpleLogFilter CreateFilter(
    Dictionary<MessageType, HashSet<string>> originatorsMap,
    Dictionary<MessageType, HashSet<Tuple<uint, uint>>> procMap)
   {
    SimpleLogFilter filter = new SimpleLogFilter();

    if (ProcIDs.Count > 0)
    {
     // The set handed on is every process ID known from procMap except the requested ones; for
     // known IDs {100,200,300} and -proc=200;999 it is {100,300}, and 999 plays no part.
     HashSet<uint> inverseProcIdsSet = JoinProcessIDs(procMap);
     inverseProcIdsSet.UnionWith(ProcIDs);
     inverseProcIdsSet.ExceptWith(ProcIDs);

     filter.LoggingProcessThreadFilter.AddProcessIDs(inverseProcIdsSet);
     filter.InfraProcessThreadFilter.AddProcessIDs(inverseProcIdsSet);
    }

    if (Originators.Count > 0)
    {
     // As with process IDs, the set handed on is every originator known from originatorsMap except
     // those given with -origin=.
     HashSet<string> inverseOriginatorsSet = JoinOriginators(originatorsMap);
     inverseOriginatorsSet.UnionWith(Originators);
     inverseOriginatorsSet.ExceptWith(Originators);

     filter.LoggingOriginatorFilter.Add(inverseOriginatorsSet);
     filter.InfraOriginatorFilter.Add(inverseOriginatorsSet);
    }

    // Each key overwrites the filter's mask for that severity.
    foreach (uint key in Severities.Keys)
    {
     filter.LoggingSeverityCategoryFilter[key] = Severities[key];
     filter.InfraSeverityCategoryFilter[key] = Severities[key];
    }


    string includeString = String.Empty;
    string excludeString = String.Empty;
    bool isRegEx = false;

    // we use only the first options for exclude and include
    if (IncludeData.Count > 0)
    {


     includeString = IncludeData[0];
    }
    if (ExcludeData.Count > 0)
    {
     excludeString = ExcludeData[0];
    }

    // A RegEx: prefix on either text switches both to regular expressions, so -include=RegEx:^Conn
    // -exclude=timeout treats "timeout" as a pattern too.
    if (includeString.StartsWith("RegEx:") || excludeString.StartsWith("RegEx:"))
    {
     isRegEx = true;
    }

    excludeString = StripRegEx(excludeString);
    includeString = StripRegEx(includeString);

    // Each branch ANDs the new text filter onto the existing ApplicationMsgFilter instead of
    // replacing it; when both texts are empty, it is left as it was.
    if (String.IsNullOrEmpty(includeString) && !String.IsNullOrEmpty(excludeString))
    {
     MessageTextFilter exclude = new MessageTextFilter(excludeString, false, isRegEx, FilterType.notFilter);
     filter.ApplicationMsgFilter = new BinaryExpression(
      filter.ApplicationMsgFilter, BinaryOperator.BinaryAnd, exclude);

    }
    else if (String.IsNullOrEmpty(excludeString) && !String.IsNullOrEmpty(includeString))
    {
     MessageTextFilter include = new MessageTextFilter(includeString, false, isRegEx);
     filter.ApplicationMsgFilter = new BinaryExpression(
      filter.ApplicationMsgFilter, BinaryOperator.BinaryAnd, include);
    }
    else
    if (!String.IsNullOrEmpty(excludeString) && !String.IsNullOrEmpty(includeString))
    {
     MessageTextFilter exclude = new MessageTextFilter(excludeString, false, isRegEx, FilterType.notFilter);
     MessageTextFilter include = new MessageTextFilter(includeString, false, isRegEx);

     filter.ApplicationMsgFilter = new BinaryExpression(
       filter.ApplicationMsgFilter,
       BinaryOperator.BinaryAnd,
       new BinaryExpression(include, BinaryOperator.BinaryAnd, exclude));
    }

    return filter;
   }

   

   /// <summary>
   /// Files come from positional arguments (those not starting with '-') and from -files= values,
   /// each split on ';', before expansion.
   /// </summary>
   public static List<string> ProcessFilesToOpen(string[] args)
   {
    string token = "-";
    List<string> list = ExtractDataWithoutToken(args, token);

    token = "-files=";
    list.AddRange(ExtractDataForToken(args, token));

    return ProcessFilesToOpenInternal(list);
   }

  
  /// <summary>
  /// Parses all option tokens into a new instance; arguments with no matching token are ignored
  /// here.
  /// </summary>
  public static CommandLineManager InitStartingFilter(string[] args)
  {
   CommandLineManager manager = new CommandLineManager();
   {
    const string token = "-proc=";

    List<string> dataList = ExtractDataForToken(args, token);

    HashSet<uint> procIDSet = new HashSet<uint>();

    foreach (var item in dataList)
    {
     try
     {
      // uint.Parse fails on negatives, text and empty entries, and such entries are skipped.
      uint procID = uint.Parse(item);
      procIDSet.Add(procID);
     }
     catch (Exception)
     {
      continue;
     }
    }

    manager.ProcIDs = procIDSet;
   }


   // 1. process severity
   List<uint> severitiesList = new List<uint>();
   {
    const string token = "-severity=";
    List<string> customSeverityNames = ExtractDataForToken(args, token);
    foreach (var sev in customSeverityNames)
    {


     uint value = GetValueFromSeverityName(sev);
     if (value != 0)
     {
      severitiesList.Add(value);
     }
    }

    // Once any severity is named, all four start at 0 and only the named ones get categories
    // below. With none named, every severity gets the CAT_ALL mask and -cat has no effect, because
    // the loops below run over severitiesList.
    if (severitiesList.Count > 0)
    {
     foreach (uint sev in GetAllSeverities())
     {
      manager.Severities[sev] = 0;
     }
    }
    else
    {
     foreach (uint sev in GetAllSeverities())
     {
      manager.Severities[sev] = CategoriesCollection.GetIDByName("CAT_ALL");
     }
    }
   }

   
   // 2. Process custom categories if exist
   const string categoriesToken = "-cat=";
   List<string> categoriesList = ExtractDataForToken(args, categoriesToken);
   // without -cat the chosen severities show all their categories
   if (categoriesList.Count == 0)
   {
    categoriesList.Add("CAT_ALL");
   }

   // Example: -severity=Error -cat=CAT_ALL;-CAT_STARTUP sets the Error mask to the CAT_ALL ID
   // here, and the next pass clears the CAT_STARTUP bits. A category whose lookup throws is
   // skipped.
   foreach (uint sev in severitiesList)
   {
    // only included (starting with + or nothing) are processed first
    // so user make specify -cat=-CAT_ALL +CAT_Flow. The first to be processed will
    // be included and than the second will exclude the category
    foreach (var item in categoriesList)
    {
     try
     {
      bool include = IsInclude(item);
      uint category = CategoriesCollection.GetIDByName(StripInclude(item));
      if (include)
      {
       manager.Severities[sev] |= category;
      }
     }
     catch (System.Exception)
     {
      continue;
     }
    }
   }


   // Second pass: excludes clear their bits only after all includes are set, so their position in
   // -cat does not matter.
   foreach (uint sev in severitiesList)
   {
    foreach (var item in categoriesList)
    {
     try
     {
      bool include = IsInclude(item);
      uint category = CategoriesCollection.GetIDByName(StripInclude(item));
      if (!include)
      {
       manager.Severities[sev] = manager.Severities[sev] & ~category;
      }
     }
     catch (System.Exception)
     {
      continue;
     }
    }
   }
   

   {
    const string originsToken = "-origin=";
    // Duplicate names collapse in the set; "-origin=" alone adds an empty name.
    HashSet<string> origins = new HashSet<string>(ExtractDataForToken(args, originsToken));
    manager.Originators = origins;
   }
   
   {
    const string includeToken = "-include=";
    manager.IncludeData = ExtractDataForToken(args, includeToken);
   }

   {
    const string excludeToken = "-exclude=";
    manager.ExcludeData = ExtractDataForToken(args, excludeToken);
   }

   return manager;
  }
   
  /// <summary>
  /// Returns false without any UI unless an argument is exactly -?, /? or -help; otherwise it shows
  /// the usage text in a modal message box and returns true once the box is closed.
  /// </summary>
  public static bool CheckHelpRequest(string[] args)
  {
   if (!args.Any(arg => arg == "-?" || arg == "/?" || arg == "-help"))
   {
    return false;
   }

   System.Windows.MessageBox.Show(
    "LogViewer [files, folders and wildcards...] [options]\n\n" +
    "file.log, folder (all *.log files below it), logs\\cV*.log (a wildcard), -files=a.log;b.log\n   the files to open\n" +
    "-proc=1200;1300\n   show only these process IDs\n" +
    "-severity=Fatal;Error;Warning;Informational with -cat=CAT_ALL;-CAT_STARTUP;+CAT_PROCESS\n   show only these severities, in these categories (a leading - excludes, + or nothing includes)\n" +
    "-origin=Name1;Name2\n   show only these originators\n" +
    "-include=text, -exclude=text\n   show only application messages that contain, or do not contain, the text (case-insensitive; RegEx:pattern makes it a regular expression)\n" +
    "-?, /?, -help\n   show this help",
    "LogViewer command line", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
   return true;
  }


 }
}
