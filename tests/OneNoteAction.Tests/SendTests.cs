/*
 * Runs DoAction against OneNoteServer on a free loopback port, then checks what the server stored:
 * the HTML, each part's bytes, the number of pages, the progress reports and the failures. The
 * constructor points the action at the server through the ONENOTE_ADDRESS environment variable,
 * which holds for the whole process. Each test gets its own temp folder and server, and the server
 * creates the pages folder only when it stores a page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;
using OneNoteService;
using Xunit;

namespace OneNoteAction.Tests
{
    /// <summary> DoAction against the OneNote stand-in, started on a free loopback port. </summary>
    public class SendTests : IDisposable
    {
        private const string Token = "EwB4A-Accepted_Token";
        /// <summary>
        /// A new folder and a new server per test, so the first page stored in a test is always
        /// folder 1.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        private readonly string pages;
        private readonly OneNoteServer server;

        private class ScannedFile : IFileInfo
        {
            public string FileName { get; set; }
        }

        public SendTests()
        {
            // Port 0 makes the system pick a free port; it is released at once so the server can
            // listen on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            pages = Path.Combine(folder, "pages");
            server = new OneNoteServer(port, Token, pages);
            // The path keeps /v1.0/me/onenote so that the action's /pages and /notebooks suffixes
            // are appended to it; for a POST the server only checks the /pages ending.
            Environment.SetEnvironmentVariable("ONENOTE_ADDRESS", "http://127.0.0.1:" + port + "/v1.0/me/onenote");
        }

        public void Dispose()
        {
            server.Dispose();
        }

        private OneNoteActionImpl ActionWith(IEnumerable<string> names)
        {
            // The title holds < and >, which must reach the page escaped.
            var action = new OneNoteActionImpl { Title = "Scans <1>", AccessToken = Token };
            foreach (string name in names)
            {
                // Each file's bytes name the file, so AssertStored can tell the parts apart.
                File.WriteAllBytes(Path.Combine(folder, name), Encoding.ASCII.GetBytes("bytes of " + name));
                action.AddFile(new ScannedFile { FileName = Path.Combine(folder, name) });
            }
            return action;
        }

        private void AssertStored(string file, string page, string part)
        {
            // The server stores each part as its name plus an extension from its content type,
            // e.g. part1.jpg for image/jpeg.
            Assert.Equal(File.ReadAllBytes(Path.Combine(folder, file)), File.ReadAllBytes(Path.Combine(pages, page, part)));
        }

        [Fact]
        public void ImagesAndPdfAreSentAsOnePage()
        {
            var action = ActionWith(new[] { "a.jpg", "b.jpg", "c.pdf" });
            var progress = new List<int>();
            action.ProgressChanged += (sender, e) => progress.Add(e.ProgressPercentage);

            action.DoAction();

            string html = File.ReadAllText(Path.Combine(pages, "1", "Presentation.html"));
            Assert.Contains("<title>Scans &lt;1&gt;</title>", html);
            // Images get a running label and part numbers from 1; the PDF takes the next part
            // number, 3, and is attached under its file name, not labelled.
            Assert.Contains("<p>Image 1</p>\r\n<img src=\"name:part1\"", html);
            Assert.Contains("<p>Image 2</p>\r\n<img src=\"name:part2\"", html);
            Assert.Contains("<object data-attachment=\"c.pdf\" data=\"name:part3\" type=\"application/pdf\" />", html);
            AssertStored("a.jpg", "1", "part1.jpg");
            AssertStored("b.jpg", "1", "part2.jpg");
            AssertStored("c.pdf", "1", "part3.pdf");
            Assert.Single(Directory.GetDirectories(pages));
            // Progress is reported from 0 up to 100.
            Assert.Equal(0, progress.First());
            Assert.Equal(100, progress.Last());
        }

        [Fact]
        public void FileHeldOpenForReadingIsSent()
        {
            var action = ActionWith(new[] { "a.jpg" });
            // File.OpenRead shares the file for reading, so DoAction must be able to read a file
            // another reader holds open.
            using (File.OpenRead(Path.Combine(folder, "a.jpg")))
            {
                action.DoAction();
            }

            AssertStored("a.jpg", "1", "part1.jpg");
        }

        [Fact]
        public void EveryThirtyFilesStartANewPageNumberedOn()
        {
            // 61 files at 30 a page give pages of 30, 30 and 1.
            ActionWith(Enumerable.Range(1, 61).Select(n => n + ".jpg")).DoAction();

            Assert.Equal(3, Directory.GetDirectories(pages).Length);
            Assert.Contains("<p>Image 30</p>", File.ReadAllText(Path.Combine(pages, "1", "Presentation.html")));
            // The image label keeps counting across pages (31), while the part number restarts at
            // 1 on each page.
            Assert.Contains("<p>Image 31</p>\r\n<img src=\"name:part1\"", File.ReadAllText(Path.Combine(pages, "2", "Presentation.html")));
            AssertStored("61.jpg", "3", "part1.jpg");
        }

        [Fact]
        public void CanLoginOnlyWithTheAcceptedToken()
        {
            Assert.True(new OneNoteActionImpl { AccessToken = Token }.CanLogin());
            Assert.False(new OneNoteActionImpl { AccessToken = "EwB4A-Refused" }.CanLogin());
            // An empty token is refused as well, because the server compares against the one
            // accepted token exactly.
            Assert.False(new OneNoteActionImpl { AccessToken = string.Empty }.CanLogin());
        }

        [Fact]
        public void MissingFileGivesActionException()
        {
            var action = ActionWith(new[] { "a.jpg" });
            action.AddFile(new ScannedFile { FileName = Path.Combine(folder, "missing.jpg") });

            // The message names the missing file, and with no pages folder nothing was posted, not
            // even the file that exists.
            Assert.Contains("missing.jpg", Assert.Throws<ActionException>(() => action.DoAction()).Message);
            Assert.False(Directory.Exists(pages));
        }

        [Fact]
        public void CancelFromProgressStopsTheSend()
        {
            var action = ActionWith(new[] { "a.jpg", "b.jpg", "c.pdf" });
            var progress = new List<int>();
            // Cancel is called from inside the first progress report.
            action.ProgressChanged += (sender, e) => { progress.Add(e.ProgressPercentage); action.Cancel(); };
            var watch = Stopwatch.StartNew();

            Assert.Throws<ActionException>(() => action.DoAction());
            // The send must end promptly, and progress may go no further than one file of three,
            // 33 percent.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
            Assert.True(progress.Max() <= 33);
            // No pages folder means the server stored nothing; a body cut short fails its length
            // check there.
            Assert.False(Directory.Exists(pages));
        }
    }
}
