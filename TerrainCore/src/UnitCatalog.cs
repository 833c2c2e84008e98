/*
 * Builds a fixed list of unit definitions for both nations. Each private factory method stands for
 * one role and returns a new UnitType with that role's stats filled in. A factory takes an id, a
 * display name, the nation and a reference page, and for artillery and air defence a few
 * role-specific values. Build calls these factories in one list expression. The static All
 * property runs Build once, when the class is first used, and keeps the result, so every caller
 * shares the same list.
 */
namespace Terrain.Core;

/// <summary>
/// Catalogue of the units available to both nations. Each unit records the page that
/// describes its real-world weapon or platform.
/// </summary>
public static class UnitCatalog
{
    /// <summary>
    /// Prefix for reference pages: most Source values append a page title to it with string
    /// interpolation, while two units pass a full address instead. Because it is a const, its value
    /// is fixed at compile time, so the static initializer of All can call Build without relying on
    /// the order in which fields are initialized.
    /// </summary>
    private const string Wiki = "https://en.wikipedia.org/wiki/";

    /// <summary>
    /// Lists 36 units, giving each nation the same 18 roles in the same order, so the two halves
    /// line up role by role. Stats come from the chosen factory, so two units from one factory
    /// differ only in id, name, nation, source and any explicit arguments. Every Id is distinct and
    /// starts with its nation's prefix. Nothing here checks for duplicates, so a repeated Id would
    /// simply produce a second entry.
    /// </summary>
    private static List<UnitType> Build() =>
    [
        Infantry("ua_infantry", "Mechanized Infantry with FGM-148 Javelin", Nation.Ukraine,
            $"{Wiki}FGM-148_Javelin"),
        Jeep("ua_hmmwv", "Jeep Infantry HMMWV M1151", Nation.Ukraine,
            $"{Wiki}Humvee"),
        Engineer("ua_engineers", "Combat Engineers with UR-77 Meteorit", Nation.Ukraine,
            $"{Wiki}UR-77_Meteorit"),
        MediumTank("ua_t64bv", "Main Battle Tank T-64BV", Nation.Ukraine,
            $"{Wiki}T-64"),
        HeavyTank("ua_leopard2a6", "Main Battle Tank Leopard 2A6", Nation.Ukraine,
            $"{Wiki}Leopard_2"),
        Howitzer("ua_m777", "Howitzer M777", Nation.Ukraine, MoveProfile.Wheeled, move: 4,
            $"{Wiki}M777_howitzer"),
        Rockets("ua_himars", "Rocket Artillery M142 HIMARS", Nation.Ukraine, maxRange: 6,
            blast: 75, cost: 600, $"{Wiki}M142_HIMARS"),
        AntiAir("ua_gepard", "Anti-Aircraft Gun Gepard", Nation.Ukraine, maxRange: 3,
            $"{Wiki}Flakpanzer_Gepard"),
        Helicopter("ua_mi24", "Attack Helicopter Mi-24 Hind", Nation.Ukraine,
            $"{Wiki}Mil_Mi-24"),
        Plane("ua_mig29", "Fighter Jet MiG-29 Fulcrum", Nation.Ukraine,
            $"{Wiki}Mikoyan_MiG-29"),
        StrikeDrone("ua_tb2", "Strike Drone Bayraktar TB2", Nation.Ukraine,
            $"{Wiki}Baykar_Bayraktar_TB2"),
        FpvDrone("ua_fpv", "FPV Strike Drone Shrike", Nation.Ukraine,
            "https://global.espreso.tv/russia-ukraine-war-simple-fast-deadly-what-are-shrike-fpv-drones-which-ukraine-produces-by-thousands"),
        Gunboat("ua_gyurza", "Gunboat Gyurza-M", Nation.Ukraine,
            $"{Wiki}Gyurza-M-class_gunboat"),
        SeaDrone("ua_magura", "Sea Drone MAGURA V5", Nation.Ukraine,
            $"{Wiki}MAGURA_V5"),
        Sniper("ua_sniper", "Sniper Team with Snipex Alligator", Nation.Ukraine,
            $"{Wiki}Snipex_Alligator"),
        Truck("ua_kraz", "Truck KrAZ-6322", Nation.Ukraine, $"{Wiki}KrAZ-6322"),
        TransportShip("ua_polnocny", "Landing Ship Project 773 Polnocny-C", Nation.Ukraine,
            $"{Wiki}Polnocny-class_landing_ship"),
        NavalMine("ua_navalmine", "Anchor Naval Mine", Nation.Ukraine,
            $"{Wiki}Naval_mine"),

        Infantry("ru_infantry", "Motor Rifle Infantry with RPG-7", Nation.Russia,
            $"{Wiki}RPG-7"),
        Jeep("ru_tigr", "Jeep Infantry GAZ Tigr", Nation.Russia,
            $"{Wiki}GAZ_Tigr"),
        Engineer("ru_engineers", "Combat Engineers with IMR-3M", Nation.Russia,
            $"{Wiki}IMR-2"),
        MediumTank("ru_t72b3", "Main Battle Tank T-72B3", Nation.Russia,
            $"{Wiki}T-72"),
        HeavyTank("ru_t90m", "Main Battle Tank T-90M", Nation.Russia,
            $"{Wiki}T-90"),
        Howitzer("ru_2s19", "Self-Propelled Howitzer 2S19 Msta-S", Nation.Russia,
            MoveProfile.Tracked, move: 5, $"{Wiki}2S19_Msta"),
        Rockets("ru_bm21", "Rocket Artillery BM-21 Grad", Nation.Russia, maxRange: 5,
            blast: 70, cost: 450, $"{Wiki}BM-21_Grad"),
        AntiAir("ru_tor", "Air Defence System Tor-M2", Nation.Russia, maxRange: 4,
            $"{Wiki}Tor_missile_system"),
        Helicopter("ru_ka52", "Attack Helicopter Ka-52 Alligator", Nation.Russia,
            $"{Wiki}Kamov_Ka-52"),
        Plane("ru_su25", "Ground Attack Jet Su-25 Frogfoot", Nation.Russia,
            $"{Wiki}Sukhoi_Su-25"),
        StrikeDrone("ru_orion", "Strike Drone Kronshtadt Orion", Nation.Russia,
            $"{Wiki}Kronshtadt_Orion"),
        FpvDrone("ru_lancet", "Loitering Munition ZALA Lancet", Nation.Russia,
            $"{Wiki}ZALA_Lancet"),
        Gunboat("ru_buyan", "Corvette Buyan-M", Nation.Russia,
            $"{Wiki}Buyan-class_corvette"),
        SeaDrone("ru_sargan", "Sea Drone Sargan", Nation.Russia,
            "https://hisutton.com/Russian-Sargan-Maritime-Drone.html"),
        Sniper("ru_sniper", "Sniper Team with SV-98", Nation.Russia,
            $"{Wiki}SV-98"),
        Truck("ru_ural", "Truck Ural-4320", Nation.Russia, $"{Wiki}Ural-4320"),
        TransportShip("ru_polnocny", "Landing Ship Project 773 Polnocny-C", Nation.Russia,
            $"{Wiki}Polnocny-class_landing_ship"),
        NavalMine("ru_navalmine", "Anchor Naval Mine", Nation.Russia,
            $"{Wiki}Naval_mine"),
    ];

    /// <summary>
    /// Foot soldiers: the cheapest line unit at 100, with Weight 1, the lightest value in the
    /// catalogue. Pierce damage 35 is far above blast damage 5, and they can attack land and water
    /// targets but not air.
    /// </summary>
    private static UnitType Infantry(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Infantry,
            Domain = Domain.Land, Profile = MoveProfile.Foot,
            MaxHealth = 60, PierceDamage = 35, BlastDamage = 5,
            PierceArmor = 5, BlastArmor = 0, Weight = 1, Move = 4, Cost = 100,
            Targets = TargetDomains.Land | TargetDomains.Water,
            MoveSound = "move_foot", Source = source,
        };

    /// <summary>
    /// Wheeled version of infantry with the same 35/5 damage. It has more health (70 against 60),
    /// armour of 10/5 instead of 5/0 and Move 7 instead of 4, and costs 180. Its Weight of 3 is
    /// what a carrier sees instead of infantry's 1.
    /// </summary>
    private static UnitType Jeep(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.JeepInfantry,
            Domain = Domain.Land, Profile = MoveProfile.Wheeled,
            MaxHealth = 70, PierceDamage = 35, BlastDamage = 5,
            PierceArmor = 10, BlastArmor = 5, Weight = 3, Move = 7, Cost = 180,
            Targets = TargetDomains.Land | TargetDomains.Water,
            MoveSound = "move_wheels", Source = source,
        };

    /// <summary>
    /// Has the infantry body (60 health, Move 4, Weight 1) but splits damage into 20 pierce and 15
    /// blast, at cost 150. Unlike infantry, its Targets hold only Land.
    /// </summary>
    private static UnitType Engineer(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Engineer,
            Domain = Domain.Land, Profile = MoveProfile.Foot,
            MaxHealth = 60, PierceDamage = 20, BlastDamage = 15,
            PierceArmor = 5, BlastArmor = 0, Weight = 1, Move = 4, Cost = 150,
            Targets = TargetDomains.Land,
            MoveSound = "move_foot", Source = source,
        };

    /// <summary>
    /// Tracked tank with 100 health, 55 pierce damage and armour of 25/15, at cost 400. It shares
    /// UnitClass.Tank with HeavyTank, so the class alone does not tell the two apart; the Profile
    /// (Tracked versus HeavyTracked) and the stats do.
    /// </summary>
    private static UnitType MediumTank(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Tank,
            Domain = Domain.Land, Profile = MoveProfile.Tracked,
            MaxHealth = 100, PierceDamage = 55, BlastDamage = 20,
            PierceArmor = 25, BlastArmor = 15, Weight = 8, Move = 6, Cost = 400,
            Targets = TargetDomains.Land | TargetDomains.Water,
            MoveSound = "move_tracks", Source = source,
        };

    /// <summary>
    /// Compared with MediumTank it adds 20 health, 15 pierce damage and 10/5 armour, gives up one
    /// Move (5 against 6) and costs 600 against 400. Its Weight of 12 is the largest of any land
    /// unit here.
    /// </summary>
    private static UnitType HeavyTank(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Tank,
            Domain = Domain.Land, Profile = MoveProfile.HeavyTracked,
            MaxHealth = 120, PierceDamage = 70, BlastDamage = 20,
            PierceArmor = 35, BlastArmor = 20, Weight = 12, Move = 5, Cost = 600,
            Targets = TargetDomains.Land | TargetDomains.Water,
            MoveSound = "move_tracks", Source = source,
        };

    /// <summary>
    /// Indirect-fire gun with blast damage only (60, pierce 0) and a firing band from MinRange 2 to
    /// MaxRange 4; the caller picks the profile and move. MoveSound follows the profile: Tracked
    /// gives "move_tracks" and any other profile gives "move_wheels". So the wheeled unit with move
    /// 4 gets the wheels sound and the tracked one with move 5 gets the tracks sound, and passing
    /// HeavyTracked or Foot would also give the wheels sound.
    /// </summary>
    private static UnitType Howitzer(string id, string name, Nation nation,
        MoveProfile profile, int move, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Artillery,
            Domain = Domain.Land, Profile = profile,
            MaxHealth = 60, PierceDamage = 0, BlastDamage = 60, MinRange = 2,
            MaxRange = 4, PierceArmor = 5, BlastArmor = 5, Weight = 6, Move = move,
            Cost = 350, Targets = TargetDomains.Land | TargetDomains.Water,
            IsRangedWeapon = true,
            MoveSound = profile == MoveProfile.Tracked ? "move_tracks" : "move_wheels",
            Source = source,
        };

    /// <summary>
    /// Rocket artillery whose reach, blast damage and cost are arguments, while MinRange is fixed
    /// at 3, one more than Howitzer. With the values in Build, one launcher covers 3 to 6 with
    /// blast 75 at cost 600, and the other covers 3 to 5 with blast 70 at cost 450. Callers must
    /// pass a maxRange of at least 3, or the band from MinRange to MaxRange is empty.
    /// </summary>
    private static UnitType Rockets(string id, string name, Nation nation, int maxRange,
        int blast, int cost, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.RocketArtillery,
            Domain = Domain.Land, Profile = MoveProfile.Wheeled,
            MaxHealth = 60, PierceDamage = 0, BlastDamage = blast, MinRange = 3,
            MaxRange = maxRange, PierceArmor = 5, BlastArmor = 5, Weight = 6, Move = 6,
            Cost = cost, Targets = TargetDomains.Land | TargetDomains.Water,
            IsRangedWeapon = true, MoveSound = "move_wheels", Source = source,
        };

    /// <summary>
    /// Tracked air-defence unit that can target only air units, with maxRange set per unit (3 and 4
    /// in Build). MinRange is not assigned here, so it keeps whatever default UnitType gives it.
    /// </summary>
    private static UnitType AntiAir(string id, string name, Nation nation, int maxRange,
        string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.AntiAir,
            Domain = Domain.Land, Profile = MoveProfile.Tracked,
            MaxHealth = 80, PierceDamage = 60, BlastDamage = 15, MaxRange = maxRange,
            PierceArmor = 15, BlastArmor = 10, Weight = 7, Move = 5, Cost = 400,
            Targets = TargetDomains.Air,
            MoveSound = "move_tracks", Source = source,
        };

    /// <summary>
    /// Air unit with MaxRange 2 and Move 8 that attacks land and water targets but not air, at cost
    /// 550. Its armour of 10/10 is double the plane's.
    /// </summary>
    private static UnitType Helicopter(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Helicopter,
            Domain = Domain.Air, Profile = MoveProfile.Air,
            MaxHealth = 80, PierceDamage = 55, BlastDamage = 35, MaxRange = 2,
            PierceArmor = 10, BlastArmor = 10, Weight = 8, Move = 8, Cost = 550,
            Targets = TargetDomains.Land | TargetDomains.Water,
            MoveSound = "move_rotor", Source = source,
        };

    /// <summary>
    /// The fastest unit in the catalogue at Move 12 and the most expensive at 750. It uses
    /// TargetDomains.All rather than a combination of flags, and its armour is only 5/5.
    /// </summary>
    private static UnitType Plane(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Plane,
            Domain = Domain.Air, Profile = MoveProfile.Air,
            MaxHealth = 70, PierceDamage = 55, BlastDamage = 45, MaxRange = 2,
            PierceArmor = 5, BlastArmor = 5, Weight = 10, Move = 12, Cost = 750,
            Targets = TargetDomains.All,
            MoveSound = "move_jet", Source = source,
        };

    /// <summary>
    /// Ranged air unit with blast 45 and pierce 15, MaxRange 3 and no armour at all, at cost 300.
    /// Its Weight of 1 matches infantry's.
    /// </summary>
    private static UnitType StrikeDrone(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Drone,
            Domain = Domain.Air, Profile = MoveProfile.Drone,
            MaxHealth = 40, PierceDamage = 15, BlastDamage = 45, MaxRange = 3,
            PierceArmor = 0, BlastArmor = 0, Weight = 1, Move = 8, Cost = 300,
            Targets = TargetDomains.Land | TargetDomains.Water,
            IsRangedWeapon = true, MoveSound = "move_drone", Source = source,
        };

    /// <summary>
    /// Cheap air unit at cost 120 with 20 health and zero armour. Both MinRange and MaxRange are
    /// set to 0 while IsRangedWeapon is true, and it uses its own "move_fpv" sound rather than the
    /// strike drone's.
    /// </summary>
    private static UnitType FpvDrone(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Drone,
            Domain = Domain.Air, Profile = MoveProfile.Drone,
            MaxHealth = 20, PierceDamage = 40, BlastDamage = 30, MinRange = 0,
            MaxRange = 0, PierceArmor = 0, BlastArmor = 0, Weight = 1, Move = 7,
            Cost = 120, Targets = TargetDomains.Land | TargetDomains.Water,
            IsRangedWeapon = true, MoveSound = "move_fpv", Source = source,
        };

    /// <summary>
    /// Water unit with 90 health, Weight 20 and MaxRange 2 that, like Plane, uses
    /// TargetDomains.All, at cost 450.
    /// </summary>
    private static UnitType Gunboat(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Ship,
            Domain = Domain.Water, Profile = MoveProfile.Naval,
            MaxHealth = 90, PierceDamage = 45, BlastDamage = 35, MaxRange = 2,
            PierceArmor = 10, BlastArmor = 10, Weight = 20, Move = 6, Cost = 450,
            Targets = TargetDomains.All,
            MoveSound = "move_ship", Source = source,
        };

    /// <summary>
    /// Water unit that deals only blast damage (70) and only to water targets, with MinRange and
    /// MaxRange both 0 and no armour. It costs 250 and has Move 8, two more than the gunboat.
    /// </summary>
    private static UnitType SeaDrone(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.SeaDrone,
            Domain = Domain.Water, Profile = MoveProfile.Naval,
            MaxHealth = 30, PierceDamage = 0, BlastDamage = 70, MinRange = 0,
            MaxRange = 0, PierceArmor = 0, BlastArmor = 0, Weight = 1, Move = 8,
            Cost = 250, Targets = TargetDomains.Water, IsRangedWeapon = true,
            MoveSound = "move_ship", Source = source,
        };

    /// <summary>
    /// Fires from 2 to 4 like Howitzer, but with pierce damage 60 and blast 5, and targets land
    /// only. At Move 3 with no armour, it is the slowest unit here apart from the immobile mine.
    /// </summary>
    private static UnitType Sniper(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Sniper,
            Domain = Domain.Land, Profile = MoveProfile.Foot,
            MaxHealth = 40, PierceDamage = 60, BlastDamage = 5, MinRange = 2,
            MaxRange = 4, PierceArmor = 0, BlastArmor = 0, Weight = 1, Move = 3,
            Cost = 220, Targets = TargetDomains.Land, IsRangedWeapon = true,
            MoveSound = "move_foot", Source = source,
        };

    /// <summary>
    /// Unarmed carrier on water, with Targets None and zero damage. TransportCount 6 and
    /// TransportWeight 60 hold its cargo limits, and 60 exceeds every Weight in this catalogue, the
    /// largest being 20. It shares UnitClass.Transport with Truck, so Domain is what separates
    /// them.
    /// </summary>
    private static UnitType TransportShip(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Transport,
            Domain = Domain.Water, Profile = MoveProfile.Naval,
            MaxHealth = 80, PierceDamage = 0, BlastDamage = 0, PierceArmor = 8,
            BlastArmor = 8, Weight = 20, Move = 6, Cost = 260,
            Targets = TargetDomains.None, TransportCount = 6, TransportWeight = 60,
            MoveSound = "move_ship", Source = source,
        };

    /// <summary>
    /// Water unit with Move 0, zero damage and Targets None. At 90 it has the lowest cost here, and
    /// its MoveSound is still "move_ship" like the other naval units.
    /// </summary>
    private static UnitType NavalMine(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.NavalMine,
            Domain = Domain.Water, Profile = MoveProfile.Naval,
            MaxHealth = 20, PierceDamage = 0, BlastDamage = 0, PierceArmor = 0,
            BlastArmor = 0, Weight = 1, Move = 0, Cost = 90,
            Targets = TargetDomains.None,
            MoveSound = "move_ship", Source = source,
        };

    /// <summary>
    /// Land carrier sharing UnitClass.Transport with TransportShip. It also has TransportCount 6,
    /// but TransportWeight is only 8: smaller than a HeavyTank's Weight of 12 and equal to a
    /// MediumTank's 8.
    /// </summary>
    private static UnitType Truck(string id, string name, Nation nation, string source) =>
        new UnitType
        {
            Id = id, Name = name, Nation = nation, Class = UnitClass.Transport,
            Domain = Domain.Land, Profile = MoveProfile.Wheeled,
            MaxHealth = 60, PierceDamage = 0, BlastDamage = 0, PierceArmor = 5,
            BlastArmor = 0, Weight = 5, Move = 7, Cost = 120,
            Targets = TargetDomains.None, TransportCount = 6, TransportWeight = 8,
            MoveSound = "move_wheels", Source = source,
        };

    /// <summary>
    /// Built once by the static initializer when the class is first used, so every read returns the
    /// same list. Its static type is IReadOnlyList, so callers get no Add or Remove through it.
    /// </summary>
    public static IReadOnlyList<UnitType> All { get; } = Build();
}
