using UnityEngine;
using Xunit;

namespace WelraTo.Tests
{
    public class MenuTests
    {
        [Fact]
        public void BootShowsTheMainMenuAndNewCampaignStartsOnEarth()
        {
            Game.MainMenu();
            Assert.True(Game.Shows("QUIT"));
            Assert.False(Game.GM.Playing);
            Game.NewCampaign();
            Assert.Equal(SiteId.Earth, Game.GM.View);
            Assert.NotNull(Game.GM.CurrentSite.HQ);
            Assert.Equal(1f, Time.timeScale);
        }
    }
}
