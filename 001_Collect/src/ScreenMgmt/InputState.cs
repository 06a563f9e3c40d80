namespace ScreenMgmt
{
	/// <summary>
	/// The screens' input reader: the ad viewer's reader, so the game and its ads read the pads
	/// the same way.
	/// </summary>
	public class InputState : IxdaRa.Util.InputState
	{
	}
}
