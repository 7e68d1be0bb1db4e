using System;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;

namespace Melretro.CoreServices.Common.Diagnostics.Web
{
    /// <summary>
    /// A ServiceAuthenticationManager's Authenticate: the policies for the request, which it may
    /// change (e.g. with the caller's principal).
    /// </summary>
    public delegate ReadOnlyCollection<IAuthorizationPolicy> AuthenticateHandler(ReadOnlyCollection<IAuthorizationPolicy> authPolicy, Uri listenUri, ref Message message);

    /// <summary>
    /// Calls a service's authentication manager (CoreServices' and SQLelements'
    /// CustomAuthenticationManager) before each operation of the endpoint, in place of WCF
    /// 4.5's authentication step, which Mono lacks. Where the runtime gives the request no
    /// security context (Mono neither evaluates the host's authorization policies nor calls its
    /// ServiceAuthorizationManager), it builds one from those policies and asks that manager, or
    /// evaluates them where the host has none.
    /// It runs inside the operation's invoker because Mono answers a failure through the
    /// endpoint's error handler only there, and only wrapped as reflection wraps an operation's
    /// own exception.
    /// </summary>
    public class AuthenticationInspector : IEndpointBehavior
    {
        private readonly AuthenticateHandler _authenticate;

        public AuthenticationInspector(AuthenticateHandler authenticate)
        {
            _authenticate = authenticate;
        }

        private void Authenticate()
        {
            try
            {
                OperationContext context = OperationContext.Current;
                DispatchRuntime runtime = context.EndpointDispatcher.DispatchRuntime;
                Message request = context.RequestContext.RequestMessage;
                var policies = _authenticate(runtime.ExternalAuthorizationPolicies, context.EndpointDispatcher.EndpointAddress.Uri, ref request);
                if (request.Properties.Security == null)
                {
                    var security = new ServiceSecurityContext(policies);
                    request.Properties.Security = new SecurityMessageProperty { ServiceSecurityContext = security };
                    if (runtime.ServiceAuthorizationManager == null)
                    {
                        // A host without a manager of its own (Mono sets none) grants the request
                        // once its policies are evaluated, which may refuse the caller, as WCF's
                        // default manager does.
                        var evaluated = security.AuthorizationContext;
                    }
                    else if (!runtime.ServiceAuthorizationManager.CheckAccess(context))
                    {
                        // Answered 403 by ErrorHandlerBehavior (WebFaultException, which Mono
                        // lacks, cannot be named in this library).
                        throw new SecurityAccessDeniedException("Access is denied.");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new TargetInvocationException(ex);
            }
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
            {
                operation.Invoker = new Invoker(this, operation.Invoker);
            }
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

        private class Invoker : IOperationInvoker
        {
            private readonly AuthenticationInspector _owner;
            private readonly IOperationInvoker _inner;

            public Invoker(AuthenticationInspector owner, IOperationInvoker inner)
            {
                _owner = owner;
                _inner = inner;
            }

            public bool IsSynchronous => _inner.IsSynchronous;

            public object[] AllocateInputs() => _inner.AllocateInputs();

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                _owner.Authenticate();
                return _inner.Invoke(instance, inputs, out outputs);
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                _owner.Authenticate();
                return _inner.InvokeBegin(instance, inputs, callback, state);
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) => _inner.InvokeEnd(instance, out outputs, result);
        }
    }
}
