namespace Melretro.SQLelements.Service.Common.Helpers
{
    /// <summary>
    /// The page arithmetic as the data contracts name it from this program's namespace
    /// (Common.Helpers.MathHelper, which finds this program's Common first): it hands the work to
    /// the libraries' MathHelper.
    /// </summary>
    internal static class MathHelper
    {
        public static double PageCountToMB(long count)
        {
            return Melretro.SQLelements.Common.Helpers.MathHelper.PageCountToMB(count);
        }
    }
}
