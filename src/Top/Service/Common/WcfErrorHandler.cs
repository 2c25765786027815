/*
 * Installs a service-wide WCF error handler that leaves faults unchanged and reports every error
 * as handled. WcfErrorHandlerBehaviour lets configuration create a WcfErrorServiceBehaviour. When
 * the host applies dispatch behaviors, that behavior attaches one WcfErrorHandler to every channel
 * dispatcher.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;


namespace Top.Service.Common
{
    public class WcfErrorHandler : IErrorHandler
    {
        /// <summary>
        /// Leaving fault untouched keeps whatever fault message the dispatcher has already prepared
        /// for the client.
        /// </summary>
        public void ProvideFault(Exception error, MessageVersion version, ref System.ServiceModel.Channels.Message fault)
        {

        }

        public bool HandleError(Exception error)
        {
            // Every exception type is reported as handled; no error is filtered out.
            return true;
        }
    }

    public class WcfErrorServiceBehaviour : System.ServiceModel.Description.IServiceBehavior
    {
        #region IServiceBehavior Members

        public void Validate(System.ServiceModel.Description.ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase)
        {
        }

        public void AddBindingParameters(System.ServiceModel.Description.ServiceDescription serviceDescription, System.ServiceModel.ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<System.ServiceModel.Description.ServiceEndpoint> endpoints, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior
        (
        System.ServiceModel.Description.ServiceDescription serviceDescription,
        System.ServiceModel.ServiceHostBase serviceHostBase
        )
        {
            // One handler instance is shared by all dispatchers, which works because it holds no
            // state.
            WcfErrorHandler errorHandler = new WcfErrorHandler();
            // The cast requires each dispatcher to be a ChannelDispatcher, the type that exposes
            // ErrorHandlers.
            foreach (ChannelDispatcherBase disp in serviceHostBase.ChannelDispatchers)
            {
                ((ChannelDispatcher)disp).ErrorHandlers.Add(errorHandler);
            }
        }
        #endregion
    }
    public class WcfErrorHandlerBehaviour : System.ServiceModel.Configuration.BehaviorExtensionElement
    {
        /// <summary>
        /// Configuration calls this for each behavior element; BehaviorType below must name the
        /// same class it creates.
        /// </summary>
        protected override object CreateBehavior()
        {
            return new WcfErrorServiceBehaviour();
        }

        public override Type BehaviorType
        {
            get
            {
                return typeof(WcfErrorServiceBehaviour);
            }
        }
    }
}
