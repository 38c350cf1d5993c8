/*
 * Runs start.sh under bash for a test class, waits until Default.aspx answers, and gives tests an
 * HttpClient plus helpers. The helpers fetch and parse pages with AngleSharp, replay the grid's
 * postbacks, and flatten the grid table into comparable strings. The script's output is collected
 * so that a failed start can report it. Dispose sends SIGTERM and force-kills the process tree
 * after ten seconds. Subclasses can pass their own site directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Xunit;

namespace GroupGrid.Tests
{
    // Serves a site through start.sh on free local ports for the tests of a class, and stops it after.
    public class SiteFixture : IDisposable
    {
        /// <summary>
        /// Walks up from the test binaries' folder to the first directory that holds start.sh; the
        /// sample site lives below it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string SampleDir = Path.Combine(Root, "002_GroupGridSample", "src", "GroupGridSample");

        private readonly Process _site;
        private readonly StringBuilder _log = new StringBuilder();

        public HttpClient Client { get; }

        protected string SiteDir { get; }

        public SiteFixture() : this(SampleDir)
        {
        }

        protected SiteFixture(string siteDir)
        {
            SiteDir = siteDir;
            // Binding port 0 makes the OS pick a free port. Both listeners are started before
            // either is stopped, so the two ports differ, and then they are released for the site
            // to bind.
            var listeners = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
            var ports = listeners.Select(l => { l.Start(); return ((IPEndPoint)l.LocalEndpoint).Port; }).ToArray();
            foreach (var listener in listeners)
            {
                listener.Stop();
            }

            var start = new ProcessStartInfo("bash", Path.Combine(Root, "start.sh"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // ports[0] is the HTTP port that Client's base address uses; FCGI_PORT and SITE_DIR
            // are passed to start.sh as they are.
            start.Environment["PORT"] = ports[0].ToString();
            start.Environment["FCGI_PORT"] = ports[1].ToString();
            start.Environment["SITE_DIR"] = siteDir;
            _site = Process.Start(start);
            // Both streams write into one buffer, and the two events can fire on different
            // threads, hence the lock.
            _site.OutputDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            _site.ErrorDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            _site.BeginOutputReadLine();
            _site.BeginErrorReadLine();

            Client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + ports[0] + "/") };
            // Polls every half second, and any status other than 502 ends the wait. Connection
            // failures come out of .Result as AggregateException and are retried. An exited
            // process or more than three minutes throws with the collected log.
            for (var waited = Stopwatch.StartNew(); ; Thread.Sleep(500))
            {
                if (_site.HasExited || waited.Elapsed > TimeSpan.FromMinutes(3))
                {
                    throw new InvalidOperationException("The site did not start:\n" + _log);
                }
                try
                {
                    if (Client.GetAsync("Default.aspx").Result.StatusCode != HttpStatusCode.BadGateway)
                    {
                        break;
                    }
                }
                catch (AggregateException)
                {
                }
            }
        }

        public async Task<IHtmlDocument> Get(string path)
        {
            return await Parse(await Client.GetAsync(path));
        }

        // Posts the page back as its __doPostBack would: its own fields, with the grid as target.
        public async Task<IHtmlDocument> PostBack(IHtmlDocument page, string argument, params (string Box, string Value)[] boxes)
        {
            // Starts from every hidden and text input as rendered, so ASP.NET's view state fields
            // go back unchanged. Duplicate input names would make ToDictionary throw.
            var fields = page.QuerySelectorAll<IHtmlInputElement>("input[type=hidden], input[type=text]")
                .ToDictionary(input => input.Name, input => input.Value);
            foreach (var (box, value) in boxes)
            {
                // Boxes are given by element id and mapped to their name attribute, because the
                // form posts by name.
                fields[page.GetElementById(box).GetAttribute("name")] = value;
            }
            fields["__EVENTTARGET"] = "gridViewList";
            // The argument carries the grid command, for example gg_DR_index=2 for a row click or
            // gg_ApplyfilterValue.
            fields["__EVENTARGUMENT"] = argument;
            var action = page.QuerySelector<IHtmlFormElement>("form").GetAttribute("action");
            return await Parse(await Client.PostAsync(action, new FormUrlEncodedContent(fields)));
        }

        // The grid's rows: a data row by its Id, a group row by its text, any other by its class.
        public static string[] Rows(IHtmlDocument page)
        {
            // Only the first table that is a direct child of the form is read, so nested tables
            // such as the details table add no rows. Example: a London group row gives "City :
            // London", a data row "2", and the header "gg_HeaderR".
            return page.QuerySelector<IHtmlTableElement>("form > table").Rows.Select(row =>
                row.ClassName == "gg_groupDR" ? row.Cells[0].TextContent
                : row.ClassName == "gg_groupHR" ? row.TextContent.Trim()
                : row.ClassName).ToArray();
        }

        // The details row must stand right under the row of the given Id and list the sample's orders.
        public static void AssertDetailsUnder(IHtmlDocument page, string id)
        {
            var rows = Rows(page);
            // If the Id is missing, IndexOf returns -1 and this checks rows[0] instead.
            Assert.Equal("gg_detailTemplate", rows[Array.IndexOf(rows, id) + 1]);
            var details = page.QuerySelector<IHtmlTableElement>(".gg_detailTemplate table").Rows;
            Assert.Equal(new[] { "Order", "Product", "Date" }, details[0].Cells.Select(cell => cell.TextContent));
            // Only the order and product cells are compared; the Date cell's text is not checked.
            Assert.Equal(new[] { "2 P1", "3 P2", "4 P3" }, details.Skip(1).Select(row => row.Cells[0].TextContent + " " + row.Cells[1].TextContent));
        }

        private async Task<IHtmlDocument> Parse(HttpResponseMessage response)
        {
            var html = await response.Content.ReadAsStringAsync();
            // Any non-200 response, such as a server error page, fails the test with its status
            // and body.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new HttpRequestException((int)response.StatusCode + ":\n" + html);
            }
            return new HtmlParser().ParseDocument(html);
        }

        public virtual void Dispose()
        {
            // SIGTERM goes to the bash process first; if it hasn't exited within ten seconds,
            // Kill(true) ends it with its whole process tree.
            Process.Start("kill", "-TERM " + _site.Id).WaitForExit();
            if (!_site.WaitForExit(10000))
            {
                _site.Kill(true);
            }
            Client.Dispose();
        }

        private static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            // GetDirectoryName returns null above the filesystem root, so with no start.sh
            // anywhere up the path, Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "start.sh")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }
    }
}
