using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace GroupGrid.Tests
{
    // Serves a copy of the built sample site whose page leaves GroupBy out: the grid's plain branch.
    public sealed class PlainSiteFixture : SiteFixture
    {
        public PlainSiteFixture() : base(CopySampleWithoutGroupBy())
        {
        }

        public override void Dispose()
        {
            base.Dispose();
            Directory.Delete(SiteDir, true);
        }

        private static string CopySampleWithoutGroupBy()
        {
            var copy = Directory.CreateTempSubdirectory("plain-grid").FullName;
            Directory.CreateDirectory(Path.Combine(copy, "bin"));
            foreach (var file in Directory.GetFiles(Path.Combine(SampleDir, "bin")))
            {
                File.Copy(file, Path.Combine(copy, "bin", Path.GetFileName(file)));
            }
            File.Copy(Path.Combine(SampleDir, "Web.config"), Path.Combine(copy, "Web.config"));
            var page = File.ReadAllText(Path.Combine(SampleDir, "Default.aspx"));
            Assert.Contains(" GroupBy=\"City\"", page);
            File.WriteAllText(Path.Combine(copy, "Default.aspx"), page.Replace(" GroupBy=\"City\"", ""));
            return copy;
        }
    }

    public class PlainGridTests : IClassFixture<PlainSiteFixture>
    {
        private readonly PlainSiteFixture _site;

        public PlainGridTests(PlainSiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public async Task WithoutGroupByRowsKeepSourceOrderAndRowClickShowsDetails()
        {
            var page = await _site.Get("Default.aspx");
            Assert.Equal(new[] { "gg_HeaderR", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "gg_FilterRow" }, SiteFixture.Rows(page));

            SiteFixture.AssertDetailsUnder(await _site.PostBack(page, "gg_DR_index=3"), "4");
        }
    }
}
