using BepInEx.Configuration;

// Every number the user can change, with a description for BepInEx.

namespace CrewExpendable;

/// <summary>
/// Binds every setting once, when built; the rest of the mod reads each through its entry's Value.
/// The section and key strings are what the .cfg file stores, so renaming one makes BepInEx treat
/// it as a new setting at its default.
/// </summary>
internal class Cfg {

    public readonly ConfigFile Config;

    public Cfg(ConfigFile c) {
        // Config has to be set before the first Int or Single call, since both bind through it and
        // would throw on null otherwise.
        Config = c;

        // Int and Single attach a range. BepInEx clamps a value outside it back into it and writes
        // the range into the file's comment.
        MaxBodies = Int("Bodies", "MaxBodies", 16, 0, 64, "The most bodies on one moon, in the largest interiors. 0 = none.");
        SmallInterior = Int("Bodies", "SmallInterior", 1500, 0, 100000, "Interiors with this much floor (m2) or less get about 0 bodies. The log shows each interior's floor when you land. Measured in v81: Experimentation 2700, Vow 4900, March 5400, Rend 5600, Titan 6800-8200.");
        LargeInterior = Int("Bodies", "LargeInterior", 8000, 1, 100000, "Interiors with this much floor (m2) or more get about MaxBodies.");
        SizeCurve = Single("Bodies", "SizeCurve", 1, 0.1f, 5, "How the number grows between those sizes. 1 = evenly, above 1 = fewer in medium interiors, below 1 = more.");
        // At the defaults, 0.25 of MaxBodies 16 lets the count vary by about 4 bodies.
        Spread = Single("Bodies", "Spread", 0.25f, 0, 1, "How random the number is, as a share of MaxBodies. 0 = always the same for the same size.");
        RiskBonus = Single("Bodies", "RiskBonus", 0.1f, 0, 2, "How many more bodies each risk level above D adds: 0.1 = 10% more each (C 10%, B 20%, up to S++ 60%), never above MaxBodies. 0 = risk doesn't matter. Each moon also has its own settings under Moons.");

        Spacing = Single("Bodies", "Spacing", 4f, 0, 50, "Bodies are at least this far apart (m).");
        // The key says MinFromMainEntrance while the field is MinFromMain. Renaming the field is
        // free, but the key has to stay.
        MinFromMain = Single("Bodies", "MinFromMainEntrance", 10, 0, 500, "Bodies are at least this far from the main entrance (m, walking).");
        MinFromFire = Single("Bodies", "MinFromFireExits", 5, 0, 500, "Bodies are at least this far from any fire exit (m, walking).");
        // Going by the descriptions, a spot's weight is its main-entrance weight times its
        // fire-exit weight. For example, NearMain 2 and NearFire 3 give 6 for a spot nearest both.
        NearMain = Single("Bodies", "WeightNearMainEntrance", 1f, 0, 100, "How likely spots nearest the main entrance are, compared with WeightFarFromMainEntrance. Spots in between are in between.");
        FarMain = Single("Bodies", "WeightFarFromMainEntrance", 1f, 0, 100, "How likely spots furthest from the main entrance are.");
        NearFire = Single("Bodies", "WeightNearFireExits", 1f, 0, 100, "How likely spots nearest a fire exit are (multiplied with the main entrance's weight).");
        FarFire = Single("Bodies", "WeightFarFromFireExits", 1f, 0, 100, "How likely spots furthest from a fire exit are.");

        MinValue = Int("Bodies", "MinValue", 5, 1, 10000, "The least a body is worth.");
        MaxValue = Int("Bodies", "MaxValue", 20, 1, 10000, "The most a body is worth.");

        // Bool, string and enum entries are bound directly and get no range, so any value of their
        // type is accepted.
        LockedSuits = c.Bind("Looks", "LockedSuits", true, "Bodies can wear suits you haven't unlocked.");
        BannedSuits = c.Bind("Looks", "BannedSuits", "", "Suits bodies never wear, by name, separated by semicolons.");
        TailorChance = Single("Looks", "SuitTailorChance", 0.4f, 0, 1, "With Suit Tailor (0.2.1 or later), the chance a body wears one of its suits instead of one from the game or a suit mod.");
        SavedSuits = c.Bind("Looks", "SavedSuits", true, "Suit Tailor suits can include the host's saved ones, not just presets. Players' games are sent the suit's name too.");
        CosmeticsChance = Single("Looks", "CosmeticsChance", 0.6f, 0, 1, "With MoreCompany, the chance a body wears cosmetics. MoreCompany's own setting for cosmetics on dead bodies still counts.");
        // The lowest allowed value is 1. CosmeticsChance 0 is how to turn cosmetics off.
        MaxCosmetics = Int("Looks", "MaxCosmetics", 3, 1, 7, "The most cosmetics on one body.");
        Variants = c.Bind("Looks", "CausesOfDeath", true, "Bodies can look burnt, electrocuted, scratched and so on (the game's own kinds of body). If false, they're always whole.");
        // At 0.5, half the bodies are plain, and the other half are shared among the other kinds.
        PlainChance = Single("Looks", "PlainChance", 0.5f, 0, 1, "The chance a body is the plain kind, with nothing to show how they died. The rest are the other kinds.");
        MatchMonsters = c.Bind("Looks", "MatchMonsters", true, "The other kinds match the moon's monsters: the more often a monster spawns there, the more bodies it leaves. If false, every kind is equally likely everywhere.");
        // A monster making 30% of the moon's spawns gives its kind a weight of 0.3, while a kind
        // nothing there causes keeps 0.02.
        OtherDeaths = Single("Looks", "OtherDeaths", 0.02f, 0, 1, "With MatchMonsters, the weight every kind has even if nothing on the moon causes it. Each monster's weight is its share of the moon's spawns (0 to 1). 0 = only kinds that moon's monsters cause.");
        // Several monsters can map to the same kind, as both Cadaver entries map to Flowers.
        // Monsters not listed leave plain bodies.
        DeathsByMonster = c.Bind("Looks", "DeathsByMonster", "Girl=HeadBurst; Spring=Spring; Red Locust Bees=Electrocuted; RadMech=Burnt; Clay Surgeon=SlicedInHalf; Bush Wolf=HeadGone; Feiopar=Scratched; Cadaver Bloom=Flowers; Cadaver Growths=Flowers", "Which kind of body each monster leaves, as Monster=Kind, separated by semicolons. Monsters use the game's own names, and modded ones can be added. Kinds: HeadBurst, Spring, Electrocuted, Burnt, SlicedInHalf, HeadGone, Scratched, Flowers. Other monsters leave plain bodies.");
        FliesChance = Single("Looks", "FliesChance", 0.5f, 0, 1, "The chance that a body has attracted flies. The rest are fresh.");
        // This applies only to bodies that already have flies, so at the defaults 0.5 × 0.35 =
        // 0.175 of all bodies have a lot of them.
        HeavyFliesChance = Single("Looks", "HeavyFliesChance", 0.35f, 0, 1, "The chance that a body with flies has a lot of them.");

        // With the defaults, the four chances add up to 0.46875, so a body at a middling distance
        // has no gear 53.125% of the time.
        One = Single("Gear", "ChanceOfOne", 0.25f, 0, 1, "The chance a body has 1 piece of gear, at a middling distance. Whatever is left over is the chance of none.");
        Two = Single("Gear", "ChanceOfTwo", 0.125f, 0, 1, "The chance of 2.");
        Three = Single("Gear", "ChanceOfThree", 0.0625f, 0, 1, "The chance of 3.");
        Four = Single("Gear", "ChanceOfFour", 0.03125f, 0, 1, "The chance of 4.");
        // At 0.5, ChanceOfOne's 0.25 becomes 0.125 at the main entrance and 0.375 at the furthest
        // point.
        FarBonus = Single("Gear", "DistanceBonus", 0.5f, 0, 1, "How much distance from the main entrance changes those chances. 0.5 = half at the entrance, 1.5x at the furthest point. 0 = no change.");
        // Worked numbers at the default 1000: price 40 gives 25 tickets, price 300 gives 3 (3.33
        // rounded down), and price 1500 gives 0, raised to 1.
        TicketScale = Single("Gear", "TicketScale", 1000f, 1, 1000000, "Each item gets TicketScale / price tickets in the draw, rounded down, and at least 1. Higher keeps the most expensive items further apart; lower gives all expensive items the same 1 ticket.");
        MaxCopies = Int("Gear", "MaxCopies", 0, 0, 100, "The most of any one item on a moon (from this mod). 0 = no limit.");
        MaxCharge = Single("Gear", "MaxCharge", 0.2f, 0, 1, "The most battery charge found gear can have (0.2 = 20%).");
        // With the defaults, gear at the furthest point has at most 0.2 × 0.25 = 0.05, which is 5%
        // charge.
        FarCharge = Single("Gear", "FarChargeShare", 0.25f, 0, 1, "At the furthest point from the main entrance, the most charge is this share of MaxCharge. 1 = distance doesn't matter.");

        // BepInEx saves an enum setting by member name.
        Mode = c.Bind("Gear", "ListMode", ListMode.Blacklist, "Blacklist: the items in List never appear. Whitelist: only the items in List can.");
        List = c.Bind("Gear", "List", "", "Item names separated by semicolons, used by ListMode. Spaces, capitals and punctuation don't matter.");
        Extra = c.Bind("Gear", "ExtraItems", "Shotgun; Ammo; Kitchen knife; Fire Axe; Sledgehammer; Crowbar; Antique Sword; Sizable Scissors; Regal Scepter; Hand Hammer; Screw Wrench; Frying Pan; Empaleuse; Spooky shotgun; SCP-500; Padlock; Lighter; Scroll of Town Portal; Comically Large Spoon; Galvanized square steel; Bomb; Swag Baby; Hamster; Candy cane; Umbrella; Cane; Mailbox; Gumball Machine; ChainGun; Flame Thrower; Grenade Launcher; Nailgun; Rocket Launcher", "Items that count as gear though the store doesn't sell them, separated by semicolons. Ammo is the shotgun's shells. The rest come from other mods (UsualScrap, Boom_Scraps, Wesleys_Ememy_Variants, SCP500B, TerrasScrap, PremiumScraps, ReindogAndFriends and Bozoros); any you don't have are skipped. If two mods use the same name, only one of the items can be found.");
        // The namespace prefix is needed because inside Cfg the bare name RnDGear means the field
        // below, not the enum.
        RnDGear = c.Bind("Gear", "CompanyRnDGear", CrewExpendable.RnDGear.Unlocked, "With Company R&D (0.5.2 or later), which of its carried gear can be found. Unlocked: what CRD STORE sells now. All: gear you haven't unlocked yet too. Its price in CRD STORE is used for the draw, and also for the shotgun if it's included. List and Prices still count.");
        Prices = c.Bind("Gear", "Prices", "", "Prices to use for the draw instead of the real ones, such as  Shovel=50; Jetpack=1500.  Anything without a store price uses 100 times what it usually sells for, unless it's listed here.");
        MissingPrices = c.Bind("Gear", "MissingPrices", "Ammo=60; ChainGun=2000; Flame Thrower=2000; Grenade Launcher=2000; Nailgun=2000; Rocket Launcher=2000", "Prices for items with no store price and no value, in the same form. Not used for anything that has either.");

        Raise = c.Bind("Mimics", "RaiseBodies", true, "Mimics (Masked) that find a body can raise it as another mimic, which looks like the body did. Only bodies this mod added, never players'. With Mirage installed, see the settings under Mirage too.");
        RaiseMax = Int("Mimics", "MaxRaised", 3, 0, 64, "The most bodies raised after one landing. Raised bodies are extra monsters, on top of the moon's own limits.");
        RaiseChance = Single("Mimics", "Chance", 0.5f, 0, 1, "The chance a mimic raises a body when it finds it. It can try the same body again after a minute.");
        RaiseDistance = Single("Mimics", "Distance", 5f, 1, 30, "How close a mimic has to be to find a body (m). It also has to see it.");
        RaiseDelay = Single("Mimics", "Delay", 4f, 0, 60, "How long after it's found a body gets up (seconds). Killing or stunning the mimic, or picking the body up, stops it.");
        RaiseInShip = c.Bind("Mimics", "RaiseInShip", true, "Mimics can raise bodies in the ship. Only ever while it's landed.");
        RaisedCanRaise = c.Bind("Mimics", "RaisedCanRaise", true, "Raised bodies can raise others, up to MaxRaised.");
        RaiseAnyBody = c.Bind("Mimics", "RaiseDamagedBodies", false, "Bodies that are missing a head, cut in half or too burnt to show a suit can be raised too. They look whole again once they're up.");
        // This key is also used under Mimics. BepInEx tells them apart by section, so both
        // sections must keep their names.
        MirageRaise = c.Bind("Mirage", "RaiseBodies", true, "Only matters with Mirage installed, like everything in this section. Mimics can raise bodies (RaiseBodies under Mimics has to be on too). If false, mimics are left entirely to Mirage.");
        MirageLook = c.Bind("Mirage", "LooksFrom", LookFrom.Mirage, "Who decides how a raised body looks. Mirage: the same as any other mimic, as Mirage is set up. CrewExpendable: it keeps its own suit and cosmetics.");
        MirageVoices = c.Bind("Mirage", "Voices", true, "Raised bodies can have the voices Mirage gives mimics. If false, raised bodies are silent; other mimics still talk.");
        MirageLimit = c.Bind("Mirage", "UseMiragesLimit", true, "Nothing is raised if there would be more mimics than Mirage allows. Mirage can still spawn more itself later. If false, only MaxRaised under Mimics counts.");
        MirageLetters = c.Bind("Mirage", "LettersCanPickMimics", false, "A found letter's warning can make the next monster a mimic, which changes how often they spawn. If false, that's left to Mirage, and letters only warn about mimics already waiting in a vent.");

        RemnantsBodies = c.Bind("Remnants", "Bodies", From.Both, "Only matters with Remnants installed, like everything in this section. Whose bodies are used. If Remnants' bodies are used without its gear, they go where this mod's bodies would (its bodies normally go by its gear); with Both, half of those places get one of each mod's.");
        RemnantsGear = c.Bind("Remnants", "Gear", From.Both, "Whose gear is found. Remnants' is scrap copies of store items; this mod's is the real items. This can't turn off Remnants' gear if its own 'Use legacy spawning' setting is on, as it's then part of the moon's normal scrap.");
        RemnantsLetters = c.Bind("Remnants", "LettersByTheirBodies", true, "Remnants' bodies can have found letters near them too (with the same Chance).");
        RemnantsFamily = c.Bind("Remnants", "FamilyLettersForTheirBodies", true, "Selling Remnants' bodies to the Company shows family letters too.");
        RemnantsRaise = c.Bind("Remnants", "MimicsRaiseTheirBodies", true, "Mimics can raise Remnants' bodies too, with the same settings as this mod's.");

        // The key Chance is also used under Mimics, and the section keeps them separate.
        NoteChance = Single("Found letters", "Chance", 0.5f, 0, 1, "The chance a body has a letter on the ground near it, to pick up and read. 0 = none.");
        KeepOnTerminal = c.Bind("Found letters", "SaveToTerminal", true, "Letters found by bodies are saved to the ship's terminal once someone reads them (type LETTERS). They stay with the save.");
        WarningChance = Single("Found letters", "WarningChance", 0.5f, 0, 1, "The chance a found letter warns about a dangerous monster that will come in later, instead of saying where the most valuable scrap is. If one isn't possible, it uses the other.");
        NotDangerous = c.Bind("Found letters", "NotDangerous", "Hoarding bug; Puffer; Lasso; Red pill", "Monsters found letters never warn about, by the game's own names, separated by semicolons.");
        // The key Enabled is also used under Lore, and the section keeps them separate.
        Letters = c.Bind("Family letters", "Enabled", true, "Selling a body this mod added to the Company shows a thank-you letter from their next of kin, after the receipt. They never appear any other way.");
        // The lowest allowed value is 1. Turning family letters off is done with Enabled above.
        MaxLetters = Int("Family letters", "MaxLetters", 3, 1, 16, "The most letters after one sale. Each body gets one, up to this.");
        LetterSeconds = Single("Family letters", "LetterSeconds", 9, 2, 60, "How long each letter stays on the screen.");

        Lore = c.Bind("Lore", "Enabled", true, "Adds story to both kinds of letter. If false, found letters only have their hint, and family letters are plain thank-yous.");
        LoreCanon = c.Bind("Lore", "Canon", true, "Story based on what the game itself says.");
        LoreGap = c.Bind("Lore", "FillInTheGaps", true, "This mod's own story about what the Company wants scrap for. The game never says.");
        LoreTheory = c.Bind("Lore", "FanTheories", true, "Fan theories, as rumours between workers.");
        LoreNoteChance = Single("Lore", "FoundLetterChance", 0.75f, 0, 1, "The chance a found letter also has some story after its hint.");
        LoreLetterChance = Single("Lore", "FamilyLetterChance", 0.6f, 0, 1, "The chance a family letter has some story in it instead of being a plain thank-you.");
    }

    /// <summary>
    /// Binds a float setting with a range from lo to hi. The lo value must be below hi, and the
    /// default v should lie inside the range.
    /// </summary>
    ConfigEntry<float> Single(string s, string k, float v, float lo, float hi, string d) {
        return Config.Bind(s, k, v, new ConfigDescription(d, new AcceptableValueRange<float>(lo, hi)));
    }

    /// <summary>
    /// Same as Single, for whole numbers.
    /// </summary>
    ConfigEntry<int> Int(string s, string k, int v, int lo, int hi, string d) {
        return Config.Bind(s, k, v, new ConfigDescription(d, new AcceptableValueRange<int>(lo, hi)));
    }

    // Bodies per interior size (m²)

    public ConfigEntry<int> MaxBodies;           // how many in the largest interior, at most
    public ConfigEntry<int> SmallInterior;       // interiors this small or smaller get none
    public ConfigEntry<int> LargeInterior;       // interiors this large or larger get MaxBodies
    public ConfigEntry<int> MinValue;            // the least a body is worth
    public ConfigEntry<int> MaxValue;            // the most a body is worth
    public ConfigEntry<int> MaxCopies;           // of one item on a moon; 0 = as many as the tickets give
    public ConfigEntry<int> MaxCosmetics;        // on one body
    public ConfigEntry<float> SizeCurve;         // above 1 = fewer in medium interiors, below 1 = more
    public ConfigEntry<float> Spread;            // of MaxBodies
    public ConfigEntry<float> RiskBonus;         // more bodies for each risk level above D, never above MaxBodies
    public ConfigEntry<float> Spacing;           // bodies are at least this far apart (m)
    public ConfigEntry<float> MinFromMain;       // and from the main entrance, walking (m)
    public ConfigEntry<float> MinFromFire;       // and from any fire exit, walking (m)
    public ConfigEntry<float> NearMain;          // spots near the main entrance are this many times as likely...
    public ConfigEntry<float> FarMain;           // ...as spots this far from the main entrance
    public ConfigEntry<float> NearFire;          // near a fire exit ...
    public ConfigEntry<float> FarFire;           // ... far from one
    public ConfigEntry<float> FliesChance;
    public ConfigEntry<float> HeavyFliesChance;
    public ConfigEntry<float> TailorChance;      // a body wears one of its suits instead, if any are available
    public ConfigEntry<float> CosmeticsChance;
    public ConfigEntry<float> PlainChance;       // a body is the plain kind; the rest are the other kinds
    public ConfigEntry<float> One, Two, Three, Four; // chance of having exactly 1, 2, 3 or 4 pieces of gear; 0 = none. These are the chances at a middling distance from the main entrance.
    public ConfigEntry<float> FarBonus;           // how much distance changes them. 0.5 = half their strength at the main entrance and 1.5x at the furthest point.
    public ConfigEntry<float> TicketScale;        // each item's weight is this divided by its price (whole, at least 1): higher keeps the pricey ones further apart
    public ConfigEntry<float> MaxCharge;          // the most charge any gear has (0.2 = 20%)
    public ConfigEntry<float> FarCharge;          // how much of MaxCharge is available at the farthest point (0.25 = 25%)
    public ConfigEntry<float> NoteChance;         // the chance a body has a letter on the ground near it
    public ConfigEntry<float> WarningChance;      // of those: about a dangerous monster that will come in later
    public ConfigEntry<float> LetterSeconds;      // how long each letter stays on screen
    public ConfigEntry<float> LoreNoteChance;     // of found letters: a story after the hint
    public ConfigEntry<float> LoreLetterChance;   // of family letters: the same; the rest are plain thank-yous
    public ConfigEntry<int> MaxLetters;

    public ConfigEntry<bool> Raise;           // mimics can raise bodies
    public ConfigEntry<int>  RaiseMax;        // the most raised after one landing
    public ConfigEntry<bool> RaiseInShip;     // mimics can raise bodies in the ship (only while it's landed)
    public ConfigEntry<bool> RaisedCanRaise;  // raised bodies can raise more, up to RaiseMax
    public ConfigEntry<bool> RaiseAnyBody;    // also bodies missing a head, cut in half or too burnt to show a suit
    public ConfigEntry<bool> KeepOnTerminal;  // a found letter is saved to the terminal once read, and stays with the save
    public ConfigEntry<float> RaiseChance;    // when a mimic gets near a body
    public ConfigEntry<float> RaiseDistance;  // how close
    public ConfigEntry<float> RaiseDelay;     // seconds from found to up, unless killed or stunned first

    public ConfigEntry<bool> Letters;             // a thank-you letter from a body's next of kin, after the Company receipt
    public ConfigEntry<bool> MatchMonsters;       // weight the kinds of body by the monsters seen here
    public ConfigEntry<float> OtherDeaths;        // weight of each kind, even if no monster here causes it
    public ConfigEntry<string> DeathsByMonster;   // Monster=Kind, with Kind being one of the game's body objects
    public ConfigEntry<string> NotDangerous;
    public ConfigEntry<bool> Lore;            // Story for both kinds of letter; basic hints and thank-yous if off
    public ConfigEntry<bool> LoreCanon;       // story based on what the game itself says
    public ConfigEntry<bool> LoreGap;         // what the game doesn't say
    public ConfigEntry<bool> LoreTheory;      // fan theories, as rumours between workers

    public ConfigEntry<bool> MirageRaise;    // let mimics raise bodies, with Mirage installed
    public ConfigEntry<LookFrom> MirageLook; // who decides how a raised body looks
    public ConfigEntry<bool> MirageVoices;   // let raised bodies have Mirage's voices; if off, raised bodies are silent (other mimics still talk)
    public ConfigEntry<bool> MirageLimit;    // nothing is raised beyond the number of mimics Mirage allows
    public ConfigEntry<bool> MirageLetters;  // a found letter's warning can make the next monster a mimic. If off, letters only warn about mimics already waiting in a vent.
    public ConfigEntry<From> RemnantsBodies;    // with Remnants installed: whose bodies are used
    public ConfigEntry<From> RemnantsGear;      // whose gear is found; Remnants' is scrap copies of store items
    public ConfigEntry<bool> RemnantsLetters;   // its bodies can have found letters near them too
    public ConfigEntry<bool> RemnantsFamily;    // selling its bodies to the Company gets family letters too
    public ConfigEntry<bool> RemnantsRaise;     // mimics can raise Remnants' bodies too
    public ConfigEntry<bool> LockedSuits;    // bodies can wear suits the profile hasn't unlocked
    public ConfigEntry<bool> Variants;       // bodies show a cause of death from the game's own kinds of body (burnt, electrocuted, scratched); always whole if off
    public ConfigEntry<bool> SavedSuits;     // also suits saved by Suit Tailor, not just its presets; the names are sent so everyone's game has them
    public ConfigEntry<string> BannedSuits;  // suits bodies never wear, by name
    public ConfigEntry<string> List;         // items for the whitelist or blacklist
    public ConfigEntry<ListMode> Mode;
    public ConfigEntry<string> Extra;
    public ConfigEntry<string> Prices;        // prices to use for the draw in place of the real ones
    public ConfigEntry<string> MissingPrices; // for items with no store price and no value
    public ConfigEntry<RnDGear> RnDGear;      // when Company R&D is installed: only what its STORE sells now, or everything it carries
}

/// <summary>
/// Enum settings are saved in the file by member name, so renaming a member loses the choice a user
/// has stored.
/// </summary>
enum RnDGear { Unlocked, All, None }
enum ListMode { Blacklist, Whitelist }

/// <summary>
/// These are saved by name as well. LookFrom's Mirage member is the default for LooksFrom.
/// </summary>
enum LookFrom { CrewExpendable, Mirage }
