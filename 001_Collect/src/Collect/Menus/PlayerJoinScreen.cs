/*
 * Runs the character select step before play. Each of the four controller slots can join with
 * select, leave with cancel and cycle characters with left or right, while the controlling player
 * stays joined and either starts with select or backs out with cancel. HandleInput writes the
 * public Selected and Chars arrays, Update refreshes the controller names and animates a static
 * set of preview sprites shared by all instances, and Draw slides the four slot boxes into place
 * as the screen transitions on. getNextSpareCharacter skips characters held by other slots, and
 * starting raises DoneSelecting, whose handler added in the constructor closes the screen.
 */
using System.Collections.Generic;
using P = Microsoft.Xna.Framework.Input.Buttons;
using K = Microsoft.Xna.Framework.Input.Keys;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using PlayerIndex = Microsoft.Xna.Framework.PlayerIndex;
using Microsoft.Xna.Framework.Input;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using ScreenMgmt;
using Collect.Gameplay;
using Sprites;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.Content;
using SoundEffectInstance = Microsoft.Xna.Framework.Audio.SoundEffectInstance;

namespace Collect.Menus {
    class PlayerJoinScreen : GameScreen {
        private static readonly string Title = "Select Players",
                                Message = "Press A to Join the Game",
                                Message2 = "Use Left and Right to Change Characters";
        private static readonly Vector2 TitlePos = new Vector2(640, 170);
        /// <summary>
        /// Leftmost slot box; the constructor copies it three times, shifting each copy right, to
        /// get the four slots.
        /// </summary>
        private static Rectangle PlayerSlotRect = new Rectangle(150, 420, 144, 134);
        /// <summary>
        /// Offsets from a slot's center: the "Controller" label sits 130 pixels above it and the
        /// controller name 90 pixels above it.
        /// </summary>
        private static Vector2 NameOffset = new Vector2(0, -90),
                                ControllerOffset = new Vector2(0, -130),
                                ABtnOffset = new Vector2(-262, 0);
        private Texture2D check;
        private bool playedCurtain;
        /// <summary>
        /// Joined flag per PlayerIndex slot; Update sets the controlling player's entry to true
        /// every frame.
        /// </summary>
        public readonly bool[] Selected = new bool[4];
        /// <summary>
        /// The controlling player's character as an offset from Ballin, set when that player
        /// starts; it is static, so it stays readable after this screen has closed.
        /// </summary>
        public static int LastSelectedPlayerIx = 0;
        /// <summary>
        /// Character per slot, where (CharacterTypes)(-1) means none; a set value is also used
        /// directly as an index into PreviewSprites.
        /// </summary>
        public readonly CharacterTypes[] Chars = new CharacterTypes[4];
        private readonly Rectangle[] PlayerRects = new Rectangle[4];
        private readonly string[] ControllerNames = new string[4];
        public PlayerJoinScreen() {
            // Spacing that leaves equal margins: the first center is 150 + 144/2 = 222, so (1280 -
            // 444) / 3 = 278 in integer math, giving box X positions 150, 428, 706 and 984.
            int delta = (1280 - 2 * PlayerSlotRect.Center.X) / 3;
            Rectangle r = PlayerSlotRect;
            // The name is assigned in the loop's step clause, so it uses the current i before the
            // increment, after the rectangle for that same i has been stored.
            for (int i = 0; i < 4; ControllerNames[i] = "Controller " + (PlayerIndex)(i++)) {
                PlayerRects[i] = r;
                r.X += delta;
            }
            this.TransitionOnTime = Util.Utils.HalfSecond;
            this.TransitionOffTime = Util.Utils.QuarterSecond;
            // DoneSelecting is raised without a null check in HandleInput, which relies on this
            // subscription.
            DoneSelecting += doneSelectingPlayers;
            // The preview sprites are static, so they are built once, one per entry of
            // Player.CharSprites, and later instances reuse them.
            if(PreviewSprites==null) {
                PreviewSprites=new Sprite[Player.CharSprites.Length];
                for(int i=0; i<PreviewSprites.Length; i++)
                    (PreviewSprites[i]=Sprite.Create(Player.CharSprites[i])).SetAnimation("front-walk");
                }
            for(int i=0; i<Chars.Length; i++) Chars[i]=(CharacterTypes)(-1);
            }
        static private Dictionary<int, SpriteFont> Fonts { get { return G.Inst.Fonts; } }
        static Sprite[] PreviewSprites=null;

        public override void LoadContent() {
            // Requires ControllingPlayer to be set. The controlling player starts on the first
            // free character found from the "none" state.
            Chars[(int)ControllingPlayer.Value] = getNextSpareCharacter((int)ControllingPlayer.Value, 1);
            base.LoadContent();
        }

        public override void HandleInput(InputState input) {
            PlayerIndex newPlr;
            bool join = false, escape = false, print = false;
            for (int i = 0; i < 4; i++) {
                if (input.IsMenuSelect((PlayerIndex)i, out newPlr)) {
                    // Select from the controlling player starts the game and ends the scan, so
                    // slots after it are not read on that frame.
                    if (newPlr == ControllingPlayer) { join = true; break; }
                    else if (!Selected[i]) {
                        print = Selected[i] = true;
                        // Joining picks a free character right away, so the new slot never shows a
                        // character another slot holds.
                        Chars[i] = getNextSpareCharacter(i, 0);
                    }
                }
                else if (input.IsMenuCancel((PlayerIndex)i, out newPlr)) {
                    if (newPlr == ControllingPlayer) { escape = true; }
                    else {
                        Selected[i] = false;
                        Chars[i] = (CharacterTypes)(-1);
                    }
                }
                else if (input.IsNewButtonPress(P.LeftThumbstickRight, (PlayerIndex)i, out newPlr) || input.IsNewButtonPress(P.DPadRight, (PlayerIndex)i, out newPlr) || input.IsNewKeyPress(K.Right, (PlayerIndex)i, out newPlr)) {
                    // Any slot can cycle, but for a slot that has not joined, the next quiet frame
                    // resets the choice to none.
                    Chars[i] = getNextSpareCharacter(i, 1);
                }
                else if (input.IsNewButtonPress(P.LeftThumbstickLeft, (PlayerIndex)i, out newPlr) || input.IsNewButtonPress(P.DPadLeft, (PlayerIndex)i, out newPlr) || input.IsNewKeyPress(K.Left, (PlayerIndex)i, out newPlr)) {
                    Chars[i] = getNextSpareCharacter(i, -1);
                }
                else if (!Selected[i]) Chars[i] = (CharacterTypes)(-1);
            }
            if (join) {
                // Same Ballin-relative index that drawOne uses to look up the name in
                // ChapterScreen.DwarfNames.
                LastSelectedPlayerIx = Chars[(int)ControllingPlayer.Value] - CharacterTypes.Ballin;
                DoneSelecting(this, new System.EventArgs());
            }
            else if (escape) ExitScreen();
            base.HandleInput(input);
        }
        private void doneSelectingPlayers(object sender, System.EventArgs e) {
            ExitScreen();
        }

        public event EventHandler DoneSelecting;

        public override void Update(GameTime gameTime, bool otherScreenHasFocus,
                                                       bool coveredByOtherScreen) {
            // Keeps the controlling player counted as joined, because cancel from that player
            // leaves the screen instead of clearing the slot.
            if(ControllingPlayer!=null) Selected[(int)ControllingPlayer]=true;
            // Names are rebuilt every frame, so pads that connect or disconnect and gamers who
            // sign in or out show up at once.
            for (int i=0; i<4; ControllerNames[i] = getControllerName((PlayerIndex)(i++))) ;
            TimeSpan elapsed=gameTime.ElapsedGameTime;
            // Every preview sprite is animated, including those not shown, so their animations
            // stay in step.
            for(int i=0; i<PreviewSprites.Length; PreviewSprites[i++].Update(ref elapsed)) ;
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        private string getControllerName(PlayerIndex i) {
            // Only gamepad connection is checked here; the label falls back to the PlayerIndex
            // name (such as "One") when nobody is signed in on that index.
            if (!GamePad.GetState(i).IsConnected) return "Disconnected";
            SignedInGamer match = Gamer.SignedInGamers[i];
            if (match == null) return i + "";
            return match.Gamertag;
        }
        private CharacterTypes getNextSpareCharacter(int i, int dir) {
            // A direction of 0 (from joining) is treated as a step to the right.
            if (dir == 0) dir = 1;
            // A slot with no character is first set to GreenAlt, so the first candidate is
            // GreenAlt + dir, wrapped below into the Ballin..Lamp range. Note that this writes
            // Chars[i] directly.
            if (Chars[i] == (CharacterTypes)(-1)) Chars[i] = CharacterTypes.GreenAlt;
            CharacterTypes ret = (CharacterTypes)(((int)Chars[i]) + dir);
            int j = 0;
            // Rescan from the first slot each time the candidate clashes. For example, if slot 1
            // steps right onto the character held by slot 0, the candidate moves one more step and
            // all slots are checked again. The loop ends only after a full pass finds no clash.
            while (j < Chars.Length) {
                for (j = 0; j < Chars.Length; j++) {
                    // Wrapping happens at each check, so stepping past Lamp gives Ballin and
                    // stepping below Ballin gives Lamp.
                    if (ret > CharacterTypes.Lamp) ret = CharacterTypes.Ballin;
                    if (ret < CharacterTypes.Ballin) ret = CharacterTypes.Lamp;
                    if (i != j && ret == Chars[j]) {
                        if (dir == 0) dir = 1;
                        ret = (CharacterTypes)(((int)ret) + dir);
                        break;
                    }
                }
            }
            return ret;
        }

        public override void Draw(GameTime gameTime) {
            var center = Util.Utils.GetCenter(Owner.GraphicsDevice.Viewport);
            var wh = new Color(Vector3.One * 0.94f);
            var invWh = new Color(Vector3.One * 0.02f);
            // PointClamp keeps hard pixel edges when the title is drawn at 4x scale and the
            // sprites at 2x scale.
            Owner.SpriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.PointClamp, null, null);
            if (TransitionAlpha > 0.5f) {
                // Content appears only in the second half of the transition, with alpha remapped
                // to 0..1; for example, a TransitionAlpha of 0.75 gives an alpha of 0.5.
                float alpha=2f * (TransitionAlpha - 0.5f);
                Vector2 offset = new Vector2(0, 0);
                Owner.SpriteBatch.DrawString(Fonts[5], Title, TitlePos + offset, wh * alpha, 0,
                                Util.Utils.GetCenter(Fonts[5], Title), 4, SpriteEffects.None, 0);
                // The two hint lines fade with alpha squared, so they lag the title: at an alpha
                // of 0.5 they are at 0.25.
                Owner.SpriteBatch.DrawString(Fonts[3], Message, center + offset - Vector2.UnitY * 110, wh*(alpha*alpha), 0,
                                Util.Utils.GetCenter(Fonts[3], Message), 1.125f, SpriteEffects.None, 0);
                Owner.SpriteBatch.DrawString(Fonts[3], Message2, center + offset - Vector2.UnitY * 70, wh*(alpha*alpha), 0,
                                Util.Utils.GetCenter(Fonts[3], Message2), 1.125f, SpriteEffects.None, 0);
                    for (int i = 0; i<4; drawOne(i++, alpha, ref wh, ref invWh));
                }
            Owner.SpriteBatch.End();
            base.Draw(gameTime);
        }
        private void drawOne(int i, float alph, ref Color col, ref Color invCol) {
            // Each slot slides up from 360 pixels below its place as alph goes from 0 to 1.
            Vector2 desloc = new Vector2(0, (1 - alph) * 360);
            // The box is drawn as four border strips, 6 pixels thick, each shifted by the same
            // slide offset.
            foreach (var r in Util.Utils.GetRectangleBorders(PlayerRects[i], 6, Util.Utils.RectangleBorderTmp)) {
                Rectangle nr = r;
                nr.Y += (int)desloc.Y;
                Owner.SpriteBatch.Draw(Util.Utils.Pixel(Owner.GraphicsDevice), nr, col * alph);
            }
            Vector2 cent = desloc + new Vector2(PlayerRects[i].Center.X, PlayerRects[i].Center.Y);
            var font = Fonts[2];
            Owner.SpriteBatch.DrawString(font, "Controller", cent + ControllerOffset, col * alph, 0,
                                Util.Utils.GetCenter(font, "Controller"), 1, SpriteEffects.None, 0);
            // Names of 8 or more characters switch to Fonts[1] so they fit over the slot.
            if (ControllerNames[i].Length >= 8) font = Fonts[1];
            Owner.SpriteBatch.DrawString(font, ControllerNames[i], cent + NameOffset, col * alph, 0,
                            Util.Utils.GetCenter(font, ControllerNames[i]), 1, SpriteEffects.None, 0);
            if(Selected[i]) {
                // Sprite and name are drawn only for joined slots, since Chars is -1 for the
                // others and could not index PreviewSprites.
                PreviewSprites[(int)Chars[i]].Draw(Owner.SpriteBatch, cent, alph, 0, Vector2.One*2);
                string charName=ChapterScreen.DwarfNames[Chars[i]-CharacterTypes.Ballin];
                Owner.SpriteBatch.DrawString(Owner.Font, charName, cent+Vector2.UnitY*100, Color.White, 0,
                                Util.Utils.GetCenter(Owner.Font, charName), 1, SpriteEffects.None, 0);
                }
            // Only the controlling player's slot gets the start prompt.
            if (i==(int)ControllingPlayer.Value) {
                    string text="Press A to Play";
                    Owner.SpriteBatch.DrawString(Owner.Font, text, cent+Vector2.UnitY*134, Color.White, 0,
                            Util.Utils.GetCenter(Owner.Font, text), 1, SpriteEffects.None, 0);
                }
        }
    }
}
