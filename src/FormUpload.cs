/*
 * Builds a whole multipart/form-data body in memory from a dictionary and sends it in one POST
 * with the given user agent and the cookie jar from Utility.GetCookieJar. Each entry becomes one
 * part under a random boundary. Any value that is not a FileParameter is written through
 * string.Format, so its ToString text is sent. A WebException that carries a response is turned
 * into that response, so callers read the server's answer on error statuses too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Xamarin.Components
{
	/// <summary>
	/// Posts a multipart/form-data request carrying the cookie jar: string values go as fields,
	/// FileParameter values as file parts.
	/// </summary>
	static class FormUpload
	{
		public class FileParameter
		{
			public byte[] File { get; set; }
			public string FileName { get; set; }
		}

		public static HttpWebResponse MultipartFormDataPost (string url, string userAgent, Dictionary<string, object> postParameters)
		{
			// The "N" format gives 32 hex digits with no hyphens, so the boundary is 42 characters
			// long.
			var boundary = "----------" + Guid.NewGuid ().ToString ("N");
			var body = new MemoryStream ();
			foreach (var param in postParameters) {
				var file = param.Value as FileParameter;
				var header = file != null
					? string.Format ("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: application/octet-stream\r\n\r\n", boundary, param.Key, file.FileName)
					: string.Format ("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}", boundary, param.Key, param.Value);
				var headerBytes = Encoding.UTF8.GetBytes (header);
				body.Write (headerBytes, 0, headerBytes.Length);
				if (file != null)
					body.Write (file.File, 0, file.File.Length);
				// Every part ends with CRLF, so the next boundary line starts on its own line; for
				// a file part, the CRLF follows the raw bytes.
				body.Write (Encoding.UTF8.GetBytes ("\r\n"), 0, 2);
			}
			// The closing boundary carries a trailing "--" to mark the end of the body.
			var footer = Encoding.UTF8.GetBytes ("--" + boundary + "--\r\n");
			body.Write (footer, 0, footer.Length);

			var request = (HttpWebRequest)WebRequest.Create (url);
			request.Method = "POST";
			request.ContentType = "multipart/form-data; boundary=" + boundary;
			request.UserAgent = userAgent;
			request.CookieContainer = Utility.GetCookieJar ();
			// The body is buffered in full first, so ContentLength is exact before the request
			// stream is opened.
			request.ContentLength = body.Length;
			using (var requestStream = request.GetRequestStream ())
				body.WriteTo (requestStream);

			try {
				// A WebException with no response, such as a failed connection, is not caught and
				// reaches the caller.
				return (HttpWebResponse)request.GetResponse ();
			} catch (WebException e) when (e.Response != null) {
				// A refusal still carries the server's JSON answer.
				return (HttpWebResponse)e.Response;
			}
		}
	}
}
