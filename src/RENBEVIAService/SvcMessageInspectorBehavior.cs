/*
 * As a WCF service behaviour attribute, it acts only when the host applies dispatch behaviours.
 * ApplyDispatchBehavior walks every channel dispatcher and each of its endpoints, adding a new
 * SvcMessageInspector to each endpoint's dispatch runtime. The other two IServiceBehavior members
 * are empty: they add no binding parameters and do no validation.
 */
using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace RENBEVIAService
{
    /// <summary>
    /// Put on the service class, it adds SvcMessageInspector to every endpoint, so each request
    /// must carry the TokenID header.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SvcMessageInspectorBehavior : Attribute, IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    // A separate instance for each endpoint, so no inspector state is shared
                    // through this attribute.
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new SvcMessageInspector());
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
