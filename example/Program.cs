/*
 * Starts the in-memory RestServer at the prefix given as the first argument, or at a loopback
 * default, and sends one RestApiClient through post, get, put and delete calls on items paths,
 * printing each result. After items/1 is deleted, a further GET for it is caught as
 * HttpRequestException and its message is printed. A second client, built with true, then posts
 * and reads back item 3. The using block closes the server's listener once every call has
 * finished.
 */
using ET.Core.Connectors.Stubs;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace ET.Core.Connectors.Example
{
    public class Item
    {
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Prints as "Id Name", so Id 1 with Name "first" shows as "1 first".
        /// </summary>
        public override string ToString() => $"{Id} {Name}";
    }

    /// <summary>
    /// Runs each call of RestApiClient once against the stand-in REST service in stubs/ and prints
    /// what came back.
    /// </summary>
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            using (new RestServer(prefix))
            {
                var client = new RestApiClient.RestApiClient();
                // The timeout goes on the first call: the shared HttpClient refuses a different one later.
                var created = await client.PostAsync<Item, Item>(new Item { Id = 1, Name = "first" }, prefix + "items/1",
                    TimeSpan.FromSeconds(10), customHeaders: new Dictionary<string, string> { { "X-Example", "1" } });
                Console.WriteLine($"PostAsync<TValue, TReturn> items/1: {created}");
                // The server stores this body under /items/2. This overload hands back no item, so
                // only completion is printed.
                await client.PostAsync(new Item { Id = 2, Name = "second" }, prefix + "items/2");
                Console.WriteLine("PostAsync<T> items/2: done");
                Console.WriteLine($"GetAsync<T> items/1: {await client.GetAsync<Item>(prefix + "items/1")}");
                Console.WriteLine($"GetAsync<T> items/2: {await client.GetAsync<Item>(prefix + "items/2")}");
                var updated = await client.PutAsync<Item, Item>(new Item { Id = 2, Name = "second, updated" }, prefix + "items/2");
                Console.WriteLine($"PutAsync<TValue, TReturn> items/2: {updated}");
                Console.WriteLine($"DeleteAsync<T> items/1: {await client.DeleteAsync<Item>(prefix + "items/1")}");
                try
                {
                    // Item 1 was deleted just above, so the server has nothing at this path and
                    // answers 404.
                    await client.GetAsync(prefix + "items/1");
                }
                catch (HttpRequestException e)
                {
                    Console.WriteLine($"GetAsync items/1: {e.Message}");
                }

                // The server keeps whatever body and content type it receives, so items stored by
                // this client come back in the same form.
                var xmlClient = new RestApiClient.RestApiClient(true);
                var xmlCreated = await xmlClient.PostAsync<Item, Item>(new Item { Id = 3, Name = "third, as XML" }, prefix + "items/3");
                Console.WriteLine($"XML PostAsync<TValue, TReturn> items/3: {xmlCreated}");
                Console.WriteLine($"XML GetAsync<T> items/3: {await xmlClient.GetAsync<Item>(prefix + "items/3")}");
            }
        }
    }
}
