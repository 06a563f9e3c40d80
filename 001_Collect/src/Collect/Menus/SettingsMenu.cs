using Collect.Gameplay;

#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using ScreenMgmt;


#endregion

namespace Collect.Menus
{
    /// <summary>
    /// The options screen is brought up over the top of the main menu
    /// screen, and gives the user a chance to configure the game
    /// in various hopefully useful ways.
    /// </summary>
    internal class SettingsMenu : MyMenuScreen
    {
        #region Initialization

    public SettingsMenu()
            : base("Settings")
        {
          if(UserData.AllowViewData)
            MenuEntries.Add(new MyMenuEntry("Users"));
            MenuEntries.Add(new MyMenuEntry("Sound Volume"));
            MenuEntries.Add(new MyMenuEntry("Music Volume"));
            MenuEntries.Add(new MyMenuEntry("Overscan"));
            // The label shows the current placement and is kept as the last entry, because
            // OnSelectEntry treats the last index as the toggle.
            MenuEntries.Add(new MyMenuEntry("Status Display: " + (StatusBar.StatusBarTop ? "Top" : "Bottom")));
            SetMenuTextScale(2f);
        }
        protected override void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
          // The last entry is the status toggle whether or not the optional "Users" entry is
          // present; every other entry is dispatched by its text.
          if (entryIndex == MenuEntries.Count - 1)
          {
            StatusBar.StatusBarTop = !StatusBar.StatusBarTop;
            // The setting is saved at once, so the choice outlasts the session even if the game is
            // not exited cleanly.
            StatusBar.SaveSetting();
            MenuEntries[entryIndex].Text = "Status Display: " + (StatusBar.StatusBarTop ? "Top" : "Bottom");
          }
          else
            MainMenu.ProcessMenuCommand(this, MenuEntries[entryIndex].Text, playerIndex);
          base.OnSelectEntry(entryIndex, playerIndex);
        }
        #endregion

    }
}
