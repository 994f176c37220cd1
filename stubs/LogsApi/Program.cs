// Stand-in for the LogsAPI server, which cannot be had here: not the real service. It takes
// POST /logs/Create with a CustomLog body, prints one line per entry and answers true.

#region Imported Namespaces

using System;
using System.Net;
using System.Text;
using System.Text.Json;
using Logging;

#endregion

namespace LogsApi
{
    /// <summary>
    /// Serves requests one at a time on a single HttpListener until the process is killed: any
    /// other method or path gets 404, and a body that does not read as CustomLog JSON gets 400.
    /// </summary>
    public static class Program
    {
        #region Public Methods (Created By)

        public static void Main(string[] pArgs)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(pArgs.Length > 0 ? pArgs[0] : "http://127.0.0.1:5080/");
            listener.Start();
            Console.WriteLine("LogsApi stand-in listening on " + String.Join(", ", listener.Prefixes));

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/logs/Create")
                    response.StatusCode = 404;
                else
                {
                    CustomLogger.CustomLog log = null;
                    try
                    {
                        log = JsonSerializer.Deserialize<CustomLogger.CustomLog>(context.Request.InputStream);
                    }
                    catch (JsonException) { }

                    if (log == null)
                        response.StatusCode = 400;
                    else
                    {
                        Console.WriteLine(log.Date.ToString("yyyy-MM-dd HH:mm:ss") + " venue=" + log.VenueId + " type=" + log.LogType + " category=" + log.LogCategory + " message=" + log.Message + " exception=" + log.Exception?.Replace(Environment.NewLine, " "));
                        byte[] answer = Encoding.UTF8.GetBytes("true");
                        response.ContentType = "application/json";
                        response.OutputStream.Write(answer, 0, answer.Length);
                    }
                }
                response.Close();
            }
        }

        #endregion
    }
}
