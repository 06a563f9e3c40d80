using System;
using System.IO;
using Microsoft.Xna.Framework.Net;

namespace ScoreMgmt
{
	/// <summary>
	/// Numbered score lists, saved and loaded together and synchronized with a peer one list per
	/// round. A record is the list index, the gamertag, the score and the tags with their length.
	/// </summary>
	public class TopScoreListContainer : IOnlineSyncTarget
	{
		private readonly int listMaxSize;
		private readonly TopScoreList[] lists;
		private TopScoreEntry[] sending;
		private int sendingList, sendingIndex;

		/// <summary>
		/// Raised with this container when a synchronization ends.
		/// </summary>
		public event Action<TopScoreListContainer> AfterSynchronization;

		public TopScoreListContainer(int listCount, int listMaxSize)
		{
			this.listMaxSize = listMaxSize;
			lists = new TopScoreList[listCount];
			for (int i = 0; i < listCount; i++)
				lists[i] = new TopScoreList(listMaxSize, 0);
		}

		/// <summary>
		/// Reads what save wrote.
		/// </summary>
		public TopScoreListContainer(BinaryReader reader) : this(reader.ReadInt32(), reader.ReadInt32())
		{
			for (int i = 0; i < lists.Length; i++)
			{
				lists[i].TagCount = reader.ReadInt32();
				for (int count = reader.ReadInt32(); count > 0; count--)
					lists[i].addEntry(readEntry(reader));
			}
		}

		/// <summary>
		/// Writes the list count and size, then each list's tag count, entry count and entries.
		/// </summary>
		public void save(BinaryWriter writer)
		{
			writer.Write(lists.Length);
			writer.Write(listMaxSize);
			foreach (TopScoreList list in lists)
			{
				TopScoreEntry[] all = new TopScoreEntry[list.getFullCount()];
				list.fillPageFromFullList(0, all);
				writer.Write(list.TagCount);
				writer.Write(all.Length);
				foreach (TopScoreEntry entry in all)
					writeEntry(writer, entry);
			}
		}

		public int getFullListSize(int list)
		{
			return lists[list].getFullCount();
		}

		public void fillPageFromFullList(int list, int page, TopScoreEntry[] buffer)
		{
			lists[list].fillPageFromFullList(page, buffer);
		}

		public int fillPageThatContainsGamertagFromFullList(int list, TopScoreEntry[] buffer, string gamertag)
		{
			return lists[list].fillPageThatContainsGamertagFromFullList(buffer, gamertag);
		}

		/// <summary>
		/// Adds the entry and, when it changed the list, sends it to the manager's peer if there is one.
		/// </summary>
		public bool addEntry(int list, TopScoreEntry entry, OnlineDataSyncManager manager)
		{
			if (!lists[list].addEntry(entry))
				return false;
			if (manager != null)
				manager.sendRecord(writer => writeRecord(writer, list, entry));
			return true;
		}

		public int GetTagCount(int list)
		{
			return lists[list].TagCount;
		}

		public void SetTagCount(int list, int count)
		{
			lists[list].TagCount = count;
		}

		public int synchronizationRounds()
		{
			return lists.Length;
		}

		/// <summary>
		/// Nothing to set up: prepareForSending takes each list as it is at its round.
		/// </summary>
		public void startSynchronization()
		{
		}

		public void endSynchronization()
		{
			if (AfterSynchronization != null)
				AfterSynchronization(this);
		}

		/// <summary>
		/// Takes the entries of list syncRound as they are now; writeTransferRecord sends them.
		/// </summary>
		public void prepareForSending(int syncRound)
		{
			sending = new TopScoreEntry[lists[syncRound].getFullCount()];
			lists[syncRound].fillPageFromFullList(0, sending);
			sendingList = syncRound;
			sendingIndex = 0;
		}

		public bool writeTransferRecord(PacketWriter writer)
		{
			if (sendingIndex >= sending.Length)
				return false;
			writeRecord(writer, sendingList, sending[sendingIndex++]);
			return true;
		}

		/// <summary>
		/// Adds the record to its list, where the better score per gamertag wins; returns whether
		/// the list changed.
		/// </summary>
		public bool readTransferRecord(PacketReader reader)
		{
			int list = reader.ReadInt32();
			return lists[list].addEntry(readEntry(reader));
		}

		private static void writeRecord(BinaryWriter writer, int list, TopScoreEntry entry)
		{
			writer.Write(list);
			writeEntry(writer, entry);
		}

		private static void writeEntry(BinaryWriter writer, TopScoreEntry entry)
		{
			writer.Write(entry.Gamertag);
			writer.Write(entry.Score);
			writer.Write(entry.Tags.Length);
			writer.Write(entry.Tags);
		}

		private static TopScoreEntry readEntry(BinaryReader reader)
		{
			string gamertag = reader.ReadString();
			int score = reader.ReadInt32();
			return new TopScoreEntry(gamertag, score, reader.ReadBytes(reader.ReadInt32()));
		}
	}
}
