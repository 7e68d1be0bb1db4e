using System;
using System.IdentityModel.Tokens;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using Melretro.SQLelements.Common;
using TracerX;

namespace Melretro.CoreServices.Common.Diagnostics.Web
{
    /// <summary>
    /// Logs every error an operation of the endpoint throws and answers it with a JSON string
    /// holding the error message: a WebFaultException with its own status, ArgumentException
    /// with 400, a failed token check with 401, a denied access with 403 and anything else with
    /// 500.
    /// </summary>
    public class ErrorHandlerBehavior : IEndpointBehavior, IErrorHandler
    {
        private static readonly Logger LogX = Logger.GetLogger("ErrorHandlerBehavior");

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(this);
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public bool HandleError(Exception error)
        {
            ExceptionLogger.Log(LogX, "Web request failed:", error);
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            HttpStatusCode status = HttpStatusCode.InternalServerError;
            // WebFaultException and WebFaultException<T> are found by their StatusCode, not named:
            // Mono's System.ServiceModel.Web has no WebFaultException, and naming it here would
            // make this handler fail to load there.
            PropertyInfo statusCode = error.GetType().GetProperty("StatusCode", typeof(HttpStatusCode));
            if (statusCode != null)
            {
                status = (HttpStatusCode)statusCode.GetValue(error, null);
            }
            else if (error is ArgumentException)
            {
                status = HttpStatusCode.BadRequest;
            }
            else if (error is SecurityTokenValidationException)
            {
                status = HttpStatusCode.Unauthorized;
            }
            else if (error is System.ServiceModel.Security.SecurityAccessDeniedException)
            {
                status = HttpStatusCode.Forbidden;
            }

            fault = Message.CreateMessage(version, null, error.Message, new DataContractJsonSerializer(typeof(string)));
            fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
            var response = new HttpResponseMessageProperty { StatusCode = status };
            response.Headers[HttpResponseHeader.ContentType] = "application/json";
            fault.Properties.Add(HttpResponseMessageProperty.Name, response);
        }
    }
}
