namespace Melretro.SQLelements.Core.Enums
{
    using System;

    /// <summary>
    /// These flags describe the categories we support for logging the REST API
    /// </summary>
    [Flags]
    public enum LoggingFlags : long
    {
        /// <summary>
        /// Bit flags combined with OR. Default (0) enables no category, and each new category needs
        /// the next unused bit, here 0x10.
        /// </summary>
        Default            = 0x0,
        RestAPIRequest     = 0x1,
        RestAPIResponse    = 0x2,
        RestAPIRequestBody = 0x4,
        RestAPIResponseBody = 0x8,
    }
}
