using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Docker.Core.IPC
{
    public static class HttpClientExtensions
    {
        /// <summary>
        /// GETs the path and reads its JSON answer; a status other than success throws.
        /// </summary>
        public static async Task<T> GetJsonAsync<T>(this HttpClient client, string path, CancellationToken cancellationToken)
        {
            using (var response = await client.GetAsync(path, cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                return JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}
