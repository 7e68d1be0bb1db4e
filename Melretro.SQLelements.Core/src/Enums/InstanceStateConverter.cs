/*
 * Maps an integer availability code and a response time to an InstanceState. A Connected code with
 * a response time over 2000 is downgraded, so (Connected, 2500) gives SlowResponseTime and
 * (Connected, 2000) stays Connected.
 */
using System;
using Melretro.SQLelements.Common;

namespace Melretro.SQLelements.Core.Enums
{
    public static class InstanceStateConverter
    {
        public static InstanceState ToInstanceState(int availability, long responseTime)
        {
            try
            {
                // Casting an int to an enum does not check the value, so a code with no matching
                // member is returned as that raw value, not as Unknown.
                InstanceState state = (InstanceState)availability;
                if (state == InstanceState.Connected && responseTime > 2000)
                    state = InstanceState.SlowResponseTime;
                return state;
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log(string.Format("InstanceStateHelper.ToInstanceState({0}, {1})", availability, responseTime), ex);
                return InstanceState.Unknown;
            }
        }
    }
}
