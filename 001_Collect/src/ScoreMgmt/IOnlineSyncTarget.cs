/*
 * Contract for objects synchronized over XNA network packets in rounds, plus a parameterless
 * callback delegate.
 */
using Microsoft.Xna.Framework.Net;

namespace ScoreMgmt
{
	public interface IOnlineSyncTarget
	{
		int synchronizationRounds();
		void startSynchronization();
		void endSynchronization();
		void prepareForSending(int syncRound);
		bool writeTransferRecord(PacketWriter writer);
		bool readTransferRecord(PacketReader reader);
	}

	public delegate void AfterStopDelegate();
}
