// Stand-in for Unity Gaming Services Core and Authentication: init and anonymous sign-in, in the process, completing at once.
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public static class UnityServices
    {
        internal static bool initialized;
        static UnityServices() { Engine.Resetting += () => initialized = false; }
        public static ServicesInitializationState State => initialized ? ServicesInitializationState.Initialized : ServicesInitializationState.Uninitialized;
        public static Task InitializeAsync() { initialized = true; return Task.CompletedTask; }
    }
}

namespace Unity.Services.Authentication
{
    public sealed class AuthenticationService
    {
        public static AuthenticationService Instance { get; } = new AuthenticationService();
        internal static string nextPlayerId = DefaultPlayerId, playerId;
        internal const string DefaultPlayerId = "StandInPlayer0001";
        static AuthenticationService() { UnityEngine.StandIn.Engine.Resetting += () => { nextPlayerId = DefaultPlayerId; playerId = null; }; }

        public bool IsSignedIn => playerId != null;
        public string PlayerId => playerId;
        /// <summary>Signs in as the stand-in player id (see ServicesStandIn.SetPlayerId); fails before UnityServices.InitializeAsync.</summary>
        public Task SignInAnonymouslyAsync()
        {
            if (!Core.UnityServices.initialized) return Task.FromException(new System.InvalidOperationException("Unity Services are not initialized."));
            playerId = nextPlayerId;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.StandIn
{
    /// <summary>Stand-in control: the player id the next sign-in gets (and the current one, if signed in), to act as another player.</summary>
    public static class ServicesStandIn
    {
        public static void SetPlayerId(string id)
        {
            Authentication.AuthenticationService.nextPlayerId = id;
            if (Authentication.AuthenticationService.playerId != null) Authentication.AuthenticationService.playerId = id;
        }
    }
}
