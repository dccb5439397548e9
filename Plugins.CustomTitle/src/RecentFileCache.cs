/*
 * Holds at most one resolved document for the current window and counts failed jump list lookups.
 * Cache stores the replacement. GetOrClearFromCache returns it while it stays valid; otherwise it
 * discards it and resets the retry count. CheckJumpListFileRetryExceeded records a failed attempt
 * and reports when the limit is passed.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    public class RecentFileCache
    {
        /// <summary>
        /// A cached document tied to the window handle it was created for.
        /// </summary>
        internal class CachedDocument : DocumentCache
        {
            public IntPtr WindowHandle { get; set; }

            public CachedDocument(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option) : base(application, document, option)
            {
                WindowHandle = application.WindowHandle;
            }

            public bool IsStillValid(ApplicationInfo application)
            {
                // Valid only while the base cache is current, the window handle is unchanged and
                // the base match on the application succeeds.
                return IsUpToDate() && application.WindowHandle.Equals(WindowHandle) && base.IsMatch(application);
            }
        }

        private CachedDocument? cachedReplacement;
        public int _retryCount;

        public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
        {
            cachedReplacement = new CachedDocument(applicationInfo, documentInfo, DocumentCacheOption.SetState);
        }

        public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
        {
            if (cachedReplacement is null)
                return null;

            if (cachedReplacement.IsStillValid(applicationInfo))
            {
                return cachedReplacement.Document;
            }

            // An invalid entry is dropped and the retry count starts again from zero.
            cachedReplacement = null;
            _retryCount = 0;

            return null;
        }

        /// <summary>
        /// Each counted call drops any cached document; with incrementCounter false it only
        /// reports. The eighth counted failure is the first that returns true.
        /// </summary>
        public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
        {
            if (incrementCounter)
            {
                cachedReplacement = null;
                _retryCount += 1;
            }

            return _retryCount > 7;
        }
    }
}
