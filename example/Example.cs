/*
 * Posted credentials drive two outbound calls whose answers are echoed back as plain text.
 * LoginHandler calls IUserService through a proxy; UserService returns the Cookie header it
 * received, which shows what the proxy sent. WhoAmIHandler reports the user that
 * ServiceUserInfo.DecryptInfo yields.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Web;
using Top.Service.Common;
using Top.Service.Common.Entities;
using Top.Service.Common.Header;

namespace Example
{
    [ServiceContract]
    public interface IUserService
    {
        [OperationContract]
        [WebGet]
        string Cookie();
    }

    /// <summary>
    /// MobileService/UserService.svc: answers with the Cookie header that the request carried.
    /// </summary>
    public class UserService : IUserService
    {
        public string Cookie()
        {
            // Yields null when the request carried no Cookie header.
            return WebOperationContext.Current.IncomingRequest.Headers["Cookie"];
        }
    }

    /// <summary>
    /// Login.ashx, the front end: calls the service and the mobile service's DataHandler for the posted user.
    /// </summary>
    public class LoginHandler : IHttpHandler
    {
        public bool IsReusable
        {
            // False makes ASP.NET create a fresh handler for each request.
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string username = context.Request.Form["Username"];
            string password = context.Request.Form["Password"];
            string domain = context.Request.Form["Domain"];
            string service;
            // The using block disposes the proxy as soon as the single call returns.
            using (var proxy = new GenericProxyBase<IUserService>("", "", username, password, domain))
            {
                service = proxy.Service.Cookie();
            }
            // The posted Key value is passed along with a new User built from the same
            // credentials.
            string dataHandler = new WebRequestProxy(new User(username, password, domain)).GetDataFromHandler("", context.Request.Form["Key"]);

            context.Response.ContentType = "text/plain";
            // A null service answer concatenates as empty text.
            context.Response.Write("service: " + service + "\n" + dataHandler);
        }
    }

    /// <summary>
    /// MobileService/WhoAmI.ashx: the user of the WcfL cookie.
    /// </summary>
    public class WhoAmIHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            User user = ServiceUserInfo.DecryptInfo();
            context.Response.ContentType = "text/plain";
            // Prints "no user" when DecryptInfo returns null.
            context.Response.Write(user == null ? "no user" : user.Login);
        }
    }
}
