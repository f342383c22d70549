/*
 * Bit-flag values (1, 2, 4, 8), each a separate bit, so filters combine with bitwise OR.
 */
using System;
using Alleren.Utility;
using Microsoft.Win32;

namespace Alleren.Utility
{
    [FlagsAttribute]
    public enum RegChangeNotifyFilter
    {
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8
    }


}
