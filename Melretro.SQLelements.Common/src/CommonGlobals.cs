namespace Melretro.SQLelements.Common
{
    /// <summary>
    /// Settings of the service that the shared code reads.
    /// </summary>
    public static class CommonGlobals
    {
        /// <summary>
        /// When true no host is pinged (ICMP) before or after connecting to its instance.
        /// </summary>
        public static volatile bool DisableIcmpPing;
    }
}
