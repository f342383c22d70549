/*
 * Holds the details of the last completed download, which WebRelay sends back in each request's
 * cookie.
 */
namespace Obsaza.Utility
{
    public class LastAction
    {
        public string lastActionCommand = "";

        public long lastActionTime = 0L;

        public long lastActionDelta = 0L;

        public long lastActionLength = 0L;
    }
}
