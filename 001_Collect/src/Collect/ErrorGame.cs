/*
 * Runs as a standalone game that shows an exception's message and stack trace, wrapped to fit the
 * screen, and lets a player either send that text as a gamer-services message (X) or quit (A). The
 * constructor wraps the text once. Initialize starts the gamer-services dispatcher, and Update
 * adds its component, polls input and exits one update after A is seen. A failed send stores a
 * short error line, which Draw shows until Update has counted ErrorMsgTime down to zero.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ScreenMgmt;
using IxdaRa;
using Util;
namespace Collect
{
    class ErrorGame : Game
    {
        /// <summary>
        /// Wrap width in characters, used only by the constructor's line-breaking loop.
        /// </summary>
        const int LineLength = 100;
        const float FontScale = 0.75f;

        static readonly string TargetGamertag = "Report Desk";

        static readonly string TitleMessage = "We're sorry, but an unknown error has occurred. Help us stop this!\n" +
            "Please feel free to report these details with one button!";
        static readonly Color Background = Color.Lerp( Color.Black, Color.White, 0.15f );
        static readonly Color ErrBackground = Color.Lerp( Color.Red, Color.Gray, 0.45f );
        /// <summary>
        /// One shared options object; Draw sets its colour and overflow flag every frame before
        /// drawing the crash text, then reuses that colour for the button labels and the error
        /// line.
        /// </summary>
        static readonly TextBox.TextBoxOptions TBO = new TextBox.TextBoxOptions();
        static readonly TimeSpan ErrorDisplayTime = Utils.FourSeconds;

        readonly InputState Inp = new InputState();
        /// <summary>
        /// Four-element scratch array handed to Utils.GetRectangleBorders for both of the bordered
        /// boxes that Draw paints.
        /// </summary>
        static readonly Rectangle[] Borders = new Rectangle[4];

        /// <summary>
        /// Time left to show errText. crashScreenError sets it, Update counts it down and clamps it
        /// at zero, and Draw shows the error box only while it is above zero.
        /// </summary>
        TimeSpan ErrorMsgTime = TimeSpan.Zero;

        readonly string Message;
        readonly Exception Exc;

        GamerServicesComponent GSC;
        readonly string CrashText;

        SpriteBatch SB;
        SpriteFont Font;
        string errText;
        bool exit;
        /// <summary>
        /// HandleInput returns early while this post-decremented counter is above zero, so presses
        /// in its first ten calls are ignored.
        /// </summary>
        int delayFrames = 10;
        /// <summary>
        /// Counts failed friend lookups. From the second failure on, sendCrashReport also opens the
        /// compose screen with no recipient.
        /// </summary>
        int tries;

        public ErrorGame( Exception ex )
        {
            Message = ex.Message + ": " + ex.StackTrace;
            int curr = 0;
            // Walks the text one line at a time. For 250 characters with no newline: curr goes 0
            // to 101 and 101 to 202, inserting a break each time, then 202 to 302 ends the loop,
            // giving lines of 100, 100 and 50.
            while( curr < Message.Length )
            {
                int nl = Message.IndexOf( '\n', curr );
                // Fewer than LineLength characters remain, so stepping past the end stops the
                // loop.
                if( Message.Length - curr < LineLength )
                {
                    curr += LineLength;
                }
                else if( nl - curr <= LineLength && nl >= 0 )
                {
                    curr = nl + 1;
                }
                else
                {
                    curr += LineLength;
                    // A hard break goes in after LineLength characters; the post-increment moves
                    // curr past the inserted newline.
                    Message = Message.Insert( curr++, "\n" );
                }
            }
            // Draw's fixed button and error-box positions assume this preferred 1280x720 back
            // buffer.
            GraphicsDeviceManager gdm = new GraphicsDeviceManager( this );
            gdm.PreferredBackBufferHeight = 720;
            gdm.PreferredBackBufferWidth = 1280;
            Content.RootDirectory = "Content";
            CrashText = Message;
        }
        protected override void Initialize()
        {
            // If gamer services begin installing a title update, the game exits.
            EventHandler<EventArgs> installEH = delegate { Exit(); };

            GamerServicesDispatcher.WindowHandle = Window.Handle;
            if( !GamerServicesDispatcher.IsInitialized )
            {
                GamerServicesDispatcher.InstallingTitleUpdate += installEH;
                GamerServicesDispatcher.Initialize( this.Services );

                // The component is only created here. Update adds it once, on the first frame
                // where it is not yet in Components.
                GSC = new GamerServicesComponent( this );
            }
            base.Initialize();
        }
        protected override void LoadContent()
        {
            Utils.Pixel( GraphicsDevice );
            SB = new SpriteBatch( GraphicsDevice );
            Font = Content.Load<SpriteFont>( "mainfont0" );

            base.LoadContent();
        }

        protected override void Update( GameTime gameTime )
        {
            GamerServicesDispatcher.Update();
            if( GSC != null && !Components.Contains( GSC ) )
            {
                Components.Add( GSC );
            }
            // A sets exit inside HandleInput, and Exit is called on the next update, so input is
            // not read again after that.
            if( !exit )
            {
                HandleInput();
            }
            else
            {
                Exit();
            }

            if( ErrorMsgTime > TimeSpan.Zero )
            {
                // Subtracts the frame time and clamps at zero so the countdown never goes
                // negative.
                if( (ErrorMsgTime -= gameTime.ElapsedGameTime) < TimeSpan.Zero )
                {
                    ErrorMsgTime = TimeSpan.Zero;
                }
            }
            base.Update( gameTime );
        }
        protected override void Draw( GameTime gameTime )
        {
            Rectangle vpBounds = GraphicsDevice.Viewport.Bounds;
            TBO.Color = Utils.SoloBlueFade * 0.6f;
            TBO.CutOffOverflow = false;

            SB.Begin();
            SB.Draw( Utils.Pixel( GraphicsDevice ), vpBounds, Background );
            // With a 1280x720 viewport this leaves (40,40,1200,640). The +80 below moves Y to 120
            // without changing the height, so Bottom becomes 760.
            vpBounds.Inflate( -40, -40 );
            SB.DrawString( Font, TitleMessage,
                new Vector2( vpBounds.X, vpBounds.Y ), Utils.SoloBlueFade );
            vpBounds.Y += 80;
            Rectangle drawArea = vpBounds;
            TextBox.DrawTextBox( SB, Font, CrashText, drawArea, TBO );
            #region Button Highlight
            // Offsets the button box around a 40x20 loop every four seconds. In second 0, y goes 0
            // to 20. In second 1, x goes 0 to 40. In second 2, y goes 20 to 0. In second 3, x goes
            // 40 to 0.
            TimeSpan nt = gameTime.TotalGameTime;
            int x = (int)(40 * (nt.Seconds % 2 == 0 ?
                (nt.Seconds % 4 == 0 ? 0 : 1) :
                (nt.Seconds % 4 == 1 ? nt.Milliseconds / 1000f : 1 - nt.Milliseconds / 1000f)));
            int y = (int)(20 * (nt.Seconds % 2 == 1 ?
                (nt.Seconds % 4 == 1 ? 1 : 0) :
                (nt.Seconds % 4 == 0 ? nt.Milliseconds / 1000f : 1 - nt.Milliseconds / 1000f)));
            Rectangle butRect = new Rectangle( 750 + x, 450 + y, 440, 140 );
            foreach( Rectangle r in Utils.GetRectangleBorders( butRect, 2, Borders ) )
            {
                SB.Draw( Utils.Pixel( GraphicsDevice ), r, Color.White );
            }
            SB.Draw( Utils.Pixel( GraphicsDevice ), butRect, Background * 0.95f );
            SB.DrawString( Font, "X", new Vector2( butRect.X + 40, butRect.Y + 42 ),
                Color.Lerp( Color.Blue, Color.White, 0.6f ), 0,
                Font.GetCenter( "X" ), 1.5f, SpriteEffects.None, 0 );
            SB.DrawString( Font, "A", new Vector2( butRect.X + 40, butRect.Y + 112 ),
                Color.Lerp( Color.Green, Color.White, 0.6f ), 0,
                Font.GetCenter( "A" ), 1.5f, SpriteEffects.None, 0 );
            SB.DrawString( Font, "Send Error Report", new Vector2( butRect.X + 75, butRect.Y + 20 ), TBO.Color,
                0, Vector2.Zero, 1.2f, SpriteEffects.None, 0 );
            SB.DrawString( Font, "Exit to Dashboard", new Vector2( butRect.X + 75, butRect.Y + 90 ), TBO.Color,
                0, Vector2.Zero, 1.2f, SpriteEffects.None, 0 );
            #endregion
            #region Error Highlight
            Vector2 em;
            if( errText != null && ErrorMsgTime > TimeSpan.Zero )
            {
                em = Font.MeasureString( errText );
                // Sits 50 right of the text area and 150 above its shifted Bottom, so at (90,610)
                // with the numbers above, sized to the measured text plus padding.
                Rectangle rt = new Rectangle( vpBounds.X + 50, vpBounds.Bottom - 150,
                    (int)em.X + 4, (int)em.Y + 5 );
                foreach( Rectangle r in Utils.GetRectangleBorders( rt, 2, Borders ) )
                {
                    SB.Draw( Utils.Pixel( GraphicsDevice ), r, Color.White );
                }
                SB.Draw( Utils.Pixel( GraphicsDevice ), rt, ErrBackground * 0.95f );
                SB.DrawString( Font, errText, new Vector2( rt.X + 2, rt.Y + 2 ), TBO.Color );
            }
            #endregion

            SB.End();

            base.Draw( gameTime );
        }

        private void HandleInput()
        {
            // Inp.Update still runs during the start-up delay, before the early return.
            Inp.Update();
            PlayerIndex pad;
            if( delayFrames-- > 0 ) return;

            // A is tested first and wins if both buttons are newly pressed; the pad that pressed X
            // becomes the sender.
            if( Inp.IsNewButtonPress( Buttons.A, null, out pad ) )
            {
                exit = true;
                return;
            }
            if( Inp.IsNewButtonPress( Buttons.X, null, out pad ) )
            {
                sendCrashReport( pad );
            }
        }
        private void sendCrashReport( PlayerIndex pi )
        {
            Gamer target = null;
            // Without a signed-in gamer on that pad, nothing can be sent; the player is asked to
            // sign in and can press X again.
            if( Gamer.SignedInGamers[pi] == null )
            {
                crashScreenError( "Please ensure you are signed into Xbox LIVE." );
                try
                {
                    // Any exception from opening the sign-in screen is ignored; the error line
                    // already explains what to do.
                    Guide.ShowSignIn( 1, true );
                }
                catch { }
                return;
            }
            string prepend = "DMC: ";
            // Caps the message at 255 characters in total: with the 5-character prefix, at most
            // 250 characters of crash text.
            int bodyLength = Math.Min( CrashText.Length, 255 - prepend.Length );
            try
            {
                // Throws when the friend is not found, which lands in the outer catch; compose
                // failures are handled by the inner catch instead.
                target = GetMessageTarget( pi );
                try
                {
                    Guide.ShowComposeMessage( pi,
                        prepend + CrashText.Substring( 0, bodyLength ),
                        new Gamer[] { target } );
                }
                catch( Exception )
                {
                    crashScreenError( "Please ensure you are signed into Xbox LIVE and can send messages." );
                }
            }
            catch( Exception )
            {
                crashScreenError( "Please add '" + TargetGamertag + "' to your friends list, or " +
                "\npress X again and send to 'Report Team' or 'Report Desk'." );
                // The first failure only shows the hint and sets tries to 1; each later failure
                // also opens compose with a null recipient list.
                if( tries++ > 0 )
                {
                    try
                    {
                        Guide.ShowComposeMessage( pi,
                            prepend + CrashText.Substring( 0, bodyLength ),
                            null );
                    }
                    catch( Exception )
                    {
                        crashScreenError( "Please ensure you are signed into Xbox LIVE and can send messages." );
                    }
                }
            }
        }

        private void crashScreenError( string msg )
        {
            errText = msg;
            // Each call replaces the text and restarts the full display time.
            ErrorMsgTime = ErrorDisplayTime;
        }

        private Gamer GetMessageTarget( PlayerIndex pi )
        {
            using FriendCollection friends = Gamer.SignedInGamers[pi].GetFriends();
            foreach( FriendGamer fg in friends )
            {
                // Exact, case-sensitive comparison against TargetGamertag.
                if( fg.Gamertag == TargetGamertag ) return fg;
            }
            throw new Exception( "Not found." );
        }
    }
}
