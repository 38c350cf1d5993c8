/*
 * Tests the grid on edited copies of the sample page. VariantSiteFixture copies the built bin
 * folder and Web.config into a temp folder and writes each variant page there. That folder then
 * goes to SiteFixture to serve. The tests fetch the variants and check paging, unbound grids, a
 * null group key, anonymous rows and null detail values. Dispose stops the site before it deletes
 * the copy.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using Xunit;

namespace GroupGrid.Tests
{
    // Serves a copy of the built sample site with variants of its page: each is Default.aspx with one text replaced.
    public sealed class VariantSiteFixture : SiteFixture
    {
        /// <summary>
        /// Each entry is the page name, the text to find and its replacement.
        /// CopySampleWithVariants asserts that every search text occurs, so a changed Default.aspx
        /// fails at once instead of serving an unedited copy.
        /// </summary>
        private static readonly (string Page, string From, string To)[] Variants =
        {
            // The grid's plain branch, paged: the second page of four rows.
            ("Plain.aspx", " GroupBy=\"City\"", " AllowPaging=\"true\" PageSize=\"4\" CurrentPageIndex=\"1\""),
            // Grouped by Orders, which no row has set.
            ("Orders.aspx", "GroupBy=\"City\"", "GroupBy=\"Orders\""),
            // Without its code-behind nothing binds the grid.
            ("Unbound.aspx", " Inherits=\"GroupGridSample.Default\"", ""),
            // Binds the grid on the first request only.
            ("BindOnce.aspx", "<form", Code("if (!IsPostBack) base.OnLoad(e);")),
            // Binds the sample's rows again as an anonymous type.
            ("Anonymous.aspx", "<form", "<%@ Import Namespace=\"System.Linq\" %>" + Code("base.OnLoad(e); gridViewList.DataSource = ((IEnumerable)gridViewList.DataSource).Cast<GroupGridSample.GroupData>()"
                + ".Select(x => new { x.Id, x.Name, x.City, x.Product, x.OrderValue }).ToList(); gridViewList.DataBind();")),
            // A row click leaves the first order without a product name.
            ("NullProduct.aspx", "<form", Code("base.OnLoad(e); gridViewList.DataRowClick += (s, a) => ((GroupGridSample.GroupData)a.RowDataItem).Orders[0].ProductName = null;"))
        };

        public VariantSiteFixture() : base(CopySampleWithVariants())
        {
        }

        public override void Dispose()
        {
            base.Dispose();
            Directory.Delete(SiteDir, true);
        }

        // Page code that runs in place of the sample's OnLoad.
        private static string Code(string onLoad)
        {
            // Replaces "<form" with a server script block followed by "<form" again, so the
            // override lands just before the form and the markup stays whole.
            return "<script runat=\"server\">protected override void OnLoad(EventArgs e) { " + onLoad + " }</script><form";
        }

        private static string CopySampleWithVariants()
        {
            var copy = Directory.CreateTempSubdirectory("grid-variants").FullName;
            Directory.CreateDirectory(Path.Combine(copy, "bin"));
            foreach (var file in Directory.GetFiles(Path.Combine(SampleDir, "bin")))
            {
                File.Copy(file, Path.Combine(copy, "bin", Path.GetFileName(file)));
            }
            File.Copy(Path.Combine(SampleDir, "Web.config"), Path.Combine(copy, "Web.config"));
            var page = File.ReadAllText(Path.Combine(SampleDir, "Default.aspx"));
            foreach (var (name, from, to) in Variants)
            {
                Assert.Contains(from, page);
                File.WriteAllText(Path.Combine(copy, name), page.Replace(from, to));
            }
            return copy;
        }
    }

    public class VariantPageTests : IClassFixture<VariantSiteFixture>
    {
        private readonly VariantSiteFixture _site;

        public VariantPageTests(VariantSiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public async Task WithoutGroupByAPageKeepsSourceOrderAndRowClickShowsDetails()
        {
            var page = await _site.Get("Plain.aspx");
            // The first row is the pager row, whose class is empty. With four rows per page and
            // page index 1, the page shows the fifth to eighth rows in source order, Ids 5 to 8.
            Assert.Equal(new[] { "", "gg_HeaderR", "5", "6", "7", "8", "gg_FilterRow" }, SiteFixture.Rows(page));
            Assert.Equal(new[] { "<", ">" }, page.QuerySelectorAll("form > table tr:first-child a").Select(link => link.TextContent));

            // Index 1 here gives Id 6, the second data row shown on this page.
            SiteFixture.AssertDetailsUnder(await _site.PostBack(page, "gg_DR_index=1"), "6");
        }

        [Fact]
        public async Task GridWithoutDataShowsNoRowsAndItsPostBacksDoNotFail()
        {
            // With no data the grid renders no table, so the selector finds nothing.
            Assert.Null((await _site.Get("Unbound.aspx")).QuerySelector("form table"));

            var page = await _site.Get("BindOnce.aspx");
            // With no data bound on postback, both requests must still answer 200 and render a
            // grid table with no rows; Rows would fail on a missing table.
            Assert.Empty(SiteFixture.Rows(await _site.PostBack(page, "gg_DR_index=2")));
            Assert.Empty(SiteFixture.Rows(await _site.PostBack(page, "gg_ApplyfilterValue")));
        }

        [Fact]
        public async Task RowsGroupUnderANullKeyAndByAnAnonymousType()
        {
            // No row sets Orders, so all ten rows fall under one group with a null key. It shows
            // as "Orders :" with nothing after it, and the rows keep source order 1 to 10.
            Assert.Equal(new[] { "gg_HeaderR", "Orders :", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10", "gg_FilterRow" },
                SiteFixture.Rows(await _site.Get("Orders.aspx")));

            // Rows of an anonymous type must group by City exactly as the default page does.
            Assert.Equal(GroupGridTests.AllRowsGrouped, SiteFixture.Rows(await _site.Get("Anonymous.aspx")));
        }

        [Fact]
        public async Task DetailValueThatIsNullShowsEmpty()
        {
            var page = await _site.PostBack(await _site.Get("NullProduct.aspx"), "gg_DR_index=2");

            // Rows[1] is the first order under the detail header, and cell 1 holds its product.
            // The null name must render as empty text.
            Assert.Equal("", page.QuerySelector<IHtmlTableElement>(".gg_detailTemplate table").Rows[1].Cells[1].TextContent);
        }
    }
}
