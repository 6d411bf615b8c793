using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ralnono.Assistant
{
    /// <summary>
    /// Remembers which files the watched folder has been observed to hold, and reports a file as ready only
    /// once its size and modification time hold across two passes and it has not already been confirmed.
    /// That keeps a file that is still being written from being handed to import.
    /// </summary>
    internal sealed class FolderInbox
    {
        private readonly Dictionary<string, Tuple<long, DateTime>> observed =
            new Dictionary<string, Tuple<long, DateTime>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Tuple<long, DateTime>> confirmed =
            new Dictionary<string, Tuple<long, DateTime>>(StringComparer.OrdinalIgnoreCase);

        public string Path { get; private set; }

        /// <summary>
        /// Clears both maps, so every file in the new folder must settle again before it is
        /// reported.
        /// </summary>
        public void Reset(string path)
        {
            Path = path;
            observed.Clear();
            confirmed.Clear();
        }

        /// <summary>Re-reads the folder and returns the files stable enough to import, in no particular order.</summary>
        public List<KeyValuePair<string, Tuple<long, DateTime>>> Scan(IEnumerable<string> files)
        {
            var current = new Dictionary<string, Tuple<long, DateTime>>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in files)
            {
                try
                {
                    var info = new FileInfo(path);
                    // Empty files are never tracked, since a file just created may not have
                    // content yet.
                    if (!info.Exists || info.Length <= 0) continue;
                    current[path] = Tuple.Create(info.Length, info.LastWriteTimeUtc);
                }
                catch (FileNotFoundException) { /* gone between listing and reading */ }
            }

            // Ready means the same size and write time as the previous pass, so a file needs two
            // scans before it can be reported; a confirmed file is skipped only while its size and
            // time still equal what was confirmed, so a rewrite reappears.
            var ready = current.Where(file => Matches(observed, file) && !Matches(confirmed, file)).ToList();

            // Confirmations for files missing from this pass are dropped, so a file removed and
            // later restored is reported again.
            foreach (var path in confirmed.Keys.Where(path => !current.ContainsKey(path)).ToArray())
                confirmed.Remove(path);

            // Only this pass is kept, so a file missing once must be stable across two new scans.
            observed.Clear();
            foreach (var file in current) observed.Add(file.Key, file.Value);

            return ready;
        }

        private static bool Matches(Dictionary<string, Tuple<long, DateTime>> map, KeyValuePair<string, Tuple<long, DateTime>> file)
        {
            Tuple<long, DateTime> seen;
            return map.TryGetValue(file.Key, out seen) && seen.Equals(file.Value);
        }

        public void Confirm(KeyValuePair<string, Tuple<long, DateTime>> file)
        {
            confirmed[file.Key] = file.Value;
        }
    }
}
