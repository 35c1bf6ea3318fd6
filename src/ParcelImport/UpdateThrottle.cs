/*
 * Rate-limits updates: an unforced call passes only if no time is recorded or MinimumInterval has
 * elapsed since the last forced call.
 */
namespace ParcelImport
{
    public sealed class UpdateThrottle
    {
        public const long MinimumInterval = 10_000L;
        private long? lastUpdate;

        public bool AllowUpdate(bool force, long timestamp)
        {
            if (force)
            {
                lastUpdate = timestamp;
                return true;
            }

            return lastUpdate is not { } last || timestamp - last >= MinimumInterval;
        }

        public void Reset()
        {
            lastUpdate = null;
        }
    }
}
