/*
 * Resolves a window title to a recently used file path by searching Windows jump list files
 * (*.automaticDestinations-ms in the user's Recent\AutomaticDestinations folder).
 * GetRecentFilePathDocument is the entry point. Under a lock, it looks up by process id the app id
 * of that process's last match, searches only that app's jump list first, and falls back to
 * refreshing and searching every jump list. Parsed jump lists are kept per app id and reloaded
 * only when their file's write time moves forward. SetIsEnabled(true) performs a one-time
 * code-page encoding registration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    public class JumpListRecentFileRetriever
    {
        /// <summary>
        /// Seven days: jump list files written before midnight today minus this are skipped during
        /// scans, and cached destinations older than it are evicted.
        /// </summary>
        private readonly TimeSpan maxItemAge;
        /// <summary>
        /// Seven hours: a matching entry whose LastModified is older than now minus this is
        /// rejected.
        /// </summary>
        private readonly TimeSpan maxAutoDestAge;
        /// <summary>
        /// App ids (file names without extension) whose jump list files are skipped during folder
        /// scans.
        /// </summary>
        private readonly string[] dlls;
        /// <summary>
        /// Parsed jump lists keyed by app id, each paired with the file write time it was loaded
        /// from; it is only read or changed inside lockObj.
        /// </summary>
        private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _automaticDestinations;
        /// <summary>
        /// Maps a process id hash to the app id of its last successful match; it is built with a
        /// 10-item limit and a one-hour maximum age.
        /// </summary>
        private readonly LruCache<int, string> lruCache;
        private readonly object lockObj = new();
        private bool isInitialized;

        public JumpListRecentFileRetriever()
        {
            maxItemAge = TimeSpan.FromDays(7);
            maxAutoDestAge = TimeSpan.FromHours(7);
            dlls =
            [
                "kernel32.dll",
                "kernelbase.dll"
            ];

            _automaticDestinations = [];

            lruCache = new LruCache<int, string>(
                maxItems: 10,
                maximumAge: TimeSpan.FromHours(1));
        }

        public bool IsEnabled { get; private set; }

        public void SetIsEnabled(bool enabled)
        {
            IsEnabled = enabled;
            if (enabled)
                Init();
        }

        // JumpListsRead: the jump lists could be read, so the answer may be cached (a missing path then counts as a retry).
        public (string? Path, bool JumpListsRead) GetRecentFilePathDocument(string title, int processId)
        {
            try
            {
                lock (lockObj)
                {
                    // Int32.GetHashCode returns the value itself, so process 1234 is keyed as
                    // 1234.
                    var hashCode = processId.GetHashCode();
                    var automaticDestination = GetAutoDestFromCacheEntry(hashCode);
                    // A remembered app id narrows the search to one jump list; without one, every
                    // jump list is refreshed and searched.
                    var recentEntry = automaticDestination is null
                        ? TryGetRecentEntryFor(title)
                        : TryGetRecentEntryFor(automaticDestination, title);

                    // Example: a match last modified at 09:00 and checked at 17:00 is eight hours
                    // old, past the seven-hour limit. No path is returned, but the read still
                    // counts as successful.
                    if (recentEntry.AppId is null || recentEntry.Timestamp < DateTimeOffset.Now.Subtract(maxAutoDestAge))
                        return (null, true);

                    // Remembering the app id lets the next call for this process try only that
                    // jump list.
                    lruCache.Add(hashCode, recentEntry.AppId);
                    return (recentEntry.Path, true);
                }
            }
            catch (Exception exception)
            {
                // On any exception, JumpListsRead is false, so the caller cannot treat the missing
                // path as a completed read.
                ApplicationLog.WriteError(exception);
                return (null, false);
            }
        }

        private (string? AppId, string? Path, DateTimeOffset? Timestamp) TryGetRecentEntryFor(string containingText)
        {
            RefreshAutoDestinations();
            return FindRecentEntryInAutoDestinations(containingText, _automaticDestinations.Values.ToArray());
        }

        private (string? AppId, string? Path, DateTimeOffset? Timestamp) TryGetRecentEntryFor(AutomaticDestinationWithTimestamp automaticDestination, string containingText)
        {
            RefreshAutoDestinations(automaticDestination);
            // The refresh may have stored a newly loaded jump list under this app id, so it is
            // re-read here. The passed-in copy is used only if the entry is gone, for example
            // evicted as outdated.
            automaticDestination = _automaticDestinations.GetValueOrDefault(automaticDestination.AutomaticDestination.AppId.AppId) ?? automaticDestination;

            var recentEntry = FindRecentEntryInAutoDestinations(containingText, automaticDestination);
            // A miss in the remembered app's list falls back to refreshing and searching all jump
            // lists.
            if (!ObjectExtensions.IsNull(recentEntry))
                return recentEntry;

            // Fallback
            return TryGetRecentEntryFor(containingText);
        }

        /// <summary>
        /// Returns null when the process has no remembered app id or that app's jump list is no
        /// longer in the dictionary.
        /// </summary>
        private AutomaticDestinationWithTimestamp? GetAutoDestFromCacheEntry(int hashCode)
        {
            var appId = lruCache.GetValueOrDefault(hashCode);
            return appId is null
                ? null
                : _automaticDestinations.GetValueOrDefault(appId);
        }

        private (string? AppId, string? Path, DateTimeOffset? Timestamp) FindRecentEntryInAutoDestinations(string containingText, params AutomaticDestinationWithTimestamp[] automaticDestinations)
        {
            // Flattens every destination's entries, tags each with its app id, and keeps those
            // whose path contains the title, ignoring case.
            var entryDetails = automaticDestinations
                .SelectMany(d => d.AutomaticDestination.DestListEntries
                    .Select(e => new { AutoDestList = e, d.AutomaticDestination.AppId.AppId }))
                .Where(d => d.AutoDestList.Path.Contains(containingText, StringComparison.InvariantCultureIgnoreCase));

            var matches = entryDetails
                .Select(e =>
                {
                    try
                    {
                        // An entry whose projection throws becomes null and is filtered out below.
                        return new { e.AutoDestList.Path, Title = System.IO.Path.GetFileName(e.AutoDestList.Path), Timestamp = e.AutoDestList.LastModified, e.AppId };
                    }
                    catch (Exception)
                    {
                        return null;
                    }

                })
                .Where(e => e is not null)
                .OrderByDescending(e => e!.Timestamp)
                .ToArray();
            // Sorted newest first, so the most recently modified entry whose file name passes
            // IsDirectChildPath wins. With no match, all three returned values are null.
            var match = matches
                .FirstOrDefault(t => IsDirectChildPath(t!.Title, containingText));

            return (match?.AppId, match?.Path, match?.Timestamp);
        }

        /// <summary>
        /// With an existing destination, only that destination's own file is re-examined; otherwise
        /// the whole folder is scanned. Outdated entries are evicted afterwards in both cases.
        /// </summary>
        private void RefreshAutoDestinations(AutomaticDestinationWithTimestamp? existingDestination = null)
        {
            var recentDestinations = GetMostRecentAutoDestination(existingDestination?.AutomaticDestination.SourceFile);
            foreach (var recentDestination in recentDestinations)
            {
                var existing = _automaticDestinations.GetValueOrDefault(recentDestination.AppId);
                // Skips reparsing when the cached copy was loaded from a write time at least as
                // new as the file's current one.
                if (existing is not null && recentDestination.LastWriteTime <= existing.Timestamp)
                    continue;

                var jumpList = JumpList.JumpList.LoadAutoJumplist(recentDestination.SourceFile);
                _automaticDestinations[recentDestination.AppId] = new AutomaticDestinationWithTimestamp(jumpList, recentDestination.LastWriteTime);
            }

            // Keys are collected into an array first, because removing entries while enumerating
            // the dictionary would throw.
            var outdatedDestinations = _automaticDestinations.Values
                .Where(IsOutdated)
                .Select(d => d.AutomaticDestination.AppId.AppId)
                .ToArray();

            foreach (var outdatedDestination in outdatedDestinations)
                _automaticDestinations.Remove(outdatedDestination);
        }

        private RecentDestinationFile[] GetMostRecentAutoDestination(string? sourceFile)
        {
            if (sourceFile is not null)
            {
                // A single known file bypasses IsValidAutoDestEntry, so it is reloaded even if it
                // is older than seven days or belongs to a skipped app id.
                var fileInfo = new FileInfo(sourceFile);
                var recentFile = RecentDestinationFile.Create(sourceFile, fileInfo.LastWriteTime);

                return [recentFile];
            }

            var enumFiles = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft\\Windows\\Recent\\AutomaticDestinations"))
                .GetFiles("*.automaticDestinations-ms");

            return enumFiles
                .Select(f => RecentDestinationFile.Create(f.FullName, f.LastWriteTime))
                .Where(IsValidAutoDestEntry)
                .ToArray();
        }

        /// <summary>
        /// A jump list file's full path, its app id taken from the file name without extension, and
        /// its last write time.
        /// </summary>
        internal class RecentDestinationFile
        {
            public string SourceFile { get; }
            public string AppId { get; }
            public DateTime LastWriteTime { get; }

            public RecentDestinationFile(string sourceFile, string appId, DateTime lastWriteTime)
            {
                SourceFile = sourceFile;
                AppId = appId;
                LastWriteTime = lastWriteTime;
            }

            public static RecentDestinationFile Create(string sourceName, DateTime lastWriteTime)
            {
                var appId = Path.GetFileNameWithoutExtension(sourceName);
                return new RecentDestinationFile(sourceName, appId, lastWriteTime);
            }
        }

        /// <summary>
        /// Registers code-page encodings with Encoding. The isInitialized flag, checked under the
        /// lock, keeps repeated SetIsEnabled(true) calls from registering again.
        /// </summary>
        private void Init()
        {
            lock (lockObj)
            {
                if (isInitialized)
                    return;

                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                isInitialized = true;
            }

        }

        /// <summary>
        /// True when the candidate equals the title, or is the title plus exactly one further
        /// backslash segment, ignoring case. For example, "a.docx" against "a.docx" is true.
        /// "C:\x\a" against "C:\x" leaves "\a", which is true. "C:\x\a\b" is false, and so is
        /// "C:\xy".
        /// </summary>
        internal static bool IsDirectChildPath(string? possibleNetworkPath, string activeWindowTitle)
        {
            if (string.IsNullOrEmpty(possibleNetworkPath))
            {
                return false;
            }

            if (!possibleNetworkPath.StartsWith(activeWindowTitle, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            var foundTitle = possibleNetworkPath.Substring(activeWindowTitle.Length);
            if (foundTitle == string.Empty)
            {
                return true;
            }

            if (!foundTitle.StartsWith(@"\"))
            {
                return false;
            }

            var lastBackslash = foundTitle.LastIndexOf('\\');
            // The first and last backslash differ when the remainder holds more than one
            // backslash, meaning a deeper descendant.
            if (lastBackslash != foundTitle.IndexOf('\\'))
            {
                return false;
            }

            return true;
        }

        private bool IsOutdated(AutomaticDestinationWithTimestamp automaticDestinationWithTimestamp)
        {
            // Measured from midnight today minus seven days, not from the current time.
            return automaticDestinationWithTimestamp.Timestamp < DateTime.Today.Subtract(maxItemAge);
        }

        private bool IsValidAutoDestEntry(RecentDestinationFile destinationFile)
        {
            // Keeps files written after midnight today minus seven days whose app id is not listed
            // in dlls.
            return destinationFile.LastWriteTime > DateTime.Today.Subtract(maxItemAge) &&
                   !Array.Exists(dlls, e => destinationFile.AppId == e);
        }
    }
}
