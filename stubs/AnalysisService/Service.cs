// Stand-in for the analysis service the chat posts to (ApiInterface.ip + "/metadata"), written for this project.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace AnalysisService
{
    public sealed class Service : IDisposable
    {
        private static readonly HashSet<string> Positive = new HashSet<string>
            { "good", "great", "best", "love", "like", "yes", "agree", "awesome", "nice", "better", "cool", "favorite" };
        private static readonly HashSet<string> Negative = new HashSet<string>
            { "bad", "worst", "hate", "no", "not", "disagree", "terrible", "awful", "worse", "dislike", "gross", "never" };
        private static readonly Regex Word = new Regex("[A-Za-z]+");

        private readonly HttpListener listener = new HttpListener();

        public Service(int port)
        {
            Port = port;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public int Port { get; }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose() => listener.Close();

        public static Dictionary<string, Dictionary<string, float>> Analyze(string chat, string questionText)
        {
            HashSet<string> question = new HashSet<string>(Words(questionText ?? ""));
            List<(string Name, string Answer, int Score)> entries = new List<(string, string, int)>();
            foreach (string line in (chat ?? "").Split('\n').Select(l => l.TrimEnd('\r')))
            {
                int colon = line.IndexOf(": ", StringComparison.Ordinal);
                if (colon < 0)
                {
                    continue;
                }
                List<string> words = Words(line.Substring(colon + 2));
                // OrderByDescending is stable, so the first of equally long words wins.
                string answer = words
                    .Where(w => !question.Contains(w) && !Positive.Contains(w) && !Negative.Contains(w))
                    .OrderByDescending(w => w.Length)
                    .FirstOrDefault();
                if (answer != null)
                {
                    int score = 1 + words.Count(Positive.Contains) - words.Count(Negative.Contains);
                    entries.Add((line.Substring(0, colon), answer, Math.Clamp(score, -2, 3)));
                }
            }
            return entries.GroupBy(e => e.Name).ToDictionary(
                n => n.Key,
                n => n.GroupBy(e => e.Answer).ToDictionary(a => a.Key, a => (float)a.Average(e => e.Score)));
        }

        private static List<string> Words(string text) =>
            Word.Matches(text).Select(m => m.Value.ToLowerInvariant()).ToList();

        private void Listen()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }
            catch (Exception)
            {
                // The listener was closed by Dispose.
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == "/metadata")
                {
                    // The body is a JSON object of strings: chat, questionText and sessionID.
                    Dictionary<string, string> request = JsonSerializer.Deserialize<Dictionary<string, string>>(context.Request.InputStream);
                    byte[] json = JsonSerializer.SerializeToUtf8Bytes(Analyze(request.GetValueOrDefault("chat"), request.GetValueOrDefault("questionText")));
                    response.ContentType = "application/json";
                    response.ContentLength64 = json.Length;
                    response.OutputStream.Write(json, 0, json.Length);
                }
                else
                {
                    response.StatusCode = 404;
                }
                response.Close();
            }
            catch (Exception)
            {
                response.Abort();
            }
        }
    }
}
