/*
 * Shows a list of UnAd entries as scrolling buttons under an optional banner, lets the controlling
 * player open one into a detail view, and lets them cycle its screenshots fullscreen. Update reads
 * input once per frame and moves DisplayState between Main, Detail, Screenshots and Closed. It
 * then eases the list's Position toward a target and each AdHeights entry toward the height its
 * state calls for, and Draw lays the buttons out from those animated values. The constructor runs
 * LoadContent itself, so the SpriteBatch, pixel and gradient exist before AdHeights is filled.
 * Close only sets the state; the next Update removes the component and resets it so it can be
 * added again.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using IxdaRa.Util;


#endregion
namespace IxdaRa
{
    /// <summary>
    /// Main is the button list, Detail the selected entry grown to fill the screen, Screenshots one
    /// screenshot fullscreen, and Closed a request that the next Update carries out.
    /// </summary>
    public enum DisplayState
    {
        Main,
        Detail,
        Screenshots,
        Closed
    }
    /// <summary>
    /// TextBox also uses this for vertical placement, where Left stands for the top edge.
    /// </summary>
    public enum TextAlignments
    {
        Left,
        Right,
        Center
    }
    public class UnAdComp : DrawableGameComponent
    {
        #region Fields
        /// <summary>
        /// Screenshot height per unit of width (9/16), so a 400 px wide slot gets 225 px of height
        /// before any cap.
        /// </summary>
        private const float ScreenshotAspect = .5625f;
        /// <summary>
        /// Layout is computed from this size, not from the viewport; only the screenshot counter's
        /// x position reads the viewport.
        /// </summary>
        public Point ScreenSize = new Point(1280, 720);
        public Color TitleText = Color.Black;
        public Color Background = Color.Black;
        public Color ScreenshotBackground = Color.Black;
        public Color ButtonTop = Color.Gray, ButtonBottom = Color.DarkGray, ButtonBorder = Color.LightGray;
        public Color Selector = Color.Yellow, SelectorBorder = Color.Orange ;
        /// <summary>
        /// Reads and writes the colour inside ShortOptions; the options are a struct held in a
        /// field, so the setter changes the stored copy directly.
        /// </summary>
        public Color ShortText{get{return ShortOptions.Color;}set{ShortOptions.Color = value;}}
        public Color LongText { get { return LongOptions.Color; } set { LongOptions.Color = value; } }
        public Color ScreenshotTextHighlight = Color.Lerp(Color.White, Color.Black, .05f);
        public Color ScreenshotTextShadow = Color.Lerp(Color.White, Color.Black, .95f);
        /// <summary>
        /// The horizontal margin scales with width. For example, 1280 gives 89.6 px, 800 gives 32
        /// px, and anything under 480 gets a fixed 5 px.
        /// </summary>
        private float BorderWidth
        {
            get
            {
                if (ScreenSize.X >= 1280)
                    return ScreenSize.X * .07f;
                else if (ScreenSize.X >= 480)
                    return ScreenSize.X * .04f;
                return 5;
            }
        }
        /// <summary>
        /// ButtonSelectHeight is the height the selected button grows to in Main; ScreenshotTextY
        /// is the y of the counter drawn over a fullscreen screenshot.
        /// </summary>
        public int BannerHeight = 160, BottomMargin = 80, ButtonHeight = 120, ButtonSelectHeight = 180, ButtonSpacing = 2, ButtonBorderWidth = 3, SelectorSize = 25, ScreenshotTextY = 640;
        public float FontScaleTitle = 1.9f, FontScaleKeywords = 1.4f, FontScaleScreenshot = 0.75f;
        /// <summary>
        /// Update and drawing index Ads[SelectedIndex], so the array is expected to hold at least
        /// one entry; its order is the on-screen order.
        /// </summary>
        public readonly UnAd[] Ads;
        public readonly SpriteFont Font;
        public readonly Texture2D Banner;
        public TextBox.TextBoxOptions ShortOptions = new TextBox.TextBoxOptions();
        public TextBox.TextBoxOptions LongOptions = new TextBox.TextBoxOptions();
        public PlayerIndex? ControllingPlayer;
        /// <summary>
        /// When set, the next Update refreshes Input and returns without acting, so the frame the
        /// component appears on does not trigger any action.
        /// </summary>
        private bool blockFirstInput = true;
        /// <summary>
        /// Position is where the list is drawn from; each Update moves it a fixed step toward
        /// TargPosition.
        /// </summary>
        private Vector2 Position = Vector2.Zero, TargPosition = Vector2.Zero;
        private InputState Input = new InputState();
        public DisplayState DisplayState { get; private set; }
        public int SelectedIndex { get; private set; }
        /// <summary>
        /// Index of the shown screenshot of the selected ad, or -1 when it has none; Enter in
        /// Detail is refused while it is -1.
        /// </summary>
        private int SsIx = -1;
        /// <summary>
        /// Countdown to the next automatic screenshot change; switchScreenshot and entering Detail
        /// reset it to ScreenshotTime.
        /// </summary>
        private TimeSpan ssNext = ScreenshotTime;
        TimeSpan StartDelay = TimeSpan.FromMilliseconds(150);
        /// <summary>
        /// Optional; while null, neither the "Details &amp; Screenshots" prompt nor the "View
        /// Fullscreen" prompt is drawn.
        /// </summary>
        public Texture2D AButtonTex;
        #endregion

        #region Component Setup
        /// <summary>
        /// Every AdHeights entry starts at ButtonHeight, so the selected one visibly grows to
        /// ButtonSelectHeight over the first updates.
        /// </summary>
        public UnAdComp(Game game, PlayerIndex? controllingPlayer, UnAd[] ads, SpriteFont font, Texture2D banner) : base(game) { 
            ControllingPlayer = controllingPlayer;
            Ads = ads;
            Font = font ?? throw new ArgumentNullException(nameof(font));
            Banner = banner;
            LoadContent();
            AdHeights = new float[Ads.Length];
            for(int i = 0; i < AdHeights.Length; i++)
            {
                AdHeights[i] = ButtonHeight;
            }
            ShortOptions.CutOffOverflow = true;
            LongOptions.CutOffOverflow = true;
            LongOptions.Scale = 0.9f;

            //make sure we start with a fresh input state
            Input.Update();
        }
        /// <summary>
        /// Uploads the two texels of the 1x2 gradient only when the texture is missing or its
        /// current texels differ from ButtonTop and ButtonBottom. Stretched over a button, it
        /// blends from the top colour to the bottom one. Call it again after changing either colour
        /// for the change to show.
        /// </summary>
        public void ApplyColors()
        {
            bool colorsChanged = ButtonGradient == null;
            if (!colorsChanged)
            {
                Color[] buttonColors = new Color[2];
                ButtonGradient.GetData(buttonColors);
                colorsChanged = buttonColors[0] != ButtonTop || buttonColors[1] != ButtonBottom;
            }
            if (colorsChanged)
            {
                if (ButtonGradient == null)
                    ButtonGradient = new Texture2D(Game.GraphicsDevice, 1, 2);
                ButtonGradient.SetData(new Color[] { ButtonTop, ButtonBottom });
            }
        }
        #endregion
        #region Functions
        /// <summary>
        /// Does nothing when the component is neither enabled nor visible; otherwise removal waits
        /// for the next Update.
        /// </summary>
        public void Close()
        {
            if(Enabled || Visible)
                DisplayState = DisplayState.Closed;
        }
        #endregion
        #region Events
        public event EventHandler OnClose;
        #endregion
        #region XNA Events
        public override void Update(GameTime gameTime)
        {
            base.Update(gameTime);
            // Closing removes the component, disables and hides it, and rearms blockFirstInput.
            // SelectedIndex is kept, so a re-added component opens on the same entry.
            if (DisplayState == DisplayState.Closed)
            {
                Game.Components.Remove(this);
                DisplayState = DisplayState.Main;
                Enabled = Visible = false;
                blockFirstInput = true;
            }
            else
            {
                Input.Update();
                if (blockFirstInput)
                {
                    blockFirstInput = false;
                    return;
                }
                // The methods require this out value, but it is never read; ControllingPlayer
                // alone decides whose input counts.
                PlayerIndex player;

                bool Enter = Input.IsMenuSelect(ControllingPlayer, out player);
                bool Back = Input.IsMenuCancel(ControllingPlayer, out player);
                bool Up = Input.IsMenuUp(ControllingPlayer);
                bool Down = Input.IsMenuDown(ControllingPlayer);
                // Left or right can come from the D-pad, a shoulder button or an arrow key.
                bool Left = Input.IsNewButtonPress(Buttons.DPadLeft, ControllingPlayer, out player) || Input.IsNewButtonPress(Buttons.LeftShoulder, ControllingPlayer, out player) || Input.IsNewKeyPress(Keys.Left, ControllingPlayer, out player);
                bool Right = Input.IsNewButtonPress(Buttons.DPadRight, ControllingPlayer, out player) || Input.IsNewButtonPress(Buttons.RightShoulder, ControllingPlayer, out player) || Input.IsNewKeyPress(Keys.Right, ControllingPlayer, out player);

                // Only one action runs per frame, in the order Back, Enter, Up, Down, then
                // Left/Right. Back steps out one level: Screenshots to Detail, Detail to Main,
                // Main to Closed.
                if (Back)
                {
                    if (DisplayState == DisplayState.Screenshots)
                        DisplayState = DisplayState.Detail;
                    else if (DisplayState == DisplayState.Detail)
                        DisplayState = DisplayState.Main;
                    else
                        DisplayState = DisplayState.Closed;
                }
                else if (Enter)
                {
                    if (DisplayState == DisplayState.Main)
                    {
                        DisplayState = DisplayState.Detail;
                        // Opening Detail shows the first screenshot if the ad has any, otherwise
                        // -1, and restarts the auto-advance timer.
                        SsIx = Ads[SelectedIndex].GetScreenCount() > 0 ? 0 : -1;
                        ssNext = ScreenshotTime;
                    }
                    else if (DisplayState == DisplayState.Detail && SsIx >= 0)
                    {
                        DisplayState = DisplayState.Screenshots;
                    }
                }
                else if (Up && DisplayState == DisplayState.Main)
                    SelectedIndex = SelectedIndex == 0 ? Ads.Length - 1 : SelectedIndex - 1;
                else if (Down && DisplayState == DisplayState.Main)
                    SelectedIndex = SelectedIndex == Ads.Length - 1 ? 0 : SelectedIndex + 1;
                else if (Left != Right && DisplayState == DisplayState.Screenshots)
                    switchScreenshot(Right);
                // The list normally starts just below the banner. For example, a 720 px screen
                // with a 160 px banner gives a target of 162, and (720 - 162 - 60) / 122 = 4,
                // minus 1 gives buttonsOnScreen = 3.
                TargPosition = new Vector2(BorderWidth, ButtonSpacing + (Banner != null ? BannerHeight : 0));
                int buttonsOnScreen = (int)((ScreenSize.Y - TargPosition.Y - (ButtonSelectHeight - ButtonHeight)) / (ButtonHeight + ButtonSpacing)) - 1;
                if (buttonsOnScreen < Ads.Length)
                {
                    // When the entries don't fit, the list scrolls with the selection. The target
                    // is lerped from 162 to 162 + 3 * 122 - 80 = 448 by SelectedIndex / (count -
                    // 1), then shifted up one button pitch per index. With 6 entries and index 5
                    // that is 448 - 610 = -162, while index 0 stays at 162.
                    TargPosition.Y = MathHelper.Lerp(TargPosition.Y, TargPosition.Y + (buttonsOnScreen * (ButtonHeight + ButtonSpacing)) - BottomMargin, (float)SelectedIndex / (Ads.Length - 1));
                    TargPosition.Y -= (ButtonHeight + ButtonSpacing) * SelectedIndex;
                }
                // Y moves toward the target by ScreenSize.Y * 2/3 / 60 per Update (8 px at 720)
                // without overshooting; this step does not use the elapsed time.
                Position.X = BorderWidth;
                if (Position.Y < TargPosition.Y)
                    Position.Y = Math.Min(TargPosition.Y, Position.Y + ((1f / 60f) * ScreenSize.Y * (2f / 3f)));
                else if (Position.Y > TargPosition.Y)
                    Position.Y = Math.Max(TargPosition.Y, Position.Y - ((1f / 60f) * ScreenSize.Y * (2f / 3f)));
                // The selected entry aims for ButtonSelectHeight in Main, or in Detail and
                // Screenshots for the whole screen under the banner (720 - 160 - 4 = 556). Every
                // other entry shrinks back to ButtonHeight.
                for (int i = 0; i < Ads.Length; i++)
                {
                    float maxHeight = ButtonHeight;
                    if (i == SelectedIndex)
                    {
                        maxHeight = ButtonSelectHeight;
                        if (DisplayState == DisplayState.Detail || DisplayState == DisplayState.Screenshots)
                            maxHeight = ScreenSize.Y - (Banner != null ? BannerHeight : 0) - (ButtonSpacing * 2);
                    }
                    // Heights change at ScreenSize.Y / 1.4 px per second of elapsed game time
                    // (about 514 px/s at 720) and are clamped at the goal.
                    if (AdHeights[i] < maxHeight)
                        AdHeights[i] = (float)Math.Min(maxHeight, AdHeights[i] + (gameTime.ElapsedGameTime.TotalSeconds * ScreenSize.Y * 1.0f / 1.4f));
                    else if (AdHeights[i] > maxHeight)
                        AdHeights[i] = (float)Math.Max(maxHeight, AdHeights[i] - (gameTime.ElapsedGameTime.TotalSeconds * ScreenSize.Y * 1.0f / 1.4f));
                }
                // The timer runs in every open state, not only Screenshots, and switchScreenshot
                // resets it each time it fires.
                ssNext -= gameTime.ElapsedGameTime;
                if (ssNext < TimeSpan.Zero)
                    switchScreenshot(true);
            }
        }
        /// <summary>
        /// Forward wraps from the last screenshot to 0, and backward wraps from 0 to the last; with
        /// 3 screens, index 2 forward gives 0. The timer restarts so a manual change still gets the
        /// full interval, and an ad without screens sets -1.
        /// </summary>
        private void switchScreenshot(bool forward)
        {
            ssNext = ScreenshotTime;
            if (Ads[SelectedIndex].GetScreenCount() > 0)
            {
                if (forward)
                    SsIx = (SsIx + 1) % Ads[SelectedIndex].GetScreenCount();
                else
                    SsIx = (SsIx > 0) ? SsIx - 1 : Ads[SelectedIndex].GetScreenCount() - 1;
            }
            else
                SsIx = -1;
        }
        /// <summary>
        /// Each case draws in painter's order, so in Main the banner is drawn after the list and
        /// covers buttons scrolled up beneath it.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            //make sure we aren't supposed to be closing this control
            base.Draw(gameTime);
            if (DisplayState == DisplayState.Closed)
                return;

            //draw the control
            Spb.Begin();
            switch (DisplayState)
            {
                case DisplayState.Main:
                    DrawBackground();
                    DrawAdList();
                    DrawBanner();
                    break;
                case DisplayState.Detail:
                    DrawBackground();
                    DrawBanner();
                    DrawAdFull();
                    break;
                case DisplayState.Screenshots:
                    DrawBackground();
                    DrawScreenshot();
                    break;
                default: throw new Exception("Unknown DisplayState: " + DisplayState);
            }
            Spb.End();

        }

        //load graphics content
        //This is for loading data that needs to be shared by all instances of this class
        protected override void LoadContent()
        {
            // LoadContent runs from the constructor and again when the component is initialized,
            // so a non-null Spb means the device resources already exist.
            base.LoadContent();
            if (Spb != null)//we already setup
                return;
            //get the SpriteBatch
            Spb = new SpriteBatch(Game.GraphicsDevice);

            //make our '1x1' white texture for outlining our control
            Pixel = new Texture2D(Game.GraphicsDevice, 1, 1);
            Pixel.SetData(new Color[] { Color.White });
            // The gradient must be made after the device resources, because ApplyColors creates it
            // on Game.GraphicsDevice.
            ApplyColors();

        }
        #endregion
        #region Drawing
        void DrawBackground()
        {
            // Covers ScreenSize rather than the viewport.
            Spb.Draw(Pixel, new Rectangle(0, 0, ScreenSize.X, ScreenSize.Y), Background);
        }
        private void DrawBanner()
        {
            // The banner keeps its own pixel size and is centred horizontally and within the
            // banner strip, using its centre as the origin.
            if (BannerHeight > 0 && Banner != null)
                Spb.Draw(Banner, new Rectangle(ScreenSize.X / 2, BannerHeight / 2, Banner.Width, Banner.Height), null, Color.White, 0f, Banner.GetCenter(), SpriteEffects.None, 0f);
        }
        /// <summary>
        /// Each draw call moves fPosition.Y to the bottom of the button it drew, then one spacing
        /// is added. Drawing stops once the next top is below the screen, but entries scrolled
        /// above the top are still drawn.
        /// </summary>
        private void DrawAdList()
        {
            Vector2 fPosition = Position;
            int ix = 0;
            while (ix < Ads.Length && fPosition.Y < ScreenSize.Y)
            {
                if (ix == SelectedIndex)
                    DrawAdSel(ix, ref fPosition);
                else
                    DrawAdDesel(ix, ref fPosition);
                ix++;
                fPosition.Y += ButtonSpacing;
            }
        }
        private void DrawAdDesel(int ix, ref Vector2 pos)
        {
            // The top adds ButtonSpacing again on top of the spacing added in DrawAdList, so
            // neighbouring buttons are 2 * ButtonSpacing apart; the width is the screen minus both
            // margins.
            Rectangle bounds = new Rectangle((int)pos.X, (int)pos.Y + ButtonSpacing, (int)(ScreenSize.X - (BorderWidth * 2)), (int)AdHeights[ix]);
            pos.Y = bounds.Bottom;
            DrawButtonBase(bounds, Ads[ix]);
        }
        private void DrawAdSel(int ix, ref Vector2 pos)
        {
            Rectangle bounds = new Rectangle((int)pos.X, (int)pos.Y + ButtonSpacing, (int)(ScreenSize.X - (BorderWidth * 2)), (int)AdHeights[ix]);
            pos.Y = bounds.Bottom;
            DrawButtonBase(bounds, Ads[ix]);
            // The selector square is inset by half its size rounded up (13 px for 25) and centred
            // vertically on the button.
            int arrowX = bounds.X + (SelectorSize / 2 + (SelectorSize % 2)), arrowY = bounds.Y + (bounds.Height) / 2 - (SelectorSize / 2);
            DrawBorderedRect(new Rectangle(arrowX, arrowY, SelectorSize, SelectorSize), Pixel, Selector, SelectorBorder, ButtonBorderWidth);

            // Short text starts right of the box art at its selected-height size. With aspect 0.75
            // that is 25 * 4 + (180 - 12) * 0.75 + 3 = 229 px. It also starts below the title,
            // measured at title scale.
            int fTextStart = (int)(SelectorSize * 4 + ((ButtonSelectHeight - (ButtonBorderWidth * 4)) * Ads[ix].BoxAspect) + ButtonBorderWidth);
            int fTextSTopOffset = (int)(Font.MeasureString(Ads[ix].Title).Y * FontScaleTitle + ButtonBorderWidth * 2);
            Rectangle textBounds = new Rectangle(bounds.X + fTextStart, bounds.Y + fTextSTopOffset, bounds.Width - fTextStart - ButtonBorderWidth, bounds.Height - fTextSTopOffset - ButtonBorderWidth);
            TextBox.DrawTextBox(Spb, Font, Ads[ix].ShortDescription, textBounds, ShortOptions);
        }
        /// <summary>
        /// Below a header of ButtonHeight + 28 px, the left half holds the long description and the
        /// right half the current screenshot.
        /// </summary>
        private void DrawAdFull()
        {
            UnAd ad = Ads[SelectedIndex];
            int bannerHeight = Banner == null ? 0 : BannerHeight;
            int fMaxHeight = ScreenSize.Y - bannerHeight - (ButtonSpacing * 2);
            Rectangle bounds = new Rectangle((int)BorderWidth, bannerHeight + ButtonSpacing, ScreenSize.X - (int)(BorderWidth * 2), (int)Math.Min(fMaxHeight,AdHeights[SelectedIndex]));
            DrawButtonBase(bounds, ad);
            Rectangle screenBounds = new Rectangle(bounds.X, bounds.Y + ButtonHeight + 28, bounds.Width, bounds.Height);
            // Clamped at zero because the button may still be shorter than the header while it
            // grows.
            screenBounds.Height = Math.Max(0,screenBounds.Height - (ButtonHeight + 30));
            Rectangle descriptionBounds = new Rectangle(screenBounds.X, screenBounds.Y, screenBounds.Width / 2, screenBounds.Height);
            Rectangle fTextBounds = descriptionBounds;
            fTextBounds.X += (int)(ButtonBorderWidth * 2.5f);
            fTextBounds.Width -= ButtonBorderWidth * 4;
            TextBox.DrawTextBox(Spb, Font, ad.LongDescription, fTextBounds, LongOptions);
            if (SsIx >= 0)
            {
                descriptionBounds.X += descriptionBounds.Width;
                descriptionBounds.Width -= (int)(ButtonBorderWidth * 1.5f);
                // Height follows ScreenshotAspect but never exceeds the space left in the button.
                descriptionBounds.Height = Math.Min(descriptionBounds.Height, (int)(descriptionBounds.Width*ScreenshotAspect));
                Spb.Draw(ad.GetScreen(SsIx), descriptionBounds, Color.White);
                // The threshold uses integer maths: 3 * 556 / 4 = 417. The prompt fades in as the
                // button grows past it, and fade is squared. A height of 486.5 gives 69.5 / 139 =
                // 0.5, which becomes 0.25.
                float threshold = 3 * fMaxHeight / 4;
                if (AdHeights[SelectedIndex] > threshold && AButtonTex != null)
                {
                    Vector2 pos = new Vector2(descriptionBounds.X + (descriptionBounds.Width / 2) - 80, descriptionBounds.Bottom + 4 + 16);
                    float fade = (AdHeights[SelectedIndex] - threshold) / (fMaxHeight - threshold);
                    fade *= fade;
                    Vector2 origin = new Vector2(AButtonTex.Width, AButtonTex.Height) * 0.5f;
                    // These scales make the button icon 32 px wide and the text 32 px per line,
                    // whatever sizes the texture and font have.
                    float buttonScale = 32f / AButtonTex.Width;
                    float textScale = 32f / Font.LineSpacing;
                    Spb.Draw(AButtonTex, pos, null, Color.White * fade, 0, origin, buttonScale, SpriteEffects.None, 0f);
                    Spb.DrawString(Font, "View Fullscreen", pos + Vector2.UnitX * 24, LongText * fade, 0,
                         Vector2.UnitY * (1f + Font.LineSpacing / 2f), textScale, SpriteEffects.None, 0);
                }
            }
        }
        /// <summary>
        /// Draws the gradient button with its border, box art, title, keywords in Detail, and the
        /// details prompt on the selected entry in Main.
        /// </summary>
        private void DrawButtonBase(Rectangle bounds, UnAd ad)
        {
            Rectangle fBounds = bounds;
            DrawBorderedRect(fBounds, ButtonGradient, Color.White, ButtonBorder, ButtonBorderWidth);
            // In Detail the box art is capped at ButtonHeight so it stays header-sized in the
            // grown button; otherwise the cap is the selected height minus four border widths. The
            // inner bound also limits it, and the width follows BoxAspect.
            int maxBoxHeight = this.DisplayState == IxdaRa.DisplayState.Detail ? ButtonHeight : ButtonSelectHeight - (ButtonBorderWidth * 4);
            int boxHeight = Math.Min(fBounds.Height - (ButtonBorderWidth * 4), maxBoxHeight);
            int boxWidth = (int)(boxHeight * ad.BoxAspect);
            fBounds = new Rectangle(fBounds.X + (SelectorSize * 2) + ButtonBorderWidth, fBounds.Y + (ButtonBorderWidth * 2), boxWidth, boxHeight);
            Spb.Draw(ad.GetBox(), fBounds, Color.White);
            Vector2 fPosition = new Vector2(fBounds.X + boxWidth + (SelectorSize * 2), fBounds.Y);
            Spb.DrawString(Font, ad.Title, fPosition, TitleText, 0, Vector2.Zero, FontScaleTitle, SpriteEffects.None, 0);
            if (this.DisplayState == IxdaRa.DisplayState.Detail && ad.Keywords != null)
                Spb.DrawString(Font, ad.Keywords, fPosition + Vector2.UnitY * (Font.LineSpacing * FontScaleTitle), TitleText * .75f, 0, Vector2.Zero, FontScaleKeywords, SpriteEffects.None, 0);
            if (AButtonTex != null && Ads[SelectedIndex] == ad && DisplayState == DisplayState.Main)
            {
                float buttonScale = 36f / AButtonTex.Height, textScale = 32f / Font.LineSpacing;
                Vector2 fAButtonPos = new Vector2(bounds.Right - (36 + ButtonBorderWidth + 4), bounds.Top + 8);
                Spb.Draw(AButtonTex, fAButtonPos, null, Color.White, 0, Vector2.Zero, buttonScale, SpriteEffects.None, 0f);
                // The text is pulled left by the scaled width of "Details & ", so its first line
                // ends where the button icon starts and the second line sits beneath it.
                Spb.DrawString(Font, "Details & \nScreenshots", fAButtonPos - new Vector2(textScale * Font.MeasureString("Details & ").X, 1), LongText * .94f,
                   0, Vector2.Zero, textScale, SpriteEffects.None, 0f);
            }
        }
        /// <summary>
        /// The background is stretched over the whole rectangle; the four border strips lie inside
        /// the bounds and overlap at the corners.
        /// </summary>
        private void DrawBorderedRect(Rectangle bounds, Texture2D background, Color bgColor, Color borderColor, int width)
        {
            Spb.Draw(background, bounds, bgColor);
            Spb.Draw(Pixel, new Rectangle(bounds.X, bounds.Y, bounds.Width, width), borderColor);
            Spb.Draw(Pixel, new Rectangle(bounds.X, bounds.Y, width, bounds.Height), borderColor);
            Spb.Draw(Pixel, new Rectangle(bounds.X, bounds.Y + bounds.Height - width, bounds.Width, width), borderColor);
            Spb.Draw(Pixel, new Rectangle(bounds.X + bounds.Width - width, bounds.Y, width, bounds.Height), borderColor);
        }
        /// <summary>
        /// The screenshot is stretched over the whole ScreenSize. A counter such as "2 | 5" is
        /// drawn only when there are at least two screens.
        /// </summary>
        void DrawScreenshot()
        {
            UnAd ad = Ads[SelectedIndex];
            Spb.Draw(ad.GetScreen(SsIx), new Rectangle(0, 0, ScreenSize.X, ScreenSize.Y), Color.White);
            int screenCount = ad.GetScreenCount();
            if (screenCount < 2)
                return;
            string text = (SsIx + 1) + " | " + screenCount;
            Vector2 fTextSize = Font.MeasureString(text) / 2;
            Vector2 fPosition = new Vector2(Spb.GraphicsDevice.Viewport.Width / 2f, ScreenshotTextY);
            // The shadow is drawn 1.3 px down-right and 1.3 px up-left, then the highlight on top.
            // The half-size origin centres the text on fPosition at any scale.
            Spb.DrawString(Font, text, fPosition + (1.3f * Vector2.One),
               ScreenshotTextShadow, 0, fTextSize, FontScaleScreenshot, SpriteEffects.None, 0);
            Spb.DrawString(Font, text, fPosition - (1.3f * Vector2.One),
               ScreenshotTextShadow, 0, fTextSize, FontScaleScreenshot, SpriteEffects.None, 0);

            Spb.DrawString(Font, text, fPosition,
               ScreenshotTextHighlight, 0, fTextSize, FontScaleScreenshot, SpriteEffects.None, 0);
        }
        #endregion
        #region Declerations
        /// <summary>
        /// Interval between automatic screenshot changes, used by Update's countdown.
        /// </summary>
        private static readonly TimeSpan ScreenshotTime = TimeSpan.FromMilliseconds(2500);
        SpriteBatch Spb;
        /// <summary>
        /// Both textures belong to this instance: Pixel fills backgrounds and borders, and
        /// ButtonGradient is kept by ApplyColors.
        /// </summary>
        Texture2D Pixel, ButtonGradient;
        /// <summary>
        /// Animated height of each entry, parallel to Ads and moved toward its goal in Update.
        /// </summary>
        float[] AdHeights;
        #endregion
    }
}
