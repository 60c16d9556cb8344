/*
 * WebClient whose HTTP requests share one CookieContainer, so cookies set by a response go out on
 * later requests from the same client.
 */
using System;
using System.Net;

namespace Xamarin.Components
{
	class CookieClient : WebClient
	{
		public CookieContainer Cookies { get; set; }		

		public CookieClient()
		{
			Cookies = new CookieContainer();
		}

		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest request = base.GetWebRequest(address);
			if (request is HttpWebRequest) (request as HttpWebRequest).CookieContainer = Cookies;
			return request;
		}
	}
}
