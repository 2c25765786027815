// Stand-in for the mobile service's MobileService/DataHandler/DataHandler.ashx, which is not part of
// this project: it answers with what a request to it carried. Mapped by example/Web.config.
using System.Web;

namespace Stubs
{
    public class DataHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            HttpCookie l = context.Request.Cookies["L"];
            context.Response.ContentType = "text/plain";
            context.Response.Write("datahandler form: " + context.Request.Form + "\n");
            context.Response.Write("datahandler L: " + (l == null ? "" : l.Value) + "\n");
            context.Response.Write("datahandler X_FORWARDED_FOR: " + context.Request.ServerVariables["HTTP_X_FORWARDED_FOR"] + "\n");
        }
    }
}
