using System;
using System.Diagnostics;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using WelraTo.Player;

namespace WelraTo.Tests
{
    public class SimulationTests
    {
        readonly ITestOutputHelper o;
        public SimulationTests(ITestOutputHelper o) { this.o = o; }

        [Fact]
        public void Scratch()
        {
            Game.NewCampaign();
            var gm = Game.GM;
            var sw = Stopwatch.StartNew();
            var e = gm.Site(SiteId.Earth);
            float c0 = gm.credits, clk = e.clock;
            gm.SetSpeed(3);
            UnityEngine.Headless.Player.RunFrames(600);
            o.WriteLine($"600 frames {sw.ElapsedMilliseconds} ms, credits {c0}->{gm.credits}, clock {clk}->{e.clock}, bots {e.bots.Count}, rate {e.rate[0]}");
            var m = gm.Site(SiteId.Moon);
            gm.UnlockSite(SiteId.Moon);
            gm.OnLanded(new Flight { to = SiteId.Moon }, m, m.Ground(m.Origin), true);
            sw.Restart();
            UnityEngine.Headless.Player.RunFrames(600);
            o.WriteLine($"600 frames {sw.ElapsedMilliseconds} ms moon col {m.colonists.Count} bots {m.bots.Count} o2 {m.stock[(int)Res.Oxygen]}");
            foreach (var l in Commands.Screen()) o.WriteLine(l);
            gm.SetSpeed(1);
        }
    }
}
