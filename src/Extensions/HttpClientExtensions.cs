/*
 * Posts a value as XML through the formatting library, as an extension on any HttpClient.
 */
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Threading;
using System.Threading.Tasks;

namespace ET.Core.Connectors.Extensions
{
    public static class HttpClientExtensions
    {
        public static Task<HttpResponseMessage> PostAsXmlWithSerializerAsync<T>(this HttpClient client, string requestUri, T value, CancellationToken cancellationToken)
        {
            // UseXmlSerializer picks XmlSerializer over the default DataContractSerializer, so the
            // body follows XmlSerializer rules.
            MediaTypeFormatter formatter = new XmlMediaTypeFormatter { UseXmlSerializer = true };

            return client.PostAsync(requestUri, value, formatter, cancellationToken);
        }
    }
}
