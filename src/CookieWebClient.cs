/*
 * A WebClient whose HTTP requests share the cookie container held in MyCookieContainer, so cookies
 * stored from one response are sent with later requests.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows;

namespace lanriNor
{
    #region Cookie-keeping web client
    public class CookieWebClient : WebClient
    {
        public CookieContainer MyCookieContainer;

        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            HttpWebRequest webRequest = request as HttpWebRequest;
            // Requests that are not HTTP, and any request made while the container is null, are
            // returned unchanged.
            if (webRequest != null && MyCookieContainer != null)
            {
                webRequest.CookieContainer = MyCookieContainer;
            }
            return request;
        }
    }

    #endregion

}
