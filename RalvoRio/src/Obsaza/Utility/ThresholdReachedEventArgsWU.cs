/*
 * Event data carrying three settable strings, FromC, FromAPI and UID, with no behaviour of its
 * own.
 */
using System;

namespace Obsaza.Utility
{
    public class ThresholdReachedEventArgsWU : EventArgs
    {
        public String FromC { get; set; }

        public String FromAPI { get; set; }

        public String UID { get; set; }
    }
}
