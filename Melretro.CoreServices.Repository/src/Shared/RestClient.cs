using System;
using System.IO;
using System.Net;
using System.Text;

namespace Melretro.SQLelements.Common.Rest
{
    public enum HttpVerb
    {
        GET,
        POST,
        PUT,
        DELETE
    }

    /// <summary>
    /// Sends one JSON request to a REST endpoint and returns the response body.
    /// </summary>
    public class RestClient
    {
        /// <summary>
        /// Headers sent with every request of every client, such as the service's Authorization.
        /// </summary>
        public static readonly WebHeaderCollection StandardHeaders = new WebHeaderCollection();

        public RestClient()
        {
            Method = HttpVerb.GET;
            ContentType = "application/json";
        }

        public RestClient(string endpoint)
            : this()
        {
            EndPoint = endpoint;
        }

        public string EndPoint { get; set; }

        public HttpVerb Method { get; set; }

        public string ContentType { get; set; }

        /// <summary>
        /// The request body, sent as UTF-8 when not empty.
        /// </summary>
        public string PostData { get; set; }

        /// <summary>
        /// Sends the request. A status other than 2xx throws WebException.
        /// </summary>
        public string MakeRequest()
        {
            var request = (HttpWebRequest)WebRequest.Create(EndPoint);
            request.Method = Method.ToString();
            request.ContentType = ContentType;
            lock (StandardHeaders)
            {
                foreach (string name in StandardHeaders.AllKeys)
                {
                    request.Headers[name] = StandardHeaders[name];
                }
            }

            if (!string.IsNullOrEmpty(PostData))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(PostData);
                request.ContentLength = bytes.Length;
                using (Stream body = request.GetRequestStream())
                {
                    body.Write(bytes, 0, bytes.Length);
                }
            }
            else if (Method == HttpVerb.POST || Method == HttpVerb.PUT)
            {
                request.ContentLength = 0;
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
