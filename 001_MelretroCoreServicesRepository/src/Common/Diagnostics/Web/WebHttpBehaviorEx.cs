using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Melretro.CoreServices.Common.Diagnostics.Web
{
    /// <summary>
    /// WebHttpBehavior without its own error handler: the handler WebHttpBehavior adds runs after
    /// the endpoint's ErrorHandlerBehavior and would replace its JSON answer.
    /// </summary>
    public class WebHttpBehaviorEx : WebHttpBehavior
    {
        protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }
    }
}
