/*
 * Runs each game area's setup for two scenes and for the shared asset set, as a fixed sequence of
 * partial-method calls. LobbyScene and MornfallScene each call the same twenty-one Build steps
 * with one SceneContext, and GameAssets calls the matching twenty-one Create steps. An area takes
 * part in a scene, or in asset creation, only by giving a body to that class's partial method. The
 * order is a contract: later steps read what earlier ones made, so Core comes first and, for
 * example, Enemies precedes Bosses.
 */
namespace GameHost
{
    // Each area of the game adds its objects and assets in its own file under host/Scenes/Areas/,
    // by implementing the partial methods declared here. They run in this order.
    public static partial class LobbyScene
    {
        /// <summary>
        /// Calls every area's Lobby step in the fixed order. A step with no body in LobbyScene does
        /// nothing here, because C# drops each call to a partial void method that has no
        /// implementation.
        /// </summary>
        private static void BuildAreas(SceneContext ctx)
        {
            BuildCore(ctx); BuildLobby(ctx); BuildLobbyChoices(ctx); BuildMeta(ctx); BuildQuests(ctx); BuildXpChest(ctx);
            BuildSettings(ctx); BuildMatch(ctx); BuildHeroControl(ctx); BuildWeapons(ctx); BuildCombat(ctx); BuildLevelUp(ctx);
            BuildAbilities(ctx); BuildEnemies(ctx); BuildBosses(ctx); BuildLoot(ctx); BuildBase(ctx); BuildInteract(ctx);
            BuildSquads(ctx); BuildHud(ctx); BuildRecords(ctx);
        }
        /// <summary>
        /// Declarations only. An area file's body must match these exactly: a void,
        /// parameter-for-parameter method, implicitly private, with the same static modifier.
        /// </summary>
        static partial void BuildCore(SceneContext ctx); static partial void BuildLobby(SceneContext ctx); static partial void BuildLobbyChoices(SceneContext ctx);
        static partial void BuildMeta(SceneContext ctx); static partial void BuildQuests(SceneContext ctx); static partial void BuildXpChest(SceneContext ctx);
        static partial void BuildSettings(SceneContext ctx); static partial void BuildMatch(SceneContext ctx); static partial void BuildHeroControl(SceneContext ctx);
        static partial void BuildWeapons(SceneContext ctx); static partial void BuildCombat(SceneContext ctx); static partial void BuildLevelUp(SceneContext ctx);
        static partial void BuildAbilities(SceneContext ctx); static partial void BuildEnemies(SceneContext ctx); static partial void BuildBosses(SceneContext ctx);
        static partial void BuildLoot(SceneContext ctx); static partial void BuildBase(SceneContext ctx); static partial void BuildInteract(SceneContext ctx);
        static partial void BuildSquads(SceneContext ctx); static partial void BuildHud(SceneContext ctx); static partial void BuildRecords(SceneContext ctx);
    }

    public static partial class MornfallScene
    {
        /// <summary>
        /// Mornfall's steps keep the same order. Core must stay first because it adds the Database
        /// and GameStageManager that Combat, Enemies and Bosses later find and fill. Bosses looks
        /// up a Svetoch it does not place itself, so whatever places it must run before Bosses.
        /// </summary>
        private static void BuildAreas(SceneContext ctx)
        {
            BuildCore(ctx); BuildLobby(ctx); BuildLobbyChoices(ctx); BuildMeta(ctx); BuildQuests(ctx); BuildXpChest(ctx);
            BuildSettings(ctx); BuildMatch(ctx); BuildHeroControl(ctx); BuildWeapons(ctx); BuildCombat(ctx); BuildLevelUp(ctx);
            BuildAbilities(ctx); BuildEnemies(ctx); BuildBosses(ctx); BuildLoot(ctx); BuildBase(ctx); BuildInteract(ctx);
            BuildSquads(ctx); BuildHud(ctx); BuildRecords(ctx);
        }
        static partial void BuildCore(SceneContext ctx); static partial void BuildLobby(SceneContext ctx); static partial void BuildLobbyChoices(SceneContext ctx);
        static partial void BuildMeta(SceneContext ctx); static partial void BuildQuests(SceneContext ctx); static partial void BuildXpChest(SceneContext ctx);
        static partial void BuildSettings(SceneContext ctx); static partial void BuildMatch(SceneContext ctx); static partial void BuildHeroControl(SceneContext ctx);
        static partial void BuildWeapons(SceneContext ctx); static partial void BuildCombat(SceneContext ctx); static partial void BuildLevelUp(SceneContext ctx);
        static partial void BuildAbilities(SceneContext ctx); static partial void BuildEnemies(SceneContext ctx); static partial void BuildBosses(SceneContext ctx);
        static partial void BuildLoot(SceneContext ctx); static partial void BuildBase(SceneContext ctx); static partial void BuildInteract(SceneContext ctx);
        static partial void BuildSquads(SceneContext ctx); static partial void BuildHud(SceneContext ctx); static partial void BuildRecords(SceneContext ctx);
    }

    public sealed partial class GameAssets
    {
        /// <summary>
        /// Creates the shared assets area by area. CreateCore makes Hero, which later areas extend.
        /// CreateEnemies names the layers and makes SpawnSettings, which CreateBosses appends its
        /// boss schedule to, so these three must keep this relative order.
        /// </summary>
        private void CreateAreas()
        {
            CreateCore(); CreateLobby(); CreateLobbyChoices(); CreateMeta(); CreateQuests(); CreateXpChest();
            CreateSettings(); CreateMatch(); CreateHeroControl(); CreateWeapons(); CreateCombat(); CreateLevelUp();
            CreateAbilities(); CreateEnemies(); CreateBosses(); CreateLoot(); CreateBase(); CreateInteract();
            CreateSquads(); CreateHud(); CreateRecords();
        }
        partial void CreateCore(); partial void CreateLobby(); partial void CreateLobbyChoices(); partial void CreateMeta(); partial void CreateQuests();
        partial void CreateXpChest(); partial void CreateSettings(); partial void CreateMatch(); partial void CreateHeroControl(); partial void CreateWeapons();
        partial void CreateCombat(); partial void CreateLevelUp(); partial void CreateAbilities(); partial void CreateEnemies(); partial void CreateBosses();
        partial void CreateLoot(); partial void CreateBase(); partial void CreateInteract(); partial void CreateSquads(); partial void CreateHud();
        partial void CreateRecords();
    }
}
