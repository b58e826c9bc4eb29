/*
 * Runs HttpClient against a local TestServer whose handler records the request and writes the
 * reply. The tests fix which headers and URL escapes reach the server, how POST encodes text or
 * fields, where downloads leave their data, how AbortChecker ends a read, and how a RetryPolicy
 * turns repeated failures into null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using MivaDor.WebToolkit;
using Xunit;

namespace MivaDor.Tests
{
    public class HttpClientTests
    {
        const string Body = "héllo wörld ✓ from the test server";

        static TestServer BodyServer() => new TestServer(c => TestServer.Reply(c, Body));

        [Fact]
        public void GetSendsTheClientHeadersAndReturnsTheBodyWithProgress()
        {
            string seen = null;
            using (var server = new TestServer(c =>
            {
                var h = c.Request.Headers;
                seen = $"{c.Request.RawUrl}|{h["User-Agent"]}|{h["Accept"]}|{h["X-Token"]}";
                c.Response.Headers["X-Server"] = "test";
                TestServer.Reply(c, Body);
            }))
            {
                var client = new HttpClient { UserAgent = "MivaDorTest", Accept = "text/plain" };
                client.RequestHeaders["X-Token"] = "42";
                var progress = new List<double>();
                client.OnProgressChanged += progress.Add;

                Assert.Equal(Body, client.Get(server.Url + "a%2Fb c?q=x%26y"));
                // The space is escaped to %20, while the already escaped %2F and %26 reach the
                // server unchanged.
                Assert.Equal("/a%2Fb%20c?q=x%26y|MivaDorTest|text/plain|42", seen);
                Assert.Equal("test", client.ResponseHeaders["X-Server"]);
                Assert.Equal(0, progress[0]);
                // Progress starts at 0 and ends at 100, compared to six decimal places because it
                // is a double.
                Assert.Equal(100, progress[progress.Count - 1], 6);
            }
        }

        [Fact]
        public void PostSendsATextBodyOrEscapedFormFields()
        {
            using (var server = new TestServer(c =>
                TestServer.Reply(c, c.Request.ContentType + "|" + TestServer.ReadBody(c.Request))))
            {
                var client = new HttpClient { ContentType = "text/plain" };
                Assert.Equal("text/plain|plain ✓", client.Post(server.Url, "plain ✓"));

                client = new HttpClient();
                var fields = new Dictionary<string, string> { { "q", "a b" }, { "r", "x&y" } };
                // Fields are joined with & and each value is percent-escaped, so "a b" becomes
                // a%20b and "x&y" becomes x%26y.
                Assert.Equal("application/x-www-form-urlencoded|q=a%20b&r=x%26y", client.Post(server.Url, fields));
            }
        }

        [Fact]
        public void DownloadToMemoryIsReadFromItsStart()
        {
            using (var server = BodyServer())
            using (var ms = new HttpClient().Download(server.Url))
            {
                // The returned stream must be rewound, or ReadToEnd would give an empty string.
                Assert.Equal(0, ms.Position);
                Assert.Equal(Body, new StreamReader(ms).ReadToEnd());
            }
        }

        [Fact]
        public void DownloadToFileCreatesTheMissingFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var path = Path.Combine(folder, "sub", "body.txt");
            try
            {
                using (var server = BodyServer())
                {
                    var file = new HttpClient().Download(server.Url, path);
                    Assert.Equal(path, file.FullName);
                    Assert.Equal(Body, File.ReadAllText(path));
                }
            }
            finally
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AbortCheckerEndsTheReadAfterTheFirstChunk()
        {
            using (var server = BodyServer())
            {
                var checks = 0;
                // checks starts at 0, so ++checks > 0 is true on the first call: the client stops
                // after the first 4-byte chunk and never asks the checker again.
                var client = new HttpClient { BufferSize = 4, AbortChecker = () => ++checks > 0 };
                var bytes = client.Download(server.Url).ToArray();
                Assert.Equal(1, checks);
                Assert.NotEmpty(bytes);
                // With 4 bytes the chunk is h, the two bytes of é and l, so the decoded text is a
                // whole prefix of Body.
                Assert.StartsWith(Encoding.UTF8.GetString(bytes), Body);
                Assert.True(bytes.Length <= 4);
            }
        }

        [Fact]
        public void RetryPolicyTriesMaxTriesTimesThenReturnsNull()
        {
            using (var server = new TestServer(c => TestServer.Reply(c, "failed", 500)))
            {
                var client = new HttpClient();
                // Every reply is a 500, so all three tries fail and Get returns null instead of
                // throwing.
                Assert.Null(client.Get(server.Url, new HttpClient.RetryPolicy(3, TimeSpan.FromMilliseconds(10))));
                Assert.Equal(3, server.Requests);
                // Without a policy the same failure surfaces as a WebException, and a relative URL
                // is rejected as a UriFormatException.
                Assert.Throws<WebException>(() => client.Get(server.Url));
                Assert.Throws<UriFormatException>(() => client.Get("relative/path"));
            }
        }
    }
}
