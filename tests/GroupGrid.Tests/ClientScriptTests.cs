/*
 * Checks the grid's client script in a real browser. The test fetches Default.aspx from the served
 * site, puts an error recorder into the head and a script that clicks the London group row twice
 * at the end of the body, and saves the page to a temp folder. It then runs headless Chromium with
 * --dump-dom on that file. The script writes its outcome into a body attribute, which the test
 * reads back from the dumped DOM.
 */
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using AngleSharp.Html.Parser;
using Xunit;

namespace GroupGrid.Tests
{
    public class ClientScriptTests : IClassFixture<SiteFixture>
    {
        // Put first in the served page's head: records every script error.
        private const string RecordErrors = "<script>var errors = []; window.onerror = function (message) { errors.push(message); };</script>";

        // Put last in its body: clicks City : London twice, and writes the errors and the Ids shown after each click.
        private const string ClickLondonTwice = @"<script>
function shownIds() {
    return [].filter.call(document.querySelectorAll('tr.gg_groupDR'), function (row) { return getComputedStyle(row).display != 'none'; })
        .map(function (row) { return row.cells[0].textContent; }).join(',');
}
var london = document.querySelector('tr.gg_groupHR');
london.click();
var collapsed = shownIds();
london.click();
document.body.setAttribute('data-result', errors.join(';') + '|' + collapsed + '|' + shownIds());
</script>";

        private readonly SiteFixture _site;

        public ClientScriptTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public async Task ClickOnGroupRowCollapsesThenExpandsThatGroup()
        {
            // The base element makes the saved file resolve the page's relative links against the
            // running site rather than the temp folder.
            var html = (await _site.Client.GetStringAsync("Default.aspx"))
                .Replace("<head>", "<head><base href=\"" + _site.Client.BaseAddress + "\" />" + RecordErrors)
                .Replace("</body>", ClickLondonTwice + "</body>");
            var dir = Directory.CreateTempSubdirectory("group-grid-chromium").FullName;
            try
            {
                File.WriteAllText(Path.Combine(dir, "page.html"), html);
                var start = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking"
                    + " --disable-component-update --disable-sync --user-data-dir=" + Path.Combine(dir, "profile") + " --dump-dom file://" + Path.Combine(dir, "page.html"))
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using var chromium = Process.Start(start);
                var dom = chromium.StandardOutput.ReadToEndAsync();
                var log = chromium.StandardError.ReadToEndAsync();
                await chromium.WaitForExitAsync();

                var result = new HtmlParser().ParseDocument(await dom).Body.GetAttribute("data-result");
                // A missing attribute means the click script never finished, so Chromium's stderr
                // becomes the failure message.
                Assert.True(result != null, await log);
                // No errors; after the first click only Chicago's 4,5,10 and Los Angeles' 6,7 stay
                // shown, and after the second all ten rows show again in group order.
                Assert.Equal("|4,5,10,6,7|1,2,3,8,9,4,5,10,6,7", result);
            }
            finally
            {
                // Runs even on failure and also removes the Chromium profile kept under the
                // folder.
                Directory.Delete(dir, true);
            }
        }
    }
}
