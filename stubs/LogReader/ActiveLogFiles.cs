/*
 * Stand-in for the absent LogReaderAPI.NET assembly (Rendario.Infra.LogReader), written from its
 * callers in the viewer. "Online" logs are the *.log files in the folder named by the
 * environment variable LOGREADER_ACTIVE_DIR; there are none when it is unset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Rendario.Infra.LogReader
{
    public static class ActiveLogFiles
    {
        internal const string FolderVariable = "LOGREADER_ACTIVE_DIR";

        /// <summary>Full paths, sorted; empty if the variable is unset or the folder is missing.</summary>
        public static List<string> GetActiveFiles()
        {
            string folder = Environment.GetEnvironmentVariable(FolderVariable);
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            {
                return new List<string>();
            }

            try
            {
                return Directory.GetFiles(Path.GetFullPath(folder), "*.log")
                    .Where(path => path.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(path => path, StringComparer.Ordinal)
                    .ToList();
            }
            catch (IOException)
            {
                return new List<string>();
            }
            catch (UnauthorizedAccessException)
            {
                return new List<string>();
            }
        }
    }
}
