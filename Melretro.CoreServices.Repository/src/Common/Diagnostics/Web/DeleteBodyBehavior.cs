using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;

namespace Melretro.CoreServices.Common.Diagnostics.Web
{
    /// <summary>
    /// Gives a DELETE request its JSON body. Mono's HTTP channel reads the body of POST and PUT
    /// only and passes a DELETE on as an empty message, so an operation taking its argument from
    /// the body of a DELETE got null. The body is read from the listener request that Mono keeps
    /// in its request context (non-public members); where there is none, nothing changes.
    /// </summary>
    public class DeleteBodyBehavior : IEndpointBehavior, IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            var http = request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
            if (http == null || http.Method != "DELETE" || !request.IsEmpty)
            {
                return null;
            }
            RequestContext context = OperationContext.Current.RequestContext;
            object listenerContext = context.GetType().GetField("context", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(context);
            object listenerRequest = listenerContext?.GetType().GetProperty("Request")?.GetValue(listenerContext, null);
            var body = listenerRequest?.GetType().GetProperty("InputStream")?.GetValue(listenerRequest, null) as Stream;
            if (body == null)
            {
                return null;
            }
            using (var copy = new MemoryStream())
            {
                body.CopyTo(copy);
                if (copy.Length == 0)
                {
                    return null;
                }
                Message withBody = Message.CreateMessage(MessageVersion.None, null, JsonReaderWriterFactory.CreateJsonReader(copy.ToArray(), XmlDictionaryReaderQuotas.Max));
                withBody.Headers.To = request.Headers.To;
                withBody.Properties.CopyProperties(request.Properties);
                withBody.Properties[WebBodyFormatMessageProperty.Name] = new WebBodyFormatMessageProperty(WebContentFormat.Json);
                request = withBody;
            }
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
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
    }
}
