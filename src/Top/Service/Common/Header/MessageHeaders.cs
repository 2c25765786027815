/*
 * Adds a cookie header with user info to outgoing WCF client requests. CustomBehavior is both an
 * endpoint behavior and a configuration extension element. When it is applied to a client, it
 * registers one MyMessageInspector on the client runtime. Before each send, the inspector picks
 * the user info from the request or from a cookie, based on the current ASP.NET form field "Key",
 * and appends it to the HTTP Cookie header. After each reply, it writes the reply to the console.
 */
using System.ServiceModel.Configuration;
using System;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace Top.Service.Common.Header
{
    public class CustomBehavior : BehaviorExtensionElement, IEndpointBehavior
    {
        #region IEndpointBehavior Members

        public void AddBindingParameters(ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
        {
        }

        /// <summary>
        /// Only the client runtime gets an inspector; the dispatch side is left empty, so on a
        /// service endpoint this behavior changes nothing.
        /// </summary>
        public void ApplyClientBehavior(ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.ClientRuntime clientRuntime)
        {
            //Add a message inspector which has the ability to plug in our header
            clientRuntime.MessageInspectors.Add(
                new MyMessageInspector());
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, System.ServiceModel.Dispatcher.EndpointDispatcher endpointDispatcher)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        #endregion IEndpointBehavior Members

        #region BehaviorExtensionElement Members

        public override Type BehaviorType
        {
            get
            {
                return typeof(CustomBehavior);
            }
        }

        /// <summary>
        /// Configuration builds a fresh behavior here, and BehaviorType names the same class so
        /// both describe one type.
        /// </summary>
        protected override object CreateBehavior()
        {
            return new CustomBehavior();
        }
        #endregion
    }

    //This class adds the user info cookie to outgoing requests
    public class MyMessageInspector : IClientMessageInspector
    {
        #region IClientMessageInspector Members

        public void AfterReceiveReply(ref System.ServiceModel.Channels.Message reply, object correlationState)
        {
            Console.WriteLine("SOAP Response: {0}", reply);
        }

        public object BeforeSendRequest(ref System.ServiceModel.Channels.Message request, System.ServiceModel.IClientChannel channel)
        {
            // A message without an HttpRequestMessageProperty goes out with no cookie header
            // added.
            HttpRequestMessageProperty httpRequestMessage = request.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;
            if (httpRequestMessage != null)
            {
                string strLicCode = "";

                // A form value of "Key" equal to "Login" selects the request-based lookup. Any
                // other value, including a missing one, falls back to the cookie. Both paths need
                // a current HttpContext.
                if (System.Web.HttpContext.Current.Request.Form["Key"] == "Login")
                {
                    strLicCode = ServiceUserInfo.GetUserInfoFromRequest();
                }
                else
                {
                    strLicCode = ServiceUserInfo.GetUserInfoFromCookie();
                }
                
                //Add the user info cookie
                httpRequestMessage.Headers.Add("Cookie", ServiceUserInfo.WcfCookieName + "=" + strLicCode);


            }
            // This null is the correlation state that AfterReceiveReply receives for the request.
            return null;
        }

        #endregion IClientMessageInspector Members
    }
}
