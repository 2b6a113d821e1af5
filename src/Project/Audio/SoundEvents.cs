/*
 * Names each sound cue as an integer-backed enum, with gameplay cues from 0 through 120, interface
 * sounds from 800, ambience at 900 and music tracks from 1000 upward. The gaps between these
 * ranges let a group grow without changing the numbers of the next group. Gameplay cues have
 * explicit values, while the later interface and music members count up implicitly from the first
 * value given in their group.
 */
namespace TorreTo.Audio
{
    public enum SoundEvent
    {
        /// <summary>
        /// None is the only negative value, so it can mean "no sound"; default(SoundEvent) is 0, so
        /// an unassigned field of this type holds PickupCoin, not None.
        /// </summary>
        None = -1,
        PickupCoin = 0,
        CoinSpend = 1,
        BuildingConstructed = 2,
        BuildingUpgraded = 3,
        BuildingDestroyed = 4,
        BuildingHit = 5,
        UnitSpawned = 6,
        UnitHit = 7,
        UnitDeath = 8,
        BayunFootstep = 9,
        BayunRun = 10,
        HeroDeath = 11,
        HeroMeleeAttack = 12,
        HeroRangedAttack = 13,
        UnitFootstep = 14,
        ArcherShot = 15,
        CatapultShot = 16,
        CatapultImpact = 17,
        BossExplosion = 18,
        LostHopeAttack = 19,

        REPLACE_ME13 = 20,
        REPLACE_ME14 = 21,

        FortressUnderAttackWarning = 22,
        DayStarted = 23,
        NightStarted = 24,

        REPLACE_ME17 = 25,

        PickupBuildingUpgrade = 26,

        LobbyIntroMusic = 27,
        MatchVictory = 28,
        MatchDefeat = 29,

        ChestOpen = 30,
        ShrineFill = 31,
        DifficultyBell = 32,
        AnkhoBagOpened = 33,
        CrossbowShot = 34,
        Helma_Footstep = 35,
        Helma_Run = 36,
        GreedShrineSuccess = 37,

        LobbyMusic = 38,
        MatchMusic = 39,

        /// <summary>
        /// Weapon cues mostly come as an Attack value followed by its Hit value one higher, for
        /// example AzureFlameAttack 40 and AzureFlameHit 41; some add a Loop value after the Hit.
        /// </summary>
        AzureFlameAttack = 40,
        AzureFlameHit = 41,
        AuraHit = 42,
        CrossbowAttack = 43,
        CrossbowHit = 44,
        TridentAttack = 45,
        TridentHit = 46,
        SwordAttack = 47,
        SwordHit = 48,
        LightningAttack = 49,
        LightningHit = 50,
        FrostWalkAttack = 51,
        FrostWalkHit = 52,
        HeroLevelUp = 53,
        LevelUpBuffSelect = 54,
        HeroGetHit = 55,

        SkeletonGetHit = 56,
        ExplosiveBarrelGetHit = 57,
        CandleHorseGetHit = 58,
        FrogGetHit = 59,
        BullGetHit = 60,
        CandleKnightGetHit = 61,
        GooseGetHit = 62,
        LostHopeGetHit = 63,
        ChuhanGetHit = 64,
        GreedShrineFail = 65,
        ShrineLoop = 66,
        AnkhoPurseOpened = 67,
        Boss_organ = 68,
        CrabShot = 69,
        CrabAttackHit = 70,
        CrabDeath = 71,
        LairActivation = 72,

        Tornado = 73,
        Jumppad = 74,

        SurvivalNotification = 75,

        DaggerShot = 76,
        DaggerHit = 77,
        TornadoShot = 78,
        TornadoHit = 79,
        BowShot = 80,
        BowHit = 81,
        KameniShot = 82,
        KameniHit = 83,

        ScullCupShot = 84,
        ScullCupHit = 85,

        BarrelExplosion = 86,

        PickupMagnet = 87,
        PickupHealPotion = 88,
        PickupSpeedBuff = 89,
        PickupExpBuff = 90,
        PickupAttackBuff = 91,
        PickupBomb = 92,

        GreateSwordAttack = 93,
        GreateSwordHit = 94,

        Berserker_Footstep = 95,
        Berserker_Run = 96,

        ToxicBombAttack = 97,
        ToxicBombHit = 98,

        NiddleAttack = 99,
        NiddleHit = 100,

        ReaperAttack = 101,
        ReaperHit = 102,

        DoubleSoulAttack = 103,
        DoubleSoulHit = 104,
        DoubleSoulLoop = 105,

        StormAnchorAttack = 106,
        StormAnchorHit = 107,
        StormAnchorLoop = 108,

        ClockHit = 109,

        HammerChaosAttack = 110,
        HammerChaosHit = 111,

        MonkeyKingBarAttack = 112,
        MonkeyKingBarHit = 113,

        SoupAttack = 114,
        SoupHit = 115,

        ElvenSwordAttack = 116,
        ElvenSwordHit = 117,

        AncientCubeAttack = 118,
        AncientCubeHit = 119,

        BarrelAttack = 120,


        // --- UI SOUNDS ---
        UI_tabs = 800,
        /// <summary>
        /// Members after this one take implicit values 802 through 805, so inserting a member here
        /// shifts every later UI value by one.
        /// </summary>
        UI_arrow_buttons = 801,
        UI_checkbox,
        UI_apply,
        UI_reset_to_default,
        UI_close,

        // --- AMBIENCE ---
        Ambience = 900,

        // --- MUSIC TRACKS ---
        Music_Bayun_BirchbarkRift = 1000,
        /// <summary>
        /// Each track here is one above the previous, from NoOneStandsStill at 1001 to
        /// Valdavex_TheCostOfMercy at 1010; inserting a track in the middle renumbers every track
        /// after it and changes what any stored integer refers to.
        /// </summary>
        Music_Bayun_NoOneStandsStill,
        Music_Bayun_WhatTheForestSends,

        Music_Drinking_BloodmoonHuntress,
        Music_Drinking_CrowRite,
        Music_Drinking_OurDeadlyDance,

        Music_Helma_GoldWithinTheStorm,
        Music_Helma_IronRoots,
        Music_Helma_TheFightSheCarries,

        Music_Valdavex_MarkedByFlame,
        /// <summary>
        /// C# allows the trailing comma, so a new track can be appended after this one as 1011
        /// without editing this line.
        /// </summary>
        Music_Valdavex_TheCostOfMercy,
    }
}
