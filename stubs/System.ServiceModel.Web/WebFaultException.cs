// Stand-in for System.ServiceModel.Web.WebFaultException, which Mono's System.ServiceModel.Web
// lacks: the services compile this file in, so a fault with an HTTP status can be thrown under
// Mono. The services' ErrorHandlerBehavior answers it with its StatusCode.
using System.Net;

namespace System.ServiceModel.Web
{
    public class WebFaultException : FaultException
    {
        public WebFaultException(HttpStatusCode statusCode)
            : base(statusCode.ToString())
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; private set; }
    }
}
