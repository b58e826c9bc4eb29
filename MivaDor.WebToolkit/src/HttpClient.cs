/*
 * Wraps HttpWebRequest for downloads, GETs and POSTs whose response bodies come back as an
 * in-memory stream, a file or UTF-8 text. Each public call resets Progress, builds a request from
 * the instance settings in SetupRequest and reads the body through DownloadToStream. That reader
 * updates Progress, stores ResponseHeaders and polls AbortChecker. Instance state is shared by
 * every call. Each overload taking a RetryPolicy repeats the plain overload through
 * InvokeOrDefault and yields null once the policy's tries are used up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace MivaDor.WebToolkit
{
    public class HttpClient
    {
        /// <summary>
        /// MaxTries of zero or less means retry until success. The parameterless constructor gives
        /// one try with a 200 ms pause that is never reached, since no pause follows the last try.
        /// </summary>
        public class RetryPolicy
        {
            public static readonly RetryPolicy InstantUntilSuccess = new RetryPolicy(-1, TimeSpan.Zero);
            public static readonly RetryPolicy TryOnce = new RetryPolicy(1, TimeSpan.Zero);
            public int MaxTries { get; } = 1;
            public TimeSpan TimeBetweenTries { get; } = TimeSpan.FromMilliseconds(200);

            public RetryPolicy (int maxTries, TimeSpan timeBetweenTries)
            {
                this.MaxTries = maxTries;
                this.TimeBetweenTries = timeBetweenTries;
            }

            public RetryPolicy()
            {
            }
        }

        /// <summary>
        /// Calls del until one call returns without throwing. Every exception is caught, including
        /// the WebException that GetResponse throws for error status codes. A failed call never
        /// sets result, so exhausting the tries returns defaultValue. A successful return that is
        /// null or not a T also yields defaultValue.
        /// </summary>
        static T InvokeOrDefault<T>(Delegate del, int maxTries, TimeSpan interval, T defaultValue = default(T), params object[] parameters)
        {
            var result = defaultValue;
            var done = false;
            var i = 0;
            var quit = false;
            while (!done && !quit)
                try
                {
                    var r = del.DynamicInvoke(parameters);
                    if (r is T)
                        result = (T) r;
                    else
                        result = defaultValue;
                    done = true;
                }
                catch
                {
                    done = false;
                    // With maxTries 3: the first failure makes i 1 and sleeps, the second makes i
                    // 2 and sleeps, and the third makes i 3 and quits without sleeping. That gives
                    // three tries and two pauses. A maxTries of zero or less keeps quit false
                    // forever.
                    quit = (maxTries > 0) && ((++i) >= maxTries);
                    if (!quit)
                        Thread.Sleep(interval);
                }

            return result;
        }

        private static Uri ToUri(string url)
        {
            // Uri escapes what a URL may not hold, such as spaces, and keeps the %XX escapes
            // already there. Relative URLs are rejected with a UriFormatException.
            return new Uri(url, UriKind.Absolute);
        }


        /// <summary>
        /// HttpWebRequest takes the timeout as whole milliseconds, so SetupRequest truncates it to
        /// an int.
        /// </summary>
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(3);
        public int BufferSize { get; set; } = 1024*16;
        public string Accept { get; set; } = "";
        public string ContentType { get; set; } = "application/x-www-form-urlencoded";
        public string UserAgent { get; set; }
        public WebHeaderCollection RequestHeaders { get; } = new WebHeaderCollection();
        /// <summary>
        /// Polled once after each chunk is read, and true stops the download with the bytes read so
        /// far.
        /// </summary>
        public Func<bool> AbortChecker { get; set; }
        public delegate void OnProgressChangedHandler(double newValue);
        public event OnProgressChangedHandler OnProgressChanged;
        double _progress;
        public WebHeaderCollection ResponseHeaders { get; private set; }

        /// <summary>
        /// Holds a percentage from 0 to 100, or -1 when the response has no parsable
        /// Content-Length. Every assignment raises OnProgressChanged, including the per-chunk += in
        /// DownloadToStream.
        /// </summary>
        public double Progress
        {
            get { return _progress; }
            private set
            {
                _progress = value;
                OnProgressChanged?.Invoke(_progress);
            }
        }

        /// <summary>
        /// RequestHeaders are copied into each new request, and then the typed properties are set
        /// from this instance.
        /// </summary>
        HttpWebRequest SetupRequest(string url)
        {
            var r = (HttpWebRequest) WebRequest.Create(ToUri(url));
            r.Headers.Add(RequestHeaders);
            r.UserAgent = UserAgent;
            r.Accept = Accept;
            r.ContentType = ContentType;
            r.Timeout = (int) Timeout.TotalMilliseconds;
            return r;
        }

        MemoryStream DownloadToStream(HttpWebRequest request)
        {
            using (var webResponse = request.GetResponse())
            {
                // ResponseHeaders is replaced on every request, so it reflects the most recent
                // response.
                ResponseHeaders = webResponse.Headers;
                int length;
                // If the parse fails, length is left at 0, which also turns off the per-chunk
                // progress updates below.
                var canReport = int.TryParse(webResponse.Headers["Content-Length"], out length);
                if (!canReport)
                    Progress = -1;

                using (var stream = webResponse.GetResponseStream())
                {

                    if (stream == null)
                        return null;
                    var content = new MemoryStream();
                    var buffer = new byte[BufferSize];
                    int bytesRead;
                    do
                    {
                        bytesRead = stream.Read(buffer, 0, BufferSize);
                        content.Write(buffer, 0, bytesRead);
                        // Each chunk adds its share of the whole. For example, with Content-Length
                        // 1000, a 400-byte read adds 40.
                        if (length > 0)
                            Progress += 100.0*bytesRead/length;
                        if ((AbortChecker != null) && AbortChecker())
                            break;
                    } while (bytesRead > 0);

                    // The stream is rewound so that callers read it from the start.
                    content.Seek(0, SeekOrigin.Begin);
                    return content;
                }
            }
        }

        public MemoryStream Download(string url)
        {
            // No Method is set here, so HttpWebRequest's default of GET applies.
            Progress = 0;
            var r = SetupRequest(url);
            return DownloadToStream(r);
        }

        public MemoryStream Download(string url, RetryPolicy retryPolicy)
        {
            return InvokeOrDefault<MemoryStream>(
                (Func<MemoryStream>) (() => Download(url)),
                retryPolicy.MaxTries,
                retryPolicy.TimeBetweenTries
                );
        }

        public FileInfo Download(string url, string destinationFilePath)
        {
            var destinationDirectoryPath = Path.GetDirectoryName(destinationFilePath);
            // Path.GetDirectoryName returns null for a root path, and the check skips creating a
            // directory then.
            if ((destinationDirectoryPath != null) && (!Directory.Exists(destinationDirectoryPath)))
                Directory.CreateDirectory(destinationDirectoryPath);
            using (var ms = Download(url))
            {
                if (ms == null)
                    return null;
                // FileMode.Create overwrites any existing file at the destination.
                using (var fs = new FileStream(destinationFilePath, FileMode.Create))
                {
                    var buff = ms.ToArray();
                    fs.Write(buff, 0, buff.Length);
                }
                return new FileInfo(destinationFilePath);
            }
        }

        public FileInfo Download(string url, string destinationFilePath, RetryPolicy retryPolicy)
        {
            return InvokeOrDefault<FileInfo>(
                (Func<FileInfo>) (() => Download(url, destinationFilePath)),
                retryPolicy.MaxTries,
                retryPolicy.TimeBetweenTries
                );
        }

        public string Get(string url)
        {
            Progress = 0;
            var r = SetupRequest(url);
            r.Method = "GET";
            using (var ms = DownloadToStream(r))
            {
                if (ms == null)
                    return null;
                // The body is decoded as UTF-8.
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }


        public string Get(string url, RetryPolicy retryPolicy)
        {
            return InvokeOrDefault<string>(
                (Func<string>) (() => Get(url)),
                retryPolicy.MaxTries,
                retryPolicy.TimeBetweenTries
                );
        }

        public string Post(string url, string contentBody)
        {
            Progress = 0;
            var r = SetupRequest(url);
            r.Method = "POST";

            // A null or empty body sends no request stream at all.
            if ((contentBody != null) && contentBody.Any())
            {
                var content = Encoding.UTF8.GetBytes(contentBody);
                // ContentLength must be the byte count, not the character count. For example, "é"
                // is one character but two UTF-8 bytes.
                r.ContentLength = content.Length;

                using (var stream = r.GetRequestStream())
                {
                    stream.Write(content, 0, content.Length);
                }
            }

            using (var ms = DownloadToStream(r))
            {
                if (ms == null)
                    return null;
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }


        public string Post(string url, string contentBody, RetryPolicy retryPolicy)
        {
            return InvokeOrDefault<string>(
                (Func<string>) (() => Post(url, contentBody)),
                retryPolicy.MaxTries,
                retryPolicy.TimeBetweenTries
                );
        }


        /// <summary>
        /// Builds a form body that matches the default ContentType. Each value is escaped with
        /// Uri.EscapeDataString, and keys are used as given. For example, {"q": "a b", "n": "1"}
        /// becomes "q=a%20b&amp;n=1". An empty dictionary gives an empty string, so no body is
        /// sent.
        /// </summary>
        public string Post(string url, IDictionary<string, string> parameters)
        {
            var parameterStrings = parameters.Select(
                kvp => $"{kvp.Key}={Uri.EscapeDataString(kvp.Value)}"
                ).ToArray();
            var parametersString = string.Join("&", parameterStrings);
            return Post(url, parametersString);
        }

        /// <summary>
        /// Each retry rebuilds the form body and restarts Progress at 0.
        /// </summary>
        public string Post(string url, IDictionary<string, string> parameters, RetryPolicy retryPolicy)
        {
            return InvokeOrDefault<string>(
                (Func<string>) (() => Post(url, parameters)),
                retryPolicy.MaxTries,
                retryPolicy.TimeBetweenTries
                );
        }
    }
}
