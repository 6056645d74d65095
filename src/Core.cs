/*
 * Declares the enums the other files share: easing curves, resource kinds, rover kinds, sound
 * effects, site ids and building styles, each numbered from zero in declared order.
 */
namespace WelraTo
{
    // =======================================================================
    // CORE DATA - shared enums
    // =======================================================================

    public enum Ease { Linear, OutQuad, InQuad, InOutCubic, OutCubic, OutBack, OutElastic, OutBounce, OutExpo, InExpo, InBack, InCubic }

    public enum Res { Credits, Ore, Steel, Propellant, Ice, Water, Oxygen, Food }

    public enum RoverKind { Mars, Moon }

    public enum Sfx
    {
        Click, Hover, Place, Build, Complete, Error, Coin, Alarm, Thunder, Rumble, Explosion,
        Weld, Whoosh, Beep, Countdown, Liftoff, Landing, Freeze, Impact, Unlock, Pop, Baby
    }

    /// <summary>
    /// Wetness seeds its puddle layout with (int)site.id, so reordering these members changes each
    /// site's puddles.
    /// </summary>
    public enum SiteId { Earth, Moon, Mars }

    public enum Style
    {
        HQ, Solar, SolarTower, Gas, Battery, Quarry, Mill, Plant, Tank, Warehouse, BotBay, Garage, Antenna, HighBay,
        Tower, Habitat, Greenhouse, Heater, Reactor, Depot, Shipyard, Pad, Drill, Moxie, Rec, Electro, Lander, Defense
    }
}
