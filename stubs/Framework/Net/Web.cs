// Replacement for the maker's library (Util.Net): plain HTTP requests, handed on to HttpWebRequest
// (synchronous calls) and HttpClient (asynchronous calls).
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Util.Net
{
    public static class Web
    {
        /// <summary>Timeout of a request when the caller gives none (seconds).</summary>
        const int DefaultTimeoutSeconds = 100;

        /// <summary>GETs <paramref name="url"/> and returns the body; throws on a network error or a non-2xx status.</summary>
        public static string HttpGet(string url)
        {
            int statusCode = 0;
            string body = HttpGet(url, DefaultTimeoutSeconds, ref statusCode);
            if (statusCode < 200 || statusCode > 299)
                throw new WebException(string.Format("GET {0} answered {1}", url, statusCode), WebExceptionStatus.ProtocolError);
            return body;
        }

        /// <summary>
        /// GETs <paramref name="url"/> with a timeout in seconds and returns the body whatever the
        /// status, which goes to <paramref name="statusCode"/>. A network error throws.
        /// </summary>
        public static string HttpGet(string url, int timeout, ref int statusCode)
        {
            if (url == null)
                throw new ArgumentNullException("url");
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = timeout > 0 ? timeout * 1000 : DefaultTimeoutSeconds * 1000;
            request.ReadWriteTimeout = request.Timeout;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex)
            {
                response = ex.Response as HttpWebResponse;
                if (response == null)
                    throw;
            }
            using (response)
            {
                statusCode = (int)response.StatusCode;
                return ReadBody(response);
            }
        }

        static string ReadBody(HttpWebResponse response)
        {
            Encoding encoding = Encoding.UTF8;
            if (!string.IsNullOrEmpty(response.CharacterSet))
            {
                try
                {
                    encoding = Encoding.GetEncoding(response.CharacterSet);
                }
                catch (ArgumentException)
                {
                }
            }
            using (var stream = response.GetResponseStream())
            using (var reader = new StreamReader(stream, encoding))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Downloads <paramref name="url"/> into <paramref name="filePath"/> (created or overwritten).
        /// <paramref name="progress"/>, when given, gets (bytes so far, total or -1). A non-2xx status
        /// throws and leaves no file.
        /// </summary>
        public static async Task HttpGetAsync(string url, string filePath, Action<long, long> progress, CancellationToken cancellationToken)
        {
            if (url == null)
                throw new ArgumentNullException("url");
            if (filePath == null)
                throw new ArgumentNullException("filePath");
            using (var client = new HttpClient())
            {
                client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
                using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    long total = response.Content.Headers.ContentLength ?? -1;
                    bool done = false;
                    try
                    {
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[81920];
                            long sofar = 0;
                            int read;
                            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                            {
                                await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                                sofar += read;
                                if (progress != null)
                                    progress(sofar, total);
                            }
                        }
                        done = true;
                    }
                    finally
                    {
                        if (!done && File.Exists(filePath))
                            File.Delete(filePath);
                    }
                }
            }
        }

        /// <summary>POSTs <paramref name="data"/> (application/octet-stream) and returns the answer's body; a non-2xx status throws.</summary>
        public static async Task<string> HttpPostAsync(string url, byte[] data, TimeSpan timeout)
        {
            if (url == null)
                throw new ArgumentNullException("url");
            using (var client = new HttpClient())
            {
                client.Timeout = timeout;
                using (var content = new ByteArrayContent(data ?? new byte[0]))
                {
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                    using (var response = await client.PostAsync(url, content).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
