using System.Linq;
using UnityEngine;
using UnityEngine.UI;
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
            // The cloud deck and the ocean's far and side planes lie flat, over and around the site.
            var all = Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
            foreach (var name in new[] { "Clouds", "OceanFar", "OceanSide" })
            {
                var b = all.First(r => r.name == name).bounds;
                Assert.True(b.size.y < 0.01f && b.size.x > 1000f && b.size.z > 100f, name + " " + b);
            }
            // The HUD's vignette darkens only the edges, not the middle of the screen.
            var vignette = Object.FindObjectsByType<Image>(FindObjectsSortMode.None).First(i => i.name == "Vignette").sprite.texture;
            Assert.Equal(0f, vignette.GetPixels()[vignette.width * vignette.height / 2 + vignette.width / 2].a);
        }
    }
}
