/*
 * Three choices of credentials for domain discovery: Service, User or Inherited.
 */
namespace Melretro.SQLelements.Core.Services.Jobs.Discovery
{
#region Using Directives


#endregion

    
    #region DomainAuthentication

    public enum DomainAuthenticationOption : int
    {
        Service,
        User,
        Inherited
    }

    #endregion DomainAuthentication
}
