using System;
using System.Net;
using System.Web;

using Top.Service.Common.Header;
using System.Configuration;
using System.ServiceModel.Configuration;
using Top.Service.Common.Entities;


namespace Top.Service.Common
{
    /// <summary>
    /// Implment datahander.ashx proxy call for IE.
    /// </summary>
    public class WebRequestProxy
    {
        /// <summary>
        /// Login and Password become the network credentials of each request.
        /// </summary>
        User user;

        /// <summary>
        /// Initialize with currently logged in user.
        /// </summary>
        /// <param name="user"></param>
        public WebRequestProxy(User user)
        {
            this.user = user;
        }

        /// <summary>
        /// Call the target ashx hanlder and get the result.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public string GetDataFromHandler(string url = "", string key = "")
        {
            string strResult = "";

            // An empty url is derived from the first configured client endpoint: the lowercased
            // text before "mobileservice" plus the handler path. E.g.
            // "X/App/MobileService/Svc.svc" gives
            // "x/app/MobileService/DataHandler/DataHandler.ashx".
            if (url == "")
            {
                ClientSection clientSection = (ClientSection)ConfigurationManager.GetSection("system.serviceModel/client");

                if (clientSection.Endpoints.Count > 0)
                {
                    string[] arrURL = clientSection.Endpoints[0].Address.ToString().ToLower().Split(new string[] { "mobileservice" }, StringSplitOptions.None);
                    // If the address does not contain "mobileservice", url stays empty.
                    if (arrURL.Length > 1)
                    {
                        url = arrURL[0] + "MobileService/DataHandler/DataHandler.ashx";
                    }

                }
            }

            WebRequest request = WebRequest.Create(url);
           
            //Require SSL to specify the options in connecting to a website that is configured with authentication.
            request.AuthenticationLevel = System.Net.Security.AuthenticationLevel.MutualAuthRequested;

            //Set the authentication information when contacting a website that is configured with authentication.
            request.Credentials = new NetworkCredential(user.Login, user.Password);

            string strLicCode = "";
            //Add the user info cookie

            if (HttpContext.Current.Request.Form["Key"] == "Login")
            {
                // A login post takes user info from the request; any other post reads the cookie
                // and sends an empty value when it is missing.
                strLicCode = ServiceUserInfo.GetUserInfoFromRequest();
            }
            else
            {
                HttpCookie cookie = HttpContext.Current.Request.Cookies[ServiceUserInfo.CookieName];
                strLicCode = cookie != null ? cookie.Value : "";
            }
            // Uses CookieName here, while MyMessageInspector uses WcfCookieName.
            request.Headers.Add("Cookie", ServiceUserInfo.CookieName + "=" + strLicCode);
            request.Headers.Add("X_FORWARDED_FOR",ServiceUserInfo.GetVisitorIPAddress(false));

            //Set the Method property of the request to POST.
            request.Method = "POST";

            //Create POST data and convert it to a byte array.
            string postData = HttpContext.Current.Request.Form.ToString();
            // For MobileLogin the incoming form is replaced, so only Key=MobileLogin is posted.
            if (key == "MobileLogin")
            {
                postData = "Key=MobileLogin";
            }

            // ContentLength must be the byte count. UTF-8 makes it differ from the character count
            // when the form holds non-ASCII text.
            byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(postData);

            //Set the ContentType property of the WebRequest.
            request.ContentType = "application/x-www-form-urlencoded";

            //Set the ContentLength property of the WebRequest.
            request.ContentLength = byteArray.Length;

            //Get the request stream, closed even when writing fails.
            using (System.IO.Stream dataStream = request.GetRequestStream())
            {
                //Write the data to the request stream.
                dataStream.Write(byteArray, 0, byteArray.Length);
            }

            //Get the response, closed with its stream even when reading fails.
            using (WebResponse response = request.GetResponse())
            {
                Console.WriteLine(((HttpWebResponse)response).StatusDescription);

                //Get the stream containing content returned by the server.
                System.IO.Stream dStream = response.GetResponseStream();

                //Open the stream using a StreamReader for easy access.
                System.IO.StreamReader reader = new System.IO.StreamReader(dStream);

                //Read the content.
                strResult = reader.ReadToEnd();

                //Cleanup the streams.
                reader.Close();
                dStream.Close();
            }

            return strResult;
        }
    }
}
