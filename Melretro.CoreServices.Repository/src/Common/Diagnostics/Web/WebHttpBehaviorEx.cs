using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Melretro.CoreServices.Common.Diagnostics.Web
{
    /// <summary>
    /// WebHttpBehavior without its own error handler: the handler WebHttpBehavior adds runs after
    /// the endpoint's ErrorHandlerBehavior and would replace its JSON answer. Its request
    /// formatter also gives a query variable that a request leaves out its default value (see
    /// QueryDefaultsFormatter).
    /// </summary>
    public class WebHttpBehaviorEx : WebHttpBehavior
    {
        protected override void AddServerErrorHandlers(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
        }

        protected override IDispatchMessageFormatter GetRequestDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            IDispatchMessageFormatter formatter = base.GetRequestDispatchFormatter(operationDescription, endpoint);
            WebInvokeAttribute invoke = operationDescription.Behaviors.Find<WebInvokeAttribute>();
            if (invoke == null || invoke.UriTemplate == null || invoke.UriTemplate.IndexOf('?') < 0 || invoke.Method == "GET")
            {
                return formatter;
            }
            return new QueryDefaultsFormatter(formatter, invoke.UriTemplate, endpoint.Address.Uri, operationDescription.Messages[0].Body.Parts, GetQueryStringConverter(operationDescription));
        }

        /// <summary>
        /// Mono's request formatter takes every parameter whose template variable the request does
        /// not bind for the body, unless the method is GET: on a PUT, POST or DELETE that leaves a
        /// query variable out it reads the body a second time, which fails, and the operation never
        /// runs. This formatter hands it the request with each missing query variable bound to the
        /// text of its type's default value and then sets that parameter to the default (null for
        /// a string), as the operations expect.
        /// </summary>
        private sealed class QueryDefaultsFormatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter inner;
            private readonly UriTemplate template;
            private readonly Uri baseAddress;
            private readonly List<(string Key, string Variable, int Index, object Default, string Text)> queryVariables = new List<(string, string, int, object, string)>();

            public QueryDefaultsFormatter(IDispatchMessageFormatter inner, string uriTemplate, Uri baseAddress, MessagePartDescriptionCollection parts, QueryStringConverter converter)
            {
                this.inner = inner;
                this.baseAddress = baseAddress;
                template = new UriTemplate(uriTemplate);
                // "key={variable}" pairs of the query; the variable names a parameter, whatever its case.
                foreach (string[] pair in uriTemplate.Substring(uriTemplate.IndexOf('?') + 1).Split('&').Select(p => p.Split('=')))
                {
                    MessagePartDescription part = pair.Length == 2 && pair[1].StartsWith("{") && pair[1].EndsWith("}")
                        ? parts.FirstOrDefault(p => string.Equals(p.Name, pair[1].Trim('{', '}'), StringComparison.OrdinalIgnoreCase)) : null;
                    if (part != null)
                    {
                        object value = part.Type.IsValueType ? Activator.CreateInstance(part.Type) : null;
                        queryVariables.Add((pair[0], pair[1].Trim('{', '}'), parts.IndexOf(part), value, value == null ? string.Empty : converter.ConvertValueToString(value, part.Type)));
                    }
                }
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                Uri to = message.Headers.To;
                UriTemplateMatch match = to == null ? null : template.Match(baseAddress, to);
                var missing = queryVariables.Where(v => match != null && match.BoundVariables[v.Variable] == null).ToList();
                if (missing.Count == 0)
                {
                    inner.DeserializeRequest(message, parameters);
                    return;
                }
                string query = to.Query.TrimStart('?');
                foreach (var variable in missing)
                {
                    query += (query.Length == 0 ? "" : "&") + variable.Key + "=" + Uri.EscapeDataString(variable.Text);
                }
                message.Headers.To = new UriBuilder(to) { Query = query }.Uri;
                try
                {
                    inner.DeserializeRequest(message, parameters);
                }
                finally
                {
                    message.Headers.To = to;
                }
                foreach (var variable in missing)
                {
                    parameters[variable.Index] = variable.Default;
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return inner.SerializeReply(messageVersion, parameters, result);
            }
        }
    }
}
