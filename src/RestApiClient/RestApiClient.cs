/*
 * Sends HTTP requests through one HttpClient per instance and turns responses into typed results.
 * Every verb method hands a lambda to one of two ExecuteAsync helpers, which first call GetClient
 * to apply timeout and headers to the shared client, then run the request and throw on a
 * non-success status. Typed calls read the body as a string and deserialize it as XML or JSON
 * according to a flag fixed at construction; constructing any instance also resets the
 * process-wide TLS setting.
 */
using ET.Core.Connectors.Extensions;
using ET.Core.Connectors.RestApiClient.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ET.Core.Connectors.RestApiClient
{
    public class RestApiClient : IRESTApiClient
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Set only by the bool constructor; when true, the two-type PostAsync sends XML and every
        /// typed result is parsed as XML. The other Post and Put methods send JSON regardless.
        /// </summary>
        private readonly bool _isXml;

        /// <summary>
        /// Chains to the HttpClient constructor first, so the security protocol is set before
        /// _isXml is assigned.
        /// </summary>
        public RestApiClient(bool isXml = false) : this(new HttpClient())
        {
            _isXml = isXml;
        }

        /// <summary>
        /// Leaves _isXml false, so an injected client always works with JSON request and response
        /// bodies.
        /// </summary>
        public RestApiClient(HttpClient httpClient)
        {
            _httpClient = httpClient;
            ConfigureSecurityProtocol();
        }

        /// <summary>
        /// Sets a static, process-wide value, so it affects other connections made through
        /// ServicePointManager too; SystemDefault lets the operating system choose the TLS version.
        /// </summary>
        public static void ConfigureSecurityProtocol()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
        }

        public async Task<T> DeleteAsync<T>(string uriPath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null)
        {
            return await ExecuteAsync<T>(client => client.DeleteAsync(uriPath, cancellationToken), timeout, cancellationToken, customHeaders);
        }

        public async Task DeleteAsync(string uriPath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null)
        {
            await ExecuteAsync(client => client.DeleteAsync(uriPath, cancellationToken), timeout, cancellationToken, customHeaders);
        }

        public async Task<T> GetAsync<T>(string uriPath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null)
        {
            return await ExecuteAsync<T>(client => client.GetAsync(uriPath, cancellationToken), timeout, cancellationToken, customHeaders);
        }

        public async Task GetAsync(string uriPath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null)
        {
            await ExecuteAsync(client => client.GetAsync(uriPath, cancellationToken), timeout, cancellationToken, customHeaders);
        }

        public async Task PostAsync<T>(T value,
            string uriPath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null)
        {
            // Sends JSON even when _isXml is true, and the response body is not read.
            await ExecuteAsync(client => client.PostAsJsonAsync(uriPath, value, cancellationToken), timeout, cancellationToken, customHeaders);
        }

        public async Task<TReturn> PostAsync<TValue, TReturn>(TValue value,
            string uriPath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null)
        {
            // When _isXml is true the body is serialized with XmlSerializer, and the result is
            // parsed by the same flag, so request and response formats always match here.
            return await ExecuteAsync<TReturn>(client => _isXml ? client.PostAsXmlWithSerializerAsync(uriPath, value, cancellationToken)
                : client.PostAsJsonAsync(uriPath, value, cancellationToken), timeout, cancellationToken, customHeaders);
        }

        public async Task PutAsync<T>(T value,
            string uriPath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null)
        {
            await ExecuteAsync(client => client.PutAsJsonAsync(uriPath, value, cancellationToken), timeout, cancellationToken, customHeaders);
        }

        public async Task<TReturn> PutAsync<TValue, TReturn>(TValue value,
            string uriPath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null)
        {
            return await ExecuteAsync<TReturn>(client => client.PutAsJsonAsync(uriPath, value, cancellationToken), timeout, cancellationToken, customHeaders);
        }

        /// <summary>
        /// Mutates and returns the shared client. Timeout is set only when it differs from the
        /// client's, since HttpClient rejects a Timeout change once it has sent a request: the same
        /// timeout may be passed on every call, but a different one after the first call throws
        /// InvalidOperationException.
        /// </summary>
        protected virtual HttpClient GetClient(TimeSpan? timeout = null, CancellationToken cancellationToken = default, Dictionary<string, string> customHeaders = null)
        {
            if (timeout != null && timeout.Value != _httpClient.Timeout)
            {
                _httpClient.Timeout = timeout.Value;
            }

            // Calls at once on the shared client would otherwise race on its headers.
            lock (_httpClient.DefaultRequestHeaders)
            {
                // A null header map counts as empty; headers added here stay on
                // DefaultRequestHeaders and go out with every later request on this client, not
                // just this call.
                foreach (var kvp in (customHeaders ?? new Dictionary<string, string>()))
                {
                    //delete headers if exist to make values update
                    if (_httpClient.DefaultRequestHeaders.Contains(kvp.Key))
                    {
                        _httpClient.DefaultRequestHeaders.Remove(kvp.Key);
                    }

                    // Add appends to an existing header, so without the Remove above a value "1"
                    // followed by "2" would send both; content headers such as Content-Type make
                    // Add throw InvalidOperationException.
                    _httpClient.DefaultRequestHeaders.Add(kvp.Key, kvp.Value);
                }
            }

            return _httpClient;
        }

        /// <summary>
        /// A null response gives default(T). Otherwise the body is read first, then a non-2xx
        /// status throws HttpRequestException, so for example a 404 never reaches deserialization.
        /// </summary>
        private async Task<T> ExecuteAsync<T>(Func<HttpClient, Task<HttpResponseMessage>> action,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null)
        {
            var client = GetClient(timeout, cancellationToken, customHeaders);
            var response = await action(client).ConfigureAwait(false);
            if (response != null)
            {
                var responseContent = await (response.Content?.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode) response.EnsureSuccessStatusCode();
                // The format follows _isXml alone, not the response's Content-Type header.
                return _isXml ? responseContent.DeserializeFromXmlStringWithSplit<T>() : JsonConvert.DeserializeObject<T>(responseContent);
            }
            return default;
        }

        /// <summary>
        /// Used where no result is wanted: the body is never read, a null response completes
        /// quietly and a non-2xx status throws HttpRequestException.
        /// </summary>
        private async Task ExecuteAsync(Func<HttpClient, Task<HttpResponseMessage>> action,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null)
        {
            var client = GetClient(timeout, cancellationToken, customHeaders);
            var response = await action(client).ConfigureAwait(false);
            if (response != null)
            {
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
