/*
 * Offers an Easy/Hard choice, remembers the picked index, opens a player-join screen, and when
 * that screen raises DoneSelecting it builds and pushes a gameplay screen from the join data.
 */
using System;
using Collect.Gameplay;
using Microsoft.Xna.Framework;
using ScreenMgmt;

namespace Collect.Menus
{
    class DifficultyMenu : MyMenuScreen
    {
        private int selectedLevel;

        public DifficultyMenu()
            : base("Difficulty")
        {

            MenuFont = G.Inst.Fonts[5];
            MenuEntries.Add(new MyMenuEntry("Easy"));
            MenuEntries.Add(new MyMenuEntry("Hard"));

        }

        protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            selectedLevel = entryIndex;
            PlayerJoinScreen pjs = new PlayerJoinScreen();
            Owner.AddScreen(pjs, ControllingPlayer);
            pjs.DoneSelecting += onFinishPlayerSetup;
            base.OnSelectEntry(entryIndex, playerIndex);
        }

        private void onFinishPlayerSetup(object o, EventArgs e )
        {
            // Easy sits at index 0, so only Hard (index 1) passes true as the second argument.
            GameplayScreen gs = GameplayScreen.CreateFromPlayerJoinData(o as PlayerJoinScreen, selectedLevel > 0);
            Owner.AddScreen(gs, (o as PlayerJoinScreen).ControllingPlayer);
        }


    }
}
