using System;

namespace MelviRix.Data.Helper
{
    /// <summary>
    /// Time arithmetic on numbered scans.
    /// </summary>
    public static class DataProviderHelper
    {
        /// <summary>
        /// The time count intervals (in seconds) after time.
        /// </summary>
        public static DateTime AddInterval(DateTime time, double interval, int count)
        {
            return time.AddSeconds(interval * count);
        }
    }
}
