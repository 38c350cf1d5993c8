using System.Threading.Tasks;
using Xunit;

namespace GroupGrid.Tests
{
    public class GroupGridTests : IClassFixture<SiteFixture>
    {
        private static readonly string[] AllRowsGrouped =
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
    }
}
