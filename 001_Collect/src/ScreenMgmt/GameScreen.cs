using System;
using Microsoft.Xna.Framework;

namespace ScreenMgmt
{
	public enum ScreenState
	{
		TransitionOn,
		Active,
		TransitionOff,
		Hidden,
	}

	/// <summary>
	/// One layer of the screen stack. A screen transitions on when added, off when covered by
	/// another screen or exiting, and is taken off the stack when its exit transition ends.
	/// </summary>
	public abstract class GameScreen
	{
		/// <summary>
		/// The manager whose stack holds this screen; set by AddScreen.
		/// </summary>
		public ScreenManager Owner { get; internal set; }

		/// <summary>
		/// The only player whose input the screen reads; null reads every player.
		/// </summary>
		public PlayerIndex? ControllingPlayer { get; internal set; }

		/// <summary>
		/// A popup takes the focus but leaves the screens below it visible.
		/// </summary>
		public bool IsPopup { get; protected set; }

		public bool IsExiting { get; internal set; }

		public TimeSpan TransitionOnTime { get; protected set; }
		public TimeSpan TransitionOffTime { get; protected set; }

		/// <summary>
		/// 1 is fully off, 0 fully on: it runs 1 to 0 while the screen comes on and 0 to 1 while it
		/// goes off.
		/// </summary>
		public float TransitionPosition { get; protected set; }

		public float TransitionAlpha
		{
			get { return 1f - TransitionPosition; }
		}

		public ScreenState ScreenState { get; protected set; }

		protected GameScreen()
		{
			TransitionPosition = 1f;
			ScreenState = ScreenState.TransitionOn;
		}

		public virtual void LoadContent()
		{
		}

		/// <summary>
		/// Runs every frame, covered or not; the transitions move here.
		/// </summary>
		public virtual void Update( GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen )
		{
			if (IsExiting)
			{
				ScreenState = ScreenState.TransitionOff;
				if (!updateTransition( gameTime, TransitionOffTime, 1 ))
					Owner.RemoveScreen( this );
			}
			else if (coveredByOtherScreen)
			{
				ScreenState = updateTransition( gameTime, TransitionOffTime, 1 )
					? ScreenState.TransitionOff
					: ScreenState.Hidden;
			}
			else
			{
				ScreenState = updateTransition( gameTime, TransitionOnTime, -1 )
					? ScreenState.TransitionOn
					: ScreenState.Active;
			}
		}

		/// <summary>
		/// Moves TransitionPosition toward on (-1) or off (+1); false once it has got there.
		/// </summary>
		bool updateTransition( GameTime gameTime, TimeSpan time, int direction )
		{
			float delta = time == TimeSpan.Zero
				? 1f
				: (float)(gameTime.ElapsedGameTime.TotalMilliseconds / time.TotalMilliseconds);

			TransitionPosition += delta * direction;

			if ((direction < 0 && TransitionPosition <= 0f) || (direction > 0 && TransitionPosition >= 1f))
			{
				TransitionPosition = MathHelper.Clamp( TransitionPosition, 0f, 1f );
				return false;
			}
			return true;
		}

		/// <summary>
		/// Called only on the screen that has the focus.
		/// </summary>
		public virtual void HandleInput( InputState input )
		{
		}

		public virtual void Draw( GameTime gameTime )
		{
		}

		/// <summary>
		/// Transitions the screen off; the manager drops it when the transition ends, or at once
		/// when TransitionOffTime is zero.
		/// </summary>
		public void ExitScreen()
		{
			IsExiting = true;
			if (TransitionOffTime == TimeSpan.Zero)
				Owner.RemoveScreen( this );
		}
	}
}
