using System.Linq;
using R4180LkUpdateWzd.Models;
using Xunit;

namespace R4180LkUpdateWzd.Tests
{
    [Collection("controller")]
    public class DiscoveryTests
    {
        private readonly ControllerFixture _controller;

        public DiscoveryTests(ControllerFixture aController)
        {
            _controller = aController;
        }

        [Fact]
        public void FindBy_ListsTheControllerWithItsModelAndAddress()
        {
            BackGroundThread.FindBy();

            // Assert.Single fails unless exactly one device was found on the loopback search, and
            // it reads the static list that FindBy filled.
            RowMember found = Assert.Single(BackGroundThread.mBackGroundList);
            Assert.Equal("ATDM-1012", found.ModelNameRow);
            Assert.Equal("127.0.0.1", found.IpAdrRow);

            // A presentation URL with a path and no port
            string url = _controller.Controller.PresentationUrl;
            _controller.Controller.PresentationUrl = "http://127.0.0.1/setup/index.html";
            try
            {
                BackGroundThread.FindBy();
                Assert.Equal("127.0.0.1", Assert.Single(BackGroundThread.mBackGroundList).IpAdrRow);
            }
            finally
            {
                _controller.Controller.PresentationUrl = url;
            }
        }

        [Fact]
        public void ListMain_KeepsRowsSeenAgainAndDropsThoseMissingTwice()
        {
            var list = new ListMain();
            Scan(list, "10.0.0.1", "10.0.0.2");
            // Setting ChkNumRow on the first row lets the assertion after the next scan check that
            // a row seen again keeps its value.
            list.ObserCollectList[0].ChkNumRow = 1;

            Scan(list, "10.0.0.1");
            Assert.Equal(new[] { "10.0.0.1", "10.0.0.2" }, list.ObserCollectList.Select(r => r.IpAdrRow));
            Assert.Equal(1, list.ObserCollectList[0].ChkNumRow);

            Scan(list, "10.0.0.1", "10.0.0.3");
            Assert.Equal(new[] { "10.0.0.1", "10.0.0.3" }, list.ObserCollectList.Select(r => r.IpAdrRow));

            // DelDevice removes a row by its address outside any scan round.
            list.DelDevice("10.0.0.1");
            Assert.Equal(new[] { "10.0.0.3" }, list.ObserCollectList.Select(r => r.IpAdrRow));
        }

        /// <summary>
        /// One scan round: mark the rows, report each address with the same model and fixed other
        /// arguments, then end the round.
        /// </summary>
        private static void Scan(ListMain aList, params string[] aIps)
        {
            aList.DellMarkStart();
            foreach (string ip in aIps)
            {
                aList.ChgList("ATDM-1012", ip, 0, "123");
            }
            aList.DellMarkEnd();
        }
    }
}
