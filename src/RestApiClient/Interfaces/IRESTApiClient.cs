/*
 * Declares an asynchronous REST client with a method pair per HTTP verb, each taking a resource
 * path plus an optional timeout, cancellation token and extra headers. Generic forms yield the
 * response body as a typed value and the others only complete; Post and Put also carry a request
 * value, typed apart from the result in their two-parameter forms.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ET.Core.Connectors.RestApiClient.Interfaces
{
    /// <summary>
    /// Named arguments bind to the parameter names of the type the caller holds, so resourcePath:
    /// works through this interface even where an implementation names the parameter differently.
    /// </summary>
    public interface IRESTApiClient
    {
        Task<T> DeleteAsync<T>(
            string resourcePath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null);

        /// <summary>
        /// The overloads differ only by generic arity, and T appears only in the return type, so
        /// DeleteAsync&lt;T&gt; must be called with an explicit type argument.
        /// </summary>
        Task DeleteAsync(
            string resourcePath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null);

        Task<T> GetAsync<T>(
            string resourcePath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null);

        Task GetAsync(
            string resourcePath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null);

        Task PostAsync<T>(
            T value,
            string resourcePath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null);

        Task<TReturn> PostAsync<TValue, TReturn>(
            TValue value,
            string resourcePath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null);

        Task PutAsync<T>(
            T value,
            string resourcePath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null);

        Task<TReturn> PutAsync<TValue, TReturn>(
            TValue value,
            string resourcePath,
            TimeSpan? timeout = null,
            CancellationToken cancellationToken = default,
            Dictionary<string, string> customHeaders = null);
    }
}
