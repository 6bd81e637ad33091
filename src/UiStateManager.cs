/*
 * Remembers whether each named expander is open, in a small text file of key=value lines. Every
 * get rereads the file. Every set reads the file, changes one entry and rewrites the whole file,
 * so no state is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DWGExporter
{
    internal static class UiStateManager
    {
        public static string StateFilePath => LocalDataPaths.UiStateFile;

        public static bool GetExpanderState(string key, bool defaultExpanded)
        {
            return ReadStates().TryGetValue(key, out var expanded) ? expanded : defaultExpanded;
        }

        public static void SetExpanderState(string key, bool expanded)
        {
            var states = ReadStates();
            states[key] = expanded;
            Directory.CreateDirectory(LocalDataPaths.Root);
            // Unlike reading, a write failure here is not caught and reaches the caller.
            File.WriteAllLines(StateFilePath, states.Select(state => state.Key + "=" + state.Value));
        }

        private static Dictionary<string, bool> ReadStates()
        {
            // Ordinal comparison makes keys case-sensitive, so "Main" and "main" are separate
            // expanders.
            var states = new Dictionary<string, bool>(StringComparer.Ordinal);
            try
            {
                foreach (var line in File.ReadAllLines(StateFilePath))
                {
                    // One "key=True" line per expander. A line that does not read so is skipped.
                    var separatorIndex = line.LastIndexOf('=');
                    // An index of 0 would mean an empty key, so that line is skipped.
                    // bool.TryParse ignores case, and a later line with the same key overrides an
                    // earlier one.
                    if (separatorIndex > 0 && bool.TryParse(line.Substring(separatorIndex + 1), out var expanded))
                    {
                        states[line.Substring(0, separatorIndex)] = expanded;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A missing or unreadable file leaves every expander at its default.
            }

            return states;
        }
    }
}
