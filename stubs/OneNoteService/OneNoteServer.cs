// Stand-in for the OneNote service (the Microsoft Graph OneNote pages API), which can't be reached
// here. It listens on 127.0.0.1 and accepts exactly one access token, given at its start, in place
// of the token that the Microsoft sign-in page would issue.
//   OneNoteService.exe PORT TOKEN OUTPUTFOLDER
// GET .../notebooks?access_token=T: 200 with a small JSON body for the accepted token, else 401.
// POST .../pages, multipart/form-data with "Authorization: Bearer T": stores the page in a folder of
// its own under OUTPUTFOLDER (Presentation.html and one file a part), prints a line and answers 201.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace OneNoteService
{
    /// <summary>
    /// Serves OneNote-style requests with an HttpListener on a background thread and answers each
    /// one on the thread pool. A GET checks only the access_token query value, whatever its path. A
    /// POST must end in /pages and carry the exact Bearer header. StorePage turns a body shorter
    /// than its Content-Length, a missing text/html Presentation part, or any name: reference in
    /// that HTML that matches no part into an error: 400 via the catch, or StorePage's own 400.
    /// Accepted pages are numbered 1, 2, 3… across the server's life, stored as one file per part
    /// in their own folder, and answered with only id and title.
    /// </summary>
    public class OneNoteServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string token;
        private readonly string outputFolder;
        private int pageCount;

        public OneNoteServer(int port, string token, string outputFolder)
        {
            this.token = token;
            this.outputFolder = outputFolder;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new OneNoteServer(int.Parse(args[0]), args[1], args[2]))
            {
                Console.WriteLine("OneNote stand-in listening on http://127.0.0.1:{0}/", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                ThreadPool.QueueUserWorkItem(state => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            int status;
            object body;
            try
            {
                if (request.HttpMethod == "GET")
                {
                    bool accepted = request.QueryString["access_token"] == token;
                    status = accepted ? 200 : 401;
                    body = accepted ? (object)new { value = new object[0] } : new { error = "invalid access token" };
                }
                else if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.EndsWith("/pages", StringComparison.Ordinal))
                {
                    status = 404;
                    body = new { error = "no such address" };
                }
                else if (request.Headers["Authorization"] != "Bearer " + token)
                {
                    status = 401;
                    body = new { error = "invalid access token" };
                }
                else
                {
                    status = StorePage(request, out body);
                }
            }
            catch (Exception e)
            {
                // A body cut short, as a cancelled send leaves it, ends here.
                Console.Error.WriteLine("request not stored: " + e.Message);
                status = 400;
                body = new { error = e.Message };
            }
            try
            {
                byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = json.Length;
                context.Response.OutputStream.Write(json, 0, json.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the client has gone
            }
        }

        private int StorePage(HttpListenerRequest request, out object body)
        {
            var received = new MemoryStream();
            request.InputStream.CopyTo(received);
            if (received.Length != request.ContentLength64)
            {
                throw new IOException(string.Format("{0} of {1} bytes received", received.Length, request.ContentLength64));
            }
            var content = new ByteArrayContent(received.ToArray());
            content.Headers.ContentType = MediaTypeHeaderValue.Parse(request.ContentType);
            var parts = content.ReadAsMultipartAsync().Result.Contents
                .ToDictionary(part => part.Headers.ContentDisposition.Name.Trim('"'));

            HttpContent presentation;
            if (!parts.TryGetValue("Presentation", out presentation) || presentation.Headers.ContentType.MediaType != "text/html")
            {
                body = new { error = "no text/html part named Presentation" };
                return 400;
            }
            string html = presentation.ReadAsStringAsync().Result;
            string missing = Regex.Matches(html, "name:([^\"'\\s>]+)").Cast<Match>()
                .Select(match => match.Groups[1].Value).FirstOrDefault(name => !parts.ContainsKey(name));
            if (missing != null)
            {
                body = new { error = "no part named " + missing };
                return 400;
            }

            string id = Interlocked.Increment(ref pageCount).ToString();
            string folder = Directory.CreateDirectory(Path.Combine(outputFolder, id)).FullName;
            foreach (var part in parts)
            {
                File.WriteAllBytes(Path.Combine(folder, part.Key + Extension(part.Value.Headers.ContentType.MediaType)),
                    part.Value.ReadAsByteArrayAsync().Result);
            }
            string title = WebUtility.HtmlDecode(Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline).Groups[1].Value);
            Console.WriteLine("page {0}: \"{1}\", {2} parts", id, title, parts.Count);
            body = new { id, title };
            return 201;
        }

        private static string Extension(string contentType)
        {
            switch (contentType)
            {
                case "text/html": return ".html";
                case "image/jpeg": return ".jpg";
                case "image/gif": return ".gif";
                case "application/pdf": return ".pdf";
                default: return ".bin";
            }
        }
    }
}
