using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;

namespace Collect.Menus
{
	/// <summary>
	/// Message box for a profile problem that signing in fixes: accepting it opens the Guide's
	/// sign-in pane, cancelling only closes it.
	/// </summary>
	class GuideRelatedMessageBox : MessageBoxScreen
	{
		public GuideRelatedMessageBox( string message )
			: base( message )
		{ }

		public override void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
		{
			if (IsExiting && Confirmed == true)
			{
				// Cleared so the Guide opens only once while the exit transition runs.
				Confirmed = null;
				Guide.ShowSignIn( 1, true );
			}

			base.Update( gameTime, otherScreenHasFocus, coveredByOtherScreen );
		}
	}
}
