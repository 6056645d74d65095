using System.Reflection;
using UnityEngine;
using Xunit;
using static WelraTo.Tests.PlayerJobsTests;

namespace WelraTo.Tests
{
    /// <summary>What placing a building or laying pads refuses, tried as a player would.</summary>
    public class PlacementRulesTests
    {
        static GameManager GM => Game.GM;
        static Site S => GM.CurrentSite;

        /// <summary>Points the ghost at a spot, clicks, and checks the refusal: nothing built, nothing paid, the reason shown.</summary>
        static void Refused(Vector3 at, string reason)
        {
            int n = S.buildings.Count;
            float cr = GM.credits;
            Aim(at);
            Game.Do("frames 1");
            Assert.False(GM.placement.Valid);
            Assert.StartsWith(reason, GM.placement.Reason);
            Game.Do("click");
            Assert.Equal(n, S.buildings.Count);
            Assert.Equal(Placement.Mode.Build, GM.placement.mode);
            Assert.True(GM.credits >= cr);
            Assert.True(Game.Shows(reason));
        }

        [Fact]
        public void BuildingIsRefusedOffLimitsOnTakenOrSteepGroundAndWhenUnaffordable()
        {
            Start();
            Game.Do("press GAS TURBINE");
            var three = new Vector2Int(3, 3);
            Refused(S.HQ.transform.position, "Blocked by another structure");

            // A click over a panel is the panel's, even where the ghost would fit.
            Aim(Foot(36, 34, three));
            Game.Do("mouse 1700 740", "click");
            Assert.Single(S.buildings);
            Assert.Equal(Placement.Mode.Build, GM.placement.mode);

            // Lift one side of a footprint by 5 m: more than the 2.4 m allowed.
            var steep = Foot(36, 26, three);
            var heights = (float[,])typeof(Site).GetField("heights", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(S);
            for (int x = 74; x <= 75; x++) for (int z = 60; z <= 70; z++) heights[x, z] += 5f;
            Refused(steep, "Ground too steep");

            GM.credits = 100;
            Refused(Foot(36, 34, three), "Not enough credits");
            GM.credits = 2500;

            // The ring is 58 m round the site: a footprint reaching past it is refused.
            GM.rig.JumpTo(S.Origin + new Vector3(40, 0, 20));
            Game.Do("frames 2");
            Refused(Foot(57, 44, three), "Outside the build zone");
            Game.Do("click right");
            Assert.Equal(Placement.Mode.None, GM.placement.mode);
        }

        [Fact]
        public void CardsOfMissingRequirementsAndBuiltUniquesDoNotStartPlacing()
        {
            Start();
            Game.Do("press INDUSTRY", "frames 2");
            Assert.True(Game.Shows("REQUIRES | ORE QUARRY"));
            Game.Do("press STEEL MILL");
            Assert.Equal(Placement.Mode.None, GM.placement.mode);

            Put("quarry", 36, 34, true);
            Put("mill", 36, 28, true);
            Game.Do("frames 2");
            Assert.False(Game.Shows("REQUIRES | ORE QUARRY"));
            Game.Do("press STEEL MILL");
            Assert.Equal(Placement.Mode.Build, GM.placement.mode);
            Game.Do("click right");

            Put("highbay", 24, 36, false);
            Game.Do("press LAUNCH", "frames 2");
            Assert.True(Game.Shows("BUILT"));
            Game.Do("press STARSHIP HIGH BAY");
            Assert.Equal(Placement.Mode.None, GM.placement.mode);
        }

        [Fact]
        public void SteelIsCountedPerSite()
        {
            Start();
            var moon = GM.Site(SiteId.Moon);
            moon.unlocked = true;
            moon.stock[(int)Res.Steel] = 0;
            GM.Site(SiteId.Earth).stock[(int)Res.Steel] = 500;
            Game.Do("key Alpha2");
            Game.Until(() => GM.View == SiteId.Moon && !GM.inCinematic, 3);
            Game.Do("wait 1");
            Game.Do("press POWER", "frames 2");
            Game.Do("press " + Defs.All["moon_solar"].name.ToUpper());
            Assert.Equal(Placement.Mode.Build, GM.placement.mode);
            Refused(Foot(36, 34, new Vector2Int(2, 2)), "Not enough steel on " + RH.SiteName(SiteId.Moon));
            Game.Do("click right");
        }

        [Fact]
        public void PadsSkipTakenAndOutlyingCellsAndAreRefusedWhenUnaffordable()
        {
            Start();
            Game.Do("key F");
            // Cells 60 and 61 of a row lie 57 m and 59 m out: only the first is inside the ring.
            GM.rig.JumpTo(S.Origin + new Vector3(40, 0, 0));
            Game.Do("frames 2");
            float cr = GM.credits;
            Drag(59, 32, 61, 33);
            Assert.Equal(4, Pads(S));
            Assert.InRange(GM.credits, cr - 32, cr - 28);

            // Over the HQ's own padded block only the three free cells are paid for.
            GM.rig.JumpTo(S.HQ.transform.position);
            Game.Do("frames 2");
            cr = GM.credits;
            Drag(33, 33, 34, 34);
            Assert.Equal(7, Pads(S));
            Assert.InRange(GM.credits, cr - 24, cr - 20);

            GM.credits = 20;
            Drag(36, 34, 38, 35);
            Assert.Equal(7, Pads(S));
            Assert.Equal(20f, GM.credits, 1f);
            Assert.True(Game.Shows("Can't afford those pads"));
            Game.Do("key Escape");
            Assert.Equal(Placement.Mode.None, GM.placement.mode);
        }

        static void Drag(int x0, int y0, int x1, int y1)
        {
            Aim(S.Ground(S.Origin + Grid.CellCentre(x0, y0)));
            var to = Px(S.Ground(S.Origin + Grid.CellCentre(x1, y1)));
            Game.Do($"drag {F(to.x)} {F(to.y)}");
        }
    }
}
