namespace Melretro.SQLelements.Common.SqlServer
{
    /// <summary>
    /// How a connection authenticates to SQL Server. The parts name the same three models in
    /// several ways; each other name is an alias of one of the first three values.
    /// </summary>
    public enum SqlServerSecurityModel
    {
        /// <summary>Windows authentication as the account the process runs under.</summary>
        Integrated = 0,

        /// <summary>SQL Server authentication with a login name and password.</summary>
        User = 1,

        /// <summary>Windows authentication as another Windows account, logged on and impersonated first.</summary>
        IntegratedWindowsImpersonation = 2,

        Windows = Integrated,
        WindowIntegrated = Integrated,
        IntegratedSecurity = Integrated,
        SQLServer = User,
        WindowsImpersonation = IntegratedWindowsImpersonation
    }
}
