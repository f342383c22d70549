using System;

namespace Alleren.Utility
{
    /// <summary>
    /// Each value is one bit, so filters combine. Key | Value is 0x5.
    /// </summary>
    [Flags]
    public enum RegChangeNotifyFilter
    {
        /// <summary>
        /// Notify the caller if a subkey is added or deleted.
        /// </summary>
        Key = 0x00000001,

        /// <summary>
        /// Notify the caller of changes to any attributes of the key, such as the security descriptor information.
        /// </summary>
        Attribute = 0x00000002,

        /// <summary>
        /// Notify the caller of changes to the value of any key.
        /// </summary>
        Value = 0x00000004,

        /// <summary>
        /// Notify the caller of changes to the security descriptor of the key.
        /// </summary>
        Security = 0x00000008
    };
}
