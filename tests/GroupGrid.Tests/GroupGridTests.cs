/*
 * Tests the sample page's grid through the served site: the initial grouping by City, a row click
 * that opens the details row, filtering through the filter boxes and its removal, and the onclick
 * of each submit button. Page states are compared as the row lists that SiteFixture.Rows produces.
 */
using System.Threading.Tasks;
using Xunit;

namespace GroupGrid.Tests
{
    public class GroupGridTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// Rows output of the unfiltered page: the header, then each City group row followed by its
        /// row Ids, then the filter row. VariantPageTests reuses it.
        /// </summary>
        public static readonly string[] AllRowsGrouped =
        {
            "gg_HeaderR",
            "City : London", "1", "2", "3", "8", "9",
            "City : Chicago", "4", "5", "10",
            "City : Los Angeles", "6", "7",
            "gg_FilterRow"
        };

        private readonly SiteFixture _site;

        public GroupGridTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public async Task DefaultPageShowsRowsGroupedByCity()
        {
            var page = await _site.Get("Default.aspx");

            Assert.Equal(AllRowsGrouped, SiteFixture.Rows(page));
        }

        [Fact]
        public async Task RowClickShowsDetailsUnderTheRow()
        {
            var page = await _site.PostBack(await _site.Get("Default.aspx"), "gg_DR_index=2");

            SiteFixture.AssertDetailsUnder(page, "2");
        }

        [Fact]
        public async Task ApplyFilterKeepsMatchingRowsAndRemoveFilterShowsAll()
        {
            var page = await _site.Get("Default.aspx");

            // Each filter posts back from the first page's fields, so earlier filters don't carry
            // over into the next one.
            var chicago = await _site.PostBack(page, "gg_ApplyfilterValue", ("City_filter_2", "Chicago"));
            Assert.Equal(new[] { "gg_HeaderR", "City : Chicago", "4", "5", "10", "gg_FilterRow" }, SiteFixture.Rows(chicago));

            var tom95 = await _site.PostBack(page, "gg_ApplyfilterValue", ("Name_filter_1", "Tom"), ("OrderValue_filter_4", "95"));
            Assert.Equal(new[] { "gg_HeaderR", "City : London", "2", "gg_FilterRow" }, SiteFixture.Rows(tom95));

            // A non-numeric Id, or one too large, leaves all rows shown instead of failing the
            // request, which Parse would turn into an exception.
            var notConverted = await _site.PostBack(page, "gg_ApplyfilterValue", ("Id_filter_0", "abc"));
            Assert.Equal(AllRowsGrouped, SiteFixture.Rows(notConverted));

            var tooLarge = await _site.PostBack(page, "gg_ApplyfilterValue", ("Id_filter_0", "99999999999"));
            Assert.Equal(AllRowsGrouped, SiteFixture.Rows(tooLarge));

            // Posted from the Chicago-filtered page, so the filter state it carries is the one
            // being cleared.
            var removed = await _site.PostBack(chicago, "gg_RemovefilterValue");
            Assert.Equal(AllRowsGrouped, SiteFixture.Rows(removed));
        }

        [Fact]
        public async Task FilterButtonsPostBackOnlyThroughTheGrid()
        {
            var page = await _site.Get("Default.aspx");

            foreach (var button in page.QuerySelectorAll("input[type=submit]"))
            {
                // A trailing return false in onclick cancels the browser's own form submit.
                Assert.EndsWith("return false;", button.GetAttribute("onclick"));
            }
        }
    }
}
