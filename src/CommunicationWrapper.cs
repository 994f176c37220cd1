#region Imported Namespaces

using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Infrastructure.Common.Enums;

#endregion

namespace Wrapper
{
    public class CommunicationWrapper
    {
        #region Private Fields (Created By)

        private static readonly HttpClient mClient = new HttpClient();

        private readonly string mBaseAddress;

        #endregion

        #region Constructors (Created By)

        /// <summary>
        /// The API's base address, e.g. http://127.0.0.1:5080, is read from the environment
        /// variable named after it (LogsAPI).
        /// </summary>
        public CommunicationWrapper(APIs pApi)
        {
            mBaseAddress = Environment.GetEnvironmentVariable(pApi.ToString());
        }

        #endregion

        #region Public Methods (Created By)

        /// <summary>
        /// Posts pBody as JSON to the base address + pPath and reads the answer as T. Throws when
        /// there is no answer, after pTimeoutMs, or on a non-success status; it does not retry.
        /// </summary>
        public T Post<T>(string pPath, object pBody, int pTimeoutMs)
        {
            using (CancellationTokenSource timeout = new CancellationTokenSource(pTimeoutMs))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, mBaseAddress.TrimEnd('/') + pPath))
            {
                request.Content = new StringContent(JsonSerializer.Serialize(pBody), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = mClient.Send(request, timeout.Token))
                {
                    response.EnsureSuccessStatusCode();
                    using (Stream body = response.Content.ReadAsStream(timeout.Token))
                    {
                        return JsonSerializer.Deserialize<T>(body);
                    }
                }
            }
        }

        #endregion
    }
}
