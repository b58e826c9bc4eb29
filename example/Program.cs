/*
 * Takes a URL and a file path from the command line, stores the URL in an observable settings
 * object that prints each property change, then fetches it through one HttpClient as a GET, a form
 * POST and a download to the file. All three calls share one retry policy and the client's
 * progress handler, and Print shows each result or a fallback line when it is null.
 */
using System;
using System.Collections.Generic;
using MivaDor.Settings;
using MivaDor.WebToolkit;

namespace MivaDor.Example
{
    class ExampleSettings : ObservableObject
    {
        string url;
        public string Url { get { return url; } set { Set(ref url, value); } }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- URL FILE");
                return 1;
            }

            var settings = new ExampleSettings();
            settings.PropertyChanged += (s, e) => Console.WriteLine($"settings: {e.PropertyName} changed");
            settings.Url = args[0];

            var client = new HttpClient { UserAgent = "MivaDor.Example" };
            client.OnProgressChanged += progress => Console.WriteLine($"progress: {progress:0}%");
            var policy = new HttpClient.RetryPolicy(3, TimeSpan.FromMilliseconds(200));

            Print("Get", client.Get(settings.Url, policy));
            var fields = new Dictionary<string, string> { { "name", "Miva Dor" }, { "note", "salt & pepper" } };
            Print("Post", client.Post(settings.Url, fields, policy));
            var file = client.Download(settings.Url, args[1], policy);
            // The file is checked for null before FullName and Length are read, so a failed
            // download reaches Print's fallback.
            Print("Download", file == null ? null : $"saved {file.FullName} ({file.Length} bytes)");
            return 0;
        }

        static void Print(string call, string result)
        {
            Console.WriteLine(result ?? $"{call}: nothing came after three tries");
        }
    }
}
