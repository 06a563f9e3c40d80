/*
 * Lists one highscore table per player count (1 to 4), adding a second set of four for hard mode
 * when it is enabled. Choosing an entry opens the matching `HighscoreScreen`.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using ScreenMgmt;
using Util;
using ScoreMgmt;

namespace Collect.Menus
{
    class HighscoreSubmenu : MyMenuScreen
    {
        private readonly HSListTypes List;

        public HighscoreSubmenu(HSListTypes type, bool hardEnabled) : base(type == HSListTypes.All ? "All-Time Highscores" : (type == HSListTypes.Day ? "Daily Highscores" : "Weekly Highscores"))
        {
            List = type;

            for (int i = 0; i < 4; ++i)
            {
                // The " - Easy" suffix appears only when hard entries follow, to tell the two sets
                // apart.
                MenuEntries.Add(new MyMenuEntry((i + 1) + "-Player" + (hardEnabled ? " - Easy" : "")));
            }

            for (int i = 0; i < 4 && hardEnabled!= false; ++i)
            {
                MenuEntries.Add(new MyMenuEntry((i + 1) + "-Player - Hard"));
            }

            SetMenuTextScale(1.8f);
        }

        protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            // Entry 5 gives (5 % 4) + 1 = 2 players, and 5 > 3 means hard. With hard disabled,
            // only entries 0 to 3 exist.
            Owner.AddScreen(new HighscoreScreen(List, (entryIndex % 4) + 1, entryIndex > 3, null, 0), ControllingPlayer);
            
            base.OnSelectEntry(entryIndex, playerIndex);
        }
    }
}
