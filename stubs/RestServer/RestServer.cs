// Stand-in for the REST service that RestApiClient calls: not that service, only an in-memory
// store of request bodies by path, served over HttpListener so the example and tests can run.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace ET.Core.Connectors.Stubs
{
    /// <summary>
    /// PUT and POST store the body and its content type under the request's path and answer 200
    /// with them; GET answers the stored body; DELETE removes it and answers it; GET or DELETE of a
    /// path with nothing stored answers 404.
    /// </summary>
    public class RestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Tuple<byte[], string>> _bodies = new ConcurrentDictionary<string, Tuple<byte[], string>>();

        public RestServer(string prefix)
        {
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private async Task ServeAsync()
        {
            // Ends with the exception GetContextAsync throws once Dispose has closed the listener.
            while (true)
            {
                Serve(await _listener.GetContextAsync());
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = request.Url.AbsolutePath;
            Tuple<byte[], string> body;

            if (request.HttpMethod == "PUT" || request.HttpMethod == "POST")
            {
                var buffer = new MemoryStream();
                request.InputStream.CopyTo(buffer);
                body = _bodies[path] = Tuple.Create(buffer.ToArray(), request.ContentType);
            }
            else if (request.HttpMethod == "DELETE" ? !_bodies.TryRemove(path, out body) : !_bodies.TryGetValue(path, out body))
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            response.ContentType = body.Item2;
            response.Close(body.Item1, false);
        }
    }
}
