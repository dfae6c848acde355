// Replacement for ServiceStack's JsonServiceClient (ServiceStack.Client is not served on NuGet), with only the
// members PeldeLia calls. Get sends the request DTO by ServiceStack's predefined route for routeless DTOs,
// GET {BaseUri}json/reply/{RequestName}?{properties as a query string, nested objects in JSV}, and reads the
// JSON answer; ServiceStack.Text does the query string and the JSON. Failures surface as WebException.
using System;
using System.IO;
using System.Net;
using ServiceStack.Text;

namespace ServiceStack
{
    public class JsonServiceClient
    {
        public JsonServiceClient(string baseUri)
        {
            BaseUri = baseUri == null || baseUri.EndsWith("/") ? baseUri : baseUri + "/";
        }

        public string BaseUri { get; }

        public TimeSpan? Timeout { get; set; }

        public TResponse Get<TResponse>(IReturn<TResponse> requestDto)
        {
            var query = QueryStringSerializer.SerializeToString(requestDto);
            var url = BaseUri + "json/reply/" + requestDto.GetType().Name + (string.IsNullOrEmpty(query) ? "" : "?" + query);

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Accept = "application/json";
            if (Timeout.HasValue)
            {
                request.Timeout = (int)Timeout.Value.TotalMilliseconds;
                request.ReadWriteTimeout = (int)Timeout.Value.TotalMilliseconds;
            }

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                return JsonSerializer.DeserializeFromStream<TResponse>(stream);
            }
        }
    }
}
