/*
 * Turns encrypted login cookies into credentials and finds the caller's IP address.
 * GetUserInfoFromCookie decrypts the L cookie under one key and hands its username, password and
 * domain to EncryptInfo, which writes them as 'username|password|domain' under the other key.
 * DecryptInfo reads that layout back from the WcfL cookie into a User. Both readers share one
 * static cache from raw cookie text to decrypted text, so a repeated cookie value skips
 * decryption.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Web;
using Newtonsoft.Json;
using Top.Service.Common.Entities;
using System.Net;
using System.Net.Sockets;

namespace Top.Service.Common.Header
{
    public class ServiceUserInfo
    {
        public const string CookieName = "L";
        public const string WcfCookieName = "WcfL";
        const int CookieDicCapacity = 10000;
        /// <summary>
        /// Static, so it is shared by every request and thread, and it holds values from both
        /// cookie names.
        /// </summary>
        static ConcurrentDictionary<string, string> CookieDic = new ConcurrentDictionary<string, string>();
        public static string GetUserInfoFromCookie()
        {
            HttpCookie l = HttpContext.Current.Request.Cookies[CookieName];
            string userinfo = "";
            if (l != null)
            {
                // On a miss the cookie is decrypted with the GetUserCode key and the result is
                // cached under the raw cookie value.
                if (!CookieDic.TryGetValue(l.Value, out userinfo))
                {
                    userinfo = Crypto.DecryptStringAES(l.Value, GetUserCode());
                    CacheUserInfo(l.Value, userinfo);
                }
            }
            if (!string.IsNullOrEmpty(userinfo))
            {
                var arrinfo = userinfo.Split(new string[] { "|" }, StringSplitOptions.None);
                // Needs at least four fields. For example, 'C|u|p|D' yields EncryptInfo("u", "p",
                // "D"), while shorter text or a missing cookie returns an empty string. A '|'
                // inside any field shifts every later field.
                if (arrinfo.Length > 3)
                {
                    string companyCode = arrinfo[0];
                    string username = arrinfo[1];
                    string password = arrinfo[2];
                    string domain = arrinfo[3];
                    return EncryptInfo(username, password, domain);
                }
            }
            return "";
        }
        public static string GetUserInfoFromRequest()
        {
            var username = HttpContext.Current.Request.Form["Username"];
            var password = HttpContext.Current.Request.Form["Password"];
            var domain = HttpContext.Current.Request.Form["Domain"];
            return EncryptInfo(username, password, domain);
        }
        public static string EncryptInfo(string username, string password, string domain)
        {
            // Produces the layout DecryptInfo parses, so both must keep the same field order,
            // separator and key.
            return Crypto.EncryptStringAES(username + "|" + password + "|" + domain, GetCode());
        }
        public static User DecryptInfo()
        {
            HttpCookie l = HttpContext.Current.Request.Cookies[WcfCookieName];
            if (l != null)
            {
                string userinfo = "";
                if (!CookieDic.TryGetValue(l.Value, out userinfo))
                {
                    userinfo = Crypto.DecryptStringAES(l.Value, GetCode());
                    CacheUserInfo(l.Value, userinfo);
                }

                var arrinfo = userinfo.Split(new string[] { "|" }, StringSplitOptions.None);
                // Three or more fields are read as username, password and domain. Fewer fields, or
                // no WcfL cookie, give null.
                if (arrinfo.Length > 2)
                {
                    var username = arrinfo[0];
                    var password = arrinfo[1];
                    var domain = arrinfo[2];
                    return new User(username, password, domain);
                }
            }
            return null;
        }
        static void CacheUserInfo(string cookie, string userinfo)
        {
            // Instead of evicting single entries, the whole cache is emptied once it reaches 10000
            // entries, so the new entry is then its only one.
            if (CookieDic.Count >= CookieDicCapacity)
            {
                CookieDic.Clear();
            }
            CookieDic[cookie] = userinfo;
        }
        public static string GetUserCode()
        {
            string v = "";
            return "ENCRYPTION_KEY_PLACEHOLDER" + v;
        }
        private static string GetCode()
        {
            return "ENCRYPTION_KEY_PLACEHOLDER";
        }
        /// <summary> 
        /// 获取ip地址 
        /// </summary> 
        /// <returns></returns> 
        public static string GetVisitorIPAddress(bool GetLan = false)
        {
            string visitorIPAddress = HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

            if (string.IsNullOrEmpty(visitorIPAddress))
            {
                visitorIPAddress = HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
            }

            if (string.IsNullOrEmpty(visitorIPAddress))
            {
                visitorIPAddress = HttpContext.Current.Request.UserHostAddress;
            }

            // The loopback address ::1 is treated like no address and forces the host lookup
            // below.
            if (string.IsNullOrEmpty(visitorIPAddress) || visitorIPAddress.Trim() == "::1")
            {
                GetLan = true;
                visitorIPAddress = string.Empty;
            }

            // The lookup runs only when no address is left, so a header address is returned
            // unchanged even when GetLan is true.
            if (GetLan && string.IsNullOrEmpty(visitorIPAddress))
            {
                //This is for Local(LAN) Connected ID Address 
                string stringHostName = Dns.GetHostName();
                //Get Ip Host Entry 
                IPHostEntry ipHostEntries = Dns.GetHostEntry(stringHostName);
                //Get Ip Address List 
                IPAddress[] arrIpAddress = ipHostEntries.AddressList;

                try
                {
                    visitorIPAddress = arrIpAddress[arrIpAddress.Length - 2].ToString();
                }
                catch
                {
                    try
                    {
                        visitorIPAddress = arrIpAddress[0].ToString();
                    }
                    catch
                    {
                        try
                        {
                            arrIpAddress = Dns.GetHostAddresses(stringHostName);
                            visitorIPAddress = arrIpAddress[0].ToString();
                        }
                        catch
                        {
                            visitorIPAddress = "127.0.0.1";
                        }
                    }
                }
            }

            return visitorIPAddress;
        }
    }
}
