using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using Bririlix.Extensions;
using Newtonsoft.Json;

namespace MiddlewareService.Services
{
    /// <summary>
    /// HTTP client of the equipment API: every call goes to {MiddlewareUri}/api/{route} with the
    /// API version and the kiosk name in the query and the API key in the X-Api-Key header, and
    /// reports its status (a synthetic 503 when the call fails).
    /// </summary>
    public class EquipmentApiClient : IDisposable
    {
        private const string API_VERSION = "3.1";

        private readonly HttpClient http;
        private readonly string query;
        private readonly CancellationToken token;
        private readonly Action<HttpResponseMessage> report;

        public EquipmentApiClient(string uri, string apiKey, string name, CancellationToken token, Action<HttpResponseMessage> report)
        {
            http = new HttpClient() { BaseAddress = new Uri(uri.TrimEnd('/') + "/api/") };
            http.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
            query = new Dictionary<string, string>() { { "api-version", API_VERSION }, { "name", name ?? string.Empty } }.ToQueryString();
            this.token = token;
            this.report = report;
        }

        /// <summary>
        /// The deserialized body, or null when the call failed.
        /// </summary>
        public T Get<T>(string route) where T : class
        {
            string body = Send(new HttpRequestMessage(HttpMethod.Get, route + query));
            return body == null ? null : JsonConvert.DeserializeObject<T>(body);
        }

        /// <summary>
        /// Posts the item as JSON; true when the API accepted it.
        /// </summary>
        public bool Post(string route, object item)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, route + query)
            {
                Content = new StringContent(JsonConvert.SerializeObject(item), Encoding.UTF8, "application/json")
            }) != null;
        }

        private string Send(HttpRequestMessage request)
        {
            string body = null;
            HttpResponseMessage state;
            try
            {
                using (var response = http.Send(request, token))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (var reader = new StreamReader(response.Content.ReadAsStream(token)))
                        {
                            body = reader.ReadToEnd();
                        }
                    }
                    // Only the status is kept, never the response's content stream.
                    state = new HttpResponseMessage(response.StatusCode) { ReasonPhrase = response.ReasonPhrase ?? response.StatusCode.ToString() };
                }
            }
            catch (Exception ex)
            {
                state = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable) { ReasonPhrase = ex.Message.ReplaceLineEndings(" ") };
            }
            if (!token.IsCancellationRequested)
            {
                report(state);
            }
            return body;
        }

        public void Dispose()
        {
            http.Dispose();
        }
    }
}
