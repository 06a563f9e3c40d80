// STAND-IN for the console's sign-in, guide and store services (XNA's Microsoft.Xna.Framework.GamerServices),
// which MonoGame does not have. Nothing here talks to a network or a store.
// - Sign-in: the profiles come from the environment variable COLLECT_GAMERTAGS, a comma-separated list of
//   gamertags for pads One to Four (an empty entry leaves that pad empty). Unset, one profile "Player1" is
//   signed in on pad One. They are signed in to LIVE, not guests, and may join online sessions. They sign in
//   on the first Update of the GamerServicesComponent, raising SignedInGamer.SignedIn for each; a profile
//   whose pad is not connected then gets the stand-in pad of stubs/GamePad.cs.
//   Nobody has friends here; a composed message is written to the console.
// - Store: a billing stand-in that answers unpaid. Guide.IsTrialMode stays true whatever SimulateTrialMode is
//   set to, and ShowMarketplace buys nothing. Only a test's own call to Guide.SetTrialModeForTest changes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Microsoft.Xna.Framework.GamerServices
{
    public abstract class Gamer
    {
        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection();

        protected Gamer(string gamertag)
        {
            Gamertag = gamertag;
        }

        public string Gamertag { get; private set; }
        public object Tag { get; set; }
    }

    public sealed class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        /// <summary>
        /// A LIVE profile, not a guest; tests set IsGuest or IsSignedInToLive to make the others.
        /// </summary>
        public SignedInGamer(string gamertag, PlayerIndex playerIndex) : base(gamertag)
        {
            PlayerIndex = playerIndex;
            IsSignedInToLive = true;
            Privileges = new GamerPrivileges(this);
        }

        public PlayerIndex PlayerIndex { get; private set; }
        public bool IsGuest { get; set; }
        public bool IsSignedInToLive { get; set; }
        public GamerPrivileges Privileges { get; private set; }

        public FriendCollection GetFriends()
        {
            return new FriendCollection();
        }

        /// <summary>
        /// Puts the gamer at its pad and raises SignedIn.
        /// </summary>
        public static void SignIn(SignedInGamer gamer)
        {
            SignedInGamers.Set(gamer.PlayerIndex, gamer);
            if (SignedIn != null)
                SignedIn(null, new SignedInEventArgs(gamer));
        }

        /// <summary>
        /// Empties the pad and raises SignedOut for the gamer that was there, if any.
        /// </summary>
        public static void SignOut(PlayerIndex pad)
        {
            SignedInGamer gamer = SignedInGamers[pad];
            if (gamer == null)
                return;
            SignedInGamers.Set(pad, null);
            if (SignedOut != null)
                SignedOut(null, new SignedOutEventArgs(gamer));
        }
    }

    /// <summary>
    /// The signed-in profile per pad (null for an empty pad); foreach gives the signed-in ones in pad order.
    /// </summary>
    public sealed class SignedInGamerCollection : IEnumerable<SignedInGamer>
    {
        private readonly SignedInGamer[] pads = new SignedInGamer[4];

        internal SignedInGamerCollection() { }

        public SignedInGamer this[PlayerIndex index]
        {
            get { return pads[(int)index]; }
        }

        internal void Set(PlayerIndex index, SignedInGamer gamer)
        {
            pads[(int)index] = gamer;
        }

        public IEnumerator<SignedInGamer> GetEnumerator()
        {
            foreach (SignedInGamer gamer in pads)
                if (gamer != null)
                    yield return gamer;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class GamerPrivileges
    {
        private readonly SignedInGamer gamer;

        internal GamerPrivileges(SignedInGamer gamer)
        {
            this.gamer = gamer;
        }

        /// <summary>
        /// Online sessions need LIVE.
        /// </summary>
        public bool AllowOnlineSessions
        {
            get { return gamer.IsSignedInToLive; }
        }
    }

    public sealed class FriendGamer : Gamer
    {
        // Nobody has friends in this stand-in, so none is ever made.
        private FriendGamer(string gamertag) : base(gamertag) { }
    }

    public sealed class FriendCollection : ReadOnlyCollection<FriendGamer>, IDisposable
    {
        internal FriendCollection() : base(new List<FriendGamer>()) { }

        public void Dispose() { }
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedOutEventArgs(SignedInGamer gamer)
        {
            Gamer = gamer;
        }

        public SignedInGamer Gamer { get; private set; }
    }

    /// <summary>
    /// Signs in the profiles of the setting on its first Update, after the screens have subscribed to
    /// SignedInGamer.SignedIn, as the console does at start-up, and connects their stand-in pads. It moves those
    /// pads' buttons every frame; G adds it before its ScreenManager, so the screens read them in the same frame.
    /// </summary>
    public class GamerServicesComponent : GameComponent
    {
        private const string GamertagsVariable = "COLLECT_GAMERTAGS";
        private bool signedInOnce;

        public GamerServicesComponent(Game game) : base(game) { }

        public override void Update(GameTime gameTime)
        {
            if (!signedInOnce)
            {
                signedInOnce = true;
                SignInProfilesFromSetting();
                StandInPads.ConnectForSignedInGamers();
            }
            StandInPads.FollowKeyboard();
            base.Update(gameTime);
        }

        /// <summary>
        /// Signs in each profile of the setting whose pad is still empty.
        /// </summary>
        internal static void SignInProfilesFromSetting()
        {
            string setting = Environment.GetEnvironmentVariable(GamertagsVariable);
            string[] gamertags = setting == null ? new string[] { "Player1" } : setting.Split(',');
            for (int i = 0; i < gamertags.Length && i < 4; i++)
            {
                string gamertag = gamertags[i].Trim();
                if (gamertag.Length > 0 && Gamer.SignedInGamers[(PlayerIndex)i] == null)
                    SignedInGamer.SignIn(new SignedInGamer(gamertag, (PlayerIndex)i));
            }
        }
    }

    /// <summary>
    /// Only records what it is given; there are no title updates to install.
    /// </summary>
    public static class GamerServicesDispatcher
    {
        public static event EventHandler<EventArgs> InstallingTitleUpdate;

        public static IntPtr WindowHandle { get; set; }
        public static bool IsInitialized { get; private set; }

        public static void Initialize(IServiceProvider serviceProvider)
        {
            IsInitialized = true;
        }

        public static void Update() { }
    }

    public static class Guide
    {
        private static bool isTrialMode = true;

        /// <summary>
        /// The store stand-in answers unpaid: true unless a test has called SetTrialModeForTest(false).
        /// </summary>
        public static bool IsTrialMode
        {
            get { return isTrialMode; }
        }

        /// <summary>
        /// Has no effect: simulating a trial cannot unlock the full game.
        /// </summary>
        public static bool SimulateTrialMode
        {
            set { }
        }

        public static bool IsVisible
        {
            get { return false; }
        }

        /// <summary>
        /// For tests only; nothing in the game calls it.
        /// </summary>
        public static void SetTrialModeForTest(bool isTrial)
        {
            isTrialMode = isTrial;
        }

        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("Marketplace (stand-in) for " + player + ": nothing bought, the game stays in trial.");
        }

        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            GamerServicesComponent.SignInProfilesFromSetting();
        }

        public static void ShowComposeMessage(PlayerIndex player, string text, IEnumerable<Gamer> recipients)
        {
            List<string> gamertags = new List<string>();
            if (recipients != null)
                foreach (Gamer recipient in recipients)
                    gamertags.Add(recipient.Gamertag);
            Console.WriteLine("Message from " + player + " to [" + string.Join(", ", gamertags) + "]: " + text);
        }
    }
}
