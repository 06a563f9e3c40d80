/*
 * Models one player's character: a 24x24 rectangle body (or a circle if PlayerIsCircle is set)
 * with an animated sprite, three health points, an invincibility timer and a gun chosen from a
 * profile's gun levels. Update moves the body only while alive, plays footsteps, counts
 * invincibility down, keeps the sprite 7 units above the body and raises PlayerDied when the death
 * animation's id clears. The profile comes from the signed-in gamer's Tag; without one, speed and
 * gun choice use the controlling player's profile. Draw layers the coin finder, hearts, rings,
 * shadow, sprite and aim lines through CameraRenderInfo.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using ScoreMgmt;
using Sprites;
using TDEngine;
using Util;

namespace Collect.Gameplay
{
    class Player : PlayableAgent, ICameraDrawable
    {

        /// <summary>
        /// Starts with an empty handler, so invoking it needs no subscribers.
        /// </summary>
        public event EventHandler PlayerDied = delegate { };

        public readonly int PlayerNumber;
        public readonly GameplayScreen GScreen;
        public readonly PlayerIndex Controller;
        public readonly ActiveSprite DrawSprite;

        public readonly CharacterTypes CharType;
        public readonly Color PlayerColor;

        public int MatchCoins;
        public int MatchBonuses;

        public int InitialCoinTotal
        {
            get;
            private set;
        }

        public User UData
        {
            get
            {
                // Null when no gamer is signed in on this controller or when the gamer's Tag is
                // not a User.
                var gamer = Gamer.SignedInGamers[Controller];
                if( gamer != null )
                {
                    return gamer.Tag as User;
                }
                return null;
            }
        }

        public UpgradableGun Weapon;
        public bool Aiming;
        public bool Firing;

        public float Radius { get { return base.Shape.BoundingRadius; } }

        /// <summary>
        /// Starts at 3, which matches the four-frame hearts strip: frame index is 3 minus Health.
        /// </summary>
        public int Health = 3;
        public bool IsDead { get { return Health <= 0; } }
        public TimeSpan Invincible;

        public string AnimFacing = "n";

        public float ZoomAmount
        {
            get
            {
                return Weapon == null ? 0 : Weapon.ZoomAmount;
            }
        }

        /// <summary>
        /// Indexed by (int)CharacterTypes in the constructor, so the enum values must stay within
        /// these 19 entries.
        /// </summary>
        public static readonly string[] CharSprites = 
        {
            "dwarf-blue-m", "dwarf-red-m", "dwarf-gray-m", "dwarf-yellow-m", "dwarf-green-m",
            "dwarf-blue-f", "dwarf-red-f", "dwarf-gray-f", "dwarf-yellow-f", "dwarf-green-f",
            "dwarf-blue-2", "dwarf-red-2", "dwarf-gray-2", "dwarf-yellow-2", "dwarf-green-2",
            "dwarf-blue-m", "dwarf-green-m", "dwarf-red-f", "dwarf-yellow-m"
        };
        /// <summary>
        /// Indexed by player number, so only player numbers 0 to 3 have a colour.
        /// </summary>
        public static readonly Color[] CharColors = 
        {
            Color.Lerp(Color.SkyBlue, Color.SteelBlue, 0.45f),
            Color.Lerp(Color.LawnGreen, Color.SpringGreen, 0.55f),
            Color.Lerp(Color.Pink, Color.Red, 0.42f),
            Color.Yellow
        };

        public int NearestPathNode;

        internal AIP AIP;

        static bool PlayerIsCircle = false;

        static readonly TopScoreEntry[] TmpEntry = new TopScoreEntry[1];
        static readonly TopScoreEntry[] Buf500 = new TopScoreEntry[500];

        /// <summary>
        /// Starts at the player number's spot, standing, in that number's colour.
        /// </summary>
        public Player( Game game, GameplayScreen gScreen, PlayerIndex controller, int playerNumber, CharacterTypes charType )
            : base( PlayerIsCircle ? (PhysicalShape)new CircleObject( getStartingLoc( playerNumber ), 12 )
                : new RectangleObject( getStartingLoc( playerNumber ), 24, 24 ) )
        {
            PlayerNumber = playerNumber;
            GScreen = gScreen;
            Controller = controller;
            CharType = charType;
            PlayerColor = CharColors[playerNumber];
            DrawSprite = new ActiveSprite( Sprite.Create( CharSprites[(int)charType] ), Location );
            DrawSprite.SetAnimation( "front-stand" );
            // The circle texture holds the ring on its left half and the invincible ring on its
            // right half; the hearts texture stacks four frames, full health at the top.
            circleTex = game.Content.Load<Texture2D>( "sprites/player-circle" );
            CircleMain = new Rectangle( 0, 0, circleTex.Width / 2, circleTex.Height );
            CircleInvincible = new Rectangle( circleTex.Width / 2, 0, circleTex.Width / 2, circleTex.Height );
            heartsTex = game.Content.Load<Texture2D>( "sprites/hearts" );
            HeartsFrame = new Rectangle( 0, 0, heartsTex.Width, heartsTex.Height / 4 );
        }

        public int GetHighScoreDay()
        {
            // All three high-score getters return -1 when there is no profile; otherwise the
            // lookup is keyed by hard mode and the number of players.
            if( UData == null ) return -1;
            return UData.GetHighScoreDay( GScreen.IsHardMode, GScreen.Players.Length );
        }

        public int GetHighScoreWeek()
        {
            if( UData == null ) return -1;
            return UData.GetHighScoreWeek( GScreen.IsHardMode, GScreen.Players.Length );
        }

        public int GetHighScoreAll()
        {
            if( UData == null ) return -1;
            return UData.GetHighScoreAll( GScreen.IsHardMode, GScreen.Players.Length );
        }

        public void UpdateMaxSpeed()
        {
            MaxSpeed = 300;
            // Falls back to the controlling player's profile when this controller has none.
            User user = (UData != null ? UData : GScreen.Players[GScreen.GetControllingPlayerNum()].UData);
            // With no profile at all, or with fists, speed stays at the plain 300.
            if( user == null || Weapon == null ) return;
            if( Weapon.WeaponIndex == 0 )
            {
                MaxSpeed *= user.HasGear( GearItems.RunFasterPistol ) ? 1.25f : 1f;
            }
            // Example: pistol (index 0) with RunFasterPistol gives 375; times a MoveSpeed of 1
            // stays 375. Half-aimed without Adderall multiplies by Lerp(1,0.62,0.5)=0.81, giving
            // 303.75. With Adderall the factor would be 0.95.
            MaxSpeed *= Weapon.MoveSpeed;
            if( Weapon.Aiming > 0 )
            {
                MaxSpeed *= MathHelper.Lerp( 1f, user.HasGear( GearItems.Adderall ) ? 0.9f : 0.62f, Weapon.Aiming );
            }
        }

        readonly Texture2D circleTex;
        readonly Texture2D heartsTex;
        readonly Rectangle CircleMain;
        readonly Rectangle CircleInvincible;
        readonly Rectangle HeartsFrame;
        User InitialUser;

        static Texture2D ShadowTex = null;

        /// <summary>
        /// Squashes the finder arrow's vertical reach to 80% of its horizontal reach.
        /// </summary>
        static Vector2 FinderScaling = new Vector2( 1, 0.8f );

        /// <summary>
        /// Position where the last footstep sound played; Update plays the next one after 116 units
        /// of travel.
        /// </summary>
        Vector2 lastFootStep;

        public void ChangeGun( bool cycleForward )
        {
            User u = UData;
            if( u == null ) u = GScreen.Players[GScreen.GetControllingPlayerNum()].UData;
            if( u == null ) return;
            int dir = cycleForward ? 1 : -1;
            int max = 5;
            // With no weapon the search starts at the first slot in the cycle direction and ends on
            // the last one.
            int currIdx = Weapon == null ? (cycleForward ? max - 1 : 0) : Weapon.GData.WeaponIndex;
            // Example: moving forward from gun 2 while owning guns 0 and 2 checks 3 and 4, which
            // are not owned, then 0, which is owned, so the loop breaks on 0.
            int nextIdx = (currIdx + dir + max) % max;
            // Stops when it returns to the starting slot, so a single owned gun just gets
            // recreated, and a starting slot the profile does not own leaves fists.
            while( nextIdx != currIdx )
            {
                if( nextIdx == 5 // Always have fists
                    || u.GunLevels[nextIdx] > 0
                    )
                {
                    break;
                }
                nextIdx = (nextIdx + dir + max) % max;
            }
            // Checked again after the loop because the loop can stop on the starting slot without
            // ever testing whether it is owned.
            if( nextIdx == 5 || u.GunLevels[nextIdx] == 0 )
            {
                Weapon = null;
            }
            else
            {
                Weapon = GunData.CreateGun( this, nextIdx, u );
            }
            // Guns differ in MoveSpeed, so speed is recomputed after every change, including the
            // change to fists.
            UpdateMaxSpeed();
        }

        public void DrawGun( SpriteBatch sb, Vector2 location )
        {
            // Reads Weapon.WeaponIndex, so this must only be called while a gun is held.
            GunData.DrawGun( sb, Weapon.WeaponIndex, location, 1, Vector2.One );
        }

        /// <summary>
        /// Frame counter that spaces out the aim-line drawing in Draw.
        /// </summary>
        int laserAssist;

        public void UpdateWeapon( GameTime gt, ProjectileManager pmgr )
        {
            if( IsDead ) return;
            if( Weapon == null )
            {
                // With fists, every update tries to cycle to an owned gun.
                ChangeGun( true );
            }
            // Fists (no weapon) fire nothing.
            Projectile[] p = Weapon == null ? null : Weapon.Update( gt, Location, Angle, Aiming, Firing );
            if( p != null )
            {
                int gunIdx = (p[0].Tag as ProjTag).Gun.WeaponIndex;

                // The fire sound is chosen by offsetting Fire0 by the gun index of the first
                // projectile.
                Sounds.Play( SoundEffects.Fire0 + gunIdx );
                for( int i = 0; i < p.Length; i++ ) pmgr.Add( ref p[i] );
            }
        }

        public override void Update( GameTime gt )
        {
            // Squared distances avoid a square root. Volume is speed squared over 100000, clamped
            // to 0.4–0.84: speed 300 gives 0.9, clamped to 0.84, and speed 200 gives exactly 0.4.
            // Pitch varies randomly by up to ±0.03.
            if( (Location - lastFootStep).LengthSquared() >= 116 * 116 )
            {
                lastFootStep = Location;
                float vSq = Velocity.LengthSquared();
                Sounds.Play( SoundEffects.Footstep,
                    Math.Max( 0.4f, Math.Min( 0.84f, vSq / 100000 ) ),
                    Utils.RandomFloat() * 0.06f - 0.03f, 0 );
            }

            if( Health <= 0 )
            {
                // Starts the death animation once, leaving "death", "dead-dead" or a cleared
                // animation untouched. Movement (base.Update) is skipped while dead.
                if( DrawSprite.AnimationId != null
                    && DrawSprite.AnimationId != "death"
                    && DrawSprite.AnimationId != "dead-dead" )
                {
                    DrawSprite.SetAnimation( "death" );
                }
            }
            else
            {
                base.Update( gt );
            }
            if( Invincible > TimeSpan.Zero )
            {
                // Not clamped, so the timer can go slightly negative; every reader only tests
                // whether it is above zero.
                Invincible -= gt.ElapsedGameTime;
            }
            DrawSprite.Location = Location - Vector2.UnitY * 7;
            // Captured before the sprite update so that PlayerDied fires only on the update where
            // a dead player's animation id changes from set to null.
            bool deadBefore = DrawSprite.AnimationId != null && Health <= 0;
            DrawSprite.Update( gt.ElapsedGameTime );
            if( deadBefore && DrawSprite.AnimationId == null && PlayerDied != null )
            {
                PlayerDied.Invoke( this, new EventArgs() );
            }
            if( Weapon != null )
            {
                UpdateMaxSpeed();
            }
            // Whenever the profile reference changes, such as on sign-in or sign-out, its current
            // CoinsHeld is recorded as InitialCoinTotal, or 0 when there is no profile.
            if( InitialUser != UData )
            {
                InitialUser = UData;
                InitialCoinTotal = InitialUser == null ? 0 : (int)InitialUser.CoinsHeld;
            }
        }

        public Rectangle VisibleBounds
        {
            get { return DrawSprite.VisibleBounds; }
        }
        public void Draw( GameTime gt, CameraRenderInfo camInfo )
        {
            // By operator precedence, GScreen.CoinFinder shows the finder even for a dead player
            // or one without a profile; the gear only counts for a living player with a profile.
            if( !IsDead && UData != null && UData.HasGear( GearItems.CoinFinder ) || GScreen.CoinFinder )
            {
                drawCoinFinder( camInfo );
            }
            if( IsDead )
            {
                camInfo.TransformWorldLocation( camInfo.WorldOffset );
            }
            float ia = 0;
            float pa = 1;
            if( Invincible > TimeSpan.Zero )
            {
                ia = getInvincibleAlphaCircle();
                pa = getInvincibleAlphaPlayer();
            }

            #region Hearts
            if( Invincible > TimeSpan.Zero || IsDead )
            {
                // Fades out over the last half second: with 300 ms left the alpha is 0.6.
                float alpha = IsDead || Invincible > Utils.HalfSecond ? 1 : (Invincible.Milliseconds / 500.0f);
                Rectangle frame = HeartsFrame;
                Vector2 scale = 0.5f * camInfo.AspectRatio;
                Vector2 ctr = camInfo.TransformWorldLocation( Location - Vector2.UnitY * 32 );
                // The origin is taken while frame.Y is still 0, so it stays half the frame size
                // after the row shift below.
                Vector2 rectCtr = new Vector2( frame.Center.X, frame.Center.Y );
                // Selects the row by lost health: 3 health shows frame 0, and 1 health shows frame
                // 2.
                frame.Y += frame.Height * Math.Max( 0, 3 - Health );
                camInfo.SpriteBatch.Draw( heartsTex, ctr, frame, Color.White * alpha, 0, rectCtr, scale, SpriteEffects.None, 0 );
            }
            #endregion

            // The ring margin shrinks as aiming increases: 13.5 when not aiming, 5.5 when fully
            // aimed.
            float adjust = 5.5f + 8 * (1 - (Weapon == null ? 0 : Weapon.Aiming));

            Rectangle fullRect = VisibleBounds;
            // Inflate grows each side by 10%, so a 40-wide rectangle becomes 48 wide.
            fullRect.Inflate( (int)(fullRect.Width * 0.1f), (int)(fullRect.Height * 0.1f) );
            fullRect = camInfo.TransformWorldRect( fullRect );

            Rectangle bottomRect = new Rectangle( fullRect.X, fullRect.Y + fullRect.Height / 2,
                fullRect.Width, fullRect.Height / 2 );
            bottomRect.Inflate( (int)(adjust * camInfo.AspectRatio.X * 0.84f),
                (int)(adjust * camInfo.AspectRatio.X * 0.8f ) );
            // ia stays 0 when not invincible, so this invincible ring is then fully transparent;
            // the main ring dims to 0.4 once dead.
            camInfo.SpriteBatch.Draw( circleTex, bottomRect,
                CircleInvincible, PlayerColor * ia * 0.96f );
            camInfo.SpriteBatch.Draw( circleTex, bottomRect,
                CircleMain, PlayerColor * (Health <= 0 ? 0.4f : 0.9f) );
            Rectangle shadow = fullRect;
            shadow.Y += (int)(shadow.Height * 0.4f);
            // Lowered by 40% of the height, then pulled in by 4% of the width on each side and by
            // 42% of the width top and bottom, which gives a flat ellipse under the feet.
            shadow.Inflate( (int)(-shadow.Width * 0.04f), (int)(-shadow.Width * 0.42f) );
            camInfo.SpriteBatch.Draw( G.Inst.ShadowCircle, shadow, Color.Black * 0.18f );
            DrawSprite.Draw( camInfo.SpriteBatch, fullRect, pa, 0 );
            if( !IsDead && Weapon != null )
            {
                // Counts 2, 1, 0, -1, so the aim lines are drawn on every third Draw call,
                // starting with the first one.
                if( --laserAssist < 0 )
                {
                    laserAssist = 2;
                    // Both lines start 22 units out and lengthen with aiming, from 42 to 67.2 and
                    // from 75 to 120.
                    float l1a = MathHelper.Lerp( 42, 67.2f, Weapon.Aiming );
                    float l2a = MathHelper.Lerp( 75, 120, Weapon.Aiming );
                    Vector2 lne1 = new Vector2( (float)Math.Cos( Angle ), (float)Math.Sin( Angle ) );
                    Vector2 lneSp = camInfo.TransformWorldLocation( Location + lne1 * (22) );
                    Vector2 lneEp1 = camInfo.TransformWorldLocation( Location + lne1 * (22+l1a) );
                    Vector2 lneEp2 = camInfo.TransformWorldLocation( Location + lne1 * (22 + l2a) );
                    Utils.DrawLine( camInfo.SpriteBatch, lneSp, lneEp1, 0.84f * camInfo.AspectRatio.X, Color.OrangeRed * 0.84f );
                    Utils.DrawLine( camInfo.SpriteBatch, lneSp, lneEp2, 1.02f * camInfo.AspectRatio.X, Color.OrangeRed * 0.42f );
                }
            }
        }

        float getInvincibleAlphaCircle()
        {
            float ia = 1;
            float totSecs = (float)Invincible.TotalSeconds;
            float secInto = totSecs - (int)totSecs;
            // Full alpha at 3 seconds or more. Below 1 second the ring fades quadratically (0.5 s
            // gives 0.25). Between 1 and 3 seconds it dips each second: at 1.7 s, secInto is 0.7,
            // giving 0.5, and it reaches 0 at .8.
            if( totSecs < 3 )
            {
                if( totSecs < 1 )
                {
                    ia = totSecs * totSecs;
                }
                else if( secInto > 0.6f )
                {
                    ia = 5 * Math.Abs( secInto - 0.8f );
                }
            }
            return ia;
        }

        float getInvincibleAlphaPlayer()
        {
            // Slower blinks
            float pa = 1;
            // The blink period shortens as time runs out: 500 ms from 3 whole seconds up, 250 ms
            // at 2, and 167 ms below that.
            int blinkRate = Invincible.Seconds >= 3 ? 500 :
                Invincible.Seconds >= 2 ? 250 : 167;
            if( Invincible.Milliseconds / blinkRate % 2 != 0 )
            {
                int blinkMs = Invincible.Milliseconds % blinkRate;
                // On odd half-periods alpha dips from 1 to 0 and back. At 2.3 s: 300/250 is 1,
                // which is odd, blinkMs is 50, and |50-125|/125 gives 0.6.
                pa = Math.Abs( blinkMs - blinkRate / 2.0f ) / (0.5f * blinkRate);
            }
            Console.WriteLine( (int)Invincible.TotalMilliseconds + " = " + pa );
            return pa;
        }

        private void drawCoinFinder( CameraRenderInfo camInfo )
        {
            Coin closestCoin = GScreen.Coins.GetCoinNearestTo( Location );
            if( closestCoin == null ) return;
            Vector2 dir = Vector2.Normalize( closestCoin.Location - Location );
            // p is dir turned by 90 degrees. lt and rt are half a unit back from the tip and half
            // a unit to either side, forming a chevron that points toward the coin. For dir (1,0),
            // they are (-0.5,±0.5).
            Vector2 p = new Vector2( -dir.Y, dir.X );
            Vector2 lt = 0.5f * (-dir + p);
            Vector2 rt = lt - p;
            // The tip is 44 units toward the coin, with its vertical part scaled by FinderScaling
            // and then moved 7 down; each arm is 15 units long.
            Vector2 fwd = Location + dir * 44 * FinderScaling;
            fwd.Y += 7;
            lt = camInfo.TransformWorldLocation( lt * 15 + fwd );
            rt = camInfo.TransformWorldLocation( rt * 15 + fwd );
            fwd = camInfo.TransformWorldLocation( fwd );
            Utils.DrawLine( camInfo.SpriteBatch, lt, fwd, 2f * camInfo.AspectRatio.X, Color.Gold );
            Utils.DrawLine( camInfo.SpriteBatch, rt, fwd, 2f * camInfo.AspectRatio.X, Color.Gold );
        }

        internal string GetName()
        {
            // Falls back to "Player" when no gamer is signed in on this controller.
            return Gamer.SignedInGamers[this.Controller] == null 
                ? "Player" : Gamer.SignedInGamers[this.Controller].Gamertag;
        }

        /// <summary>
        /// Static because the base constructor call needs it before the instance exists. It places
        /// players in a 2x2 grid: 0 at (1530,616), 1 at (1830,616), 2 at (1530,866), 3 at
        /// (1830,866).
        /// </summary>
        static Vector2 getStartingLoc( int playerNum )
        {
            Vector2 startLoc = new Vector2( 1530, 616 );
            Vector2 diffs = new Vector2( 300, 250 );
            if( playerNum > 1 ) startLoc.Y += diffs.Y;
            if( playerNum % 2 == 1 ) startLoc.X += diffs.X;
            return startLoc;
        }
    }
}
