using System;
using System.Collections.Generic;

namespace ScoreMgmt
{
	/// <summary>
	/// Entries sorted by score, highest first, at most one per gamertag and at most maxSize in all.
	/// Every entry holds exactly TagCount tag bytes.
	/// </summary>
	public class TopScoreList
	{
		private readonly int maxSize;
		private int tagCount;
		private readonly List<TopScoreEntry> entries = new List<TopScoreEntry>();
		private readonly Dictionary<string, TopScoreEntry> byGamertag = new Dictionary<string, TopScoreEntry>();

		public TopScoreList(int maxSize, int tagCount)
		{
			this.maxSize = maxSize;
			this.tagCount = tagCount;
		}

		/// <summary>
		/// Setting it cuts or zero-pads the tags of every entry to the new count.
		/// </summary>
		internal int TagCount
		{
			get { return tagCount; }
			set
			{
				tagCount = value;
				for (int i = 0; i < entries.Count; i++)
					byGamertag[entries[i].Gamertag] = entries[i] = withTagCount(entries[i]);
			}
		}

		public int getFullCount()
		{
			return entries.Count;
		}

		/// <summary>
		/// Fills buffer with the entries from page * buffer.Length on; slots past the end get null.
		/// </summary>
		public void fillPageFromFullList(int page, TopScoreEntry[] buffer)
		{
			for (int i = 0, j = page * buffer.Length; i < buffer.Length; i++, j++)
				buffer[i] = j < entries.Count ? entries[j] : null;
		}

		/// <summary>
		/// Fills the page holding the gamertag and returns its index; page 0 when it is absent.
		/// </summary>
		public int fillPageThatContainsGamertagFromFullList(TopScoreEntry[] buffer, string gamertag)
		{
			TopScoreEntry entry;
			int page = byGamertag.TryGetValue(gamertag, out entry) ? indexOf(entry) / buffer.Length : 0;
			fillPageFromFullList(page, buffer);
			return page;
		}

		/// <summary>
		/// A gamertag already listed is replaced when the new score is at least as high, else the
		/// entry is dropped. A full list drops its lowest entry for a higher one. Equal scores keep
		/// the order they came in. Returns whether the list changed.
		/// </summary>
		public bool addEntry(TopScoreEntry entry)
		{
			TopScoreEntry old;
			if (byGamertag.TryGetValue(entry.Gamertag, out old))
			{
				if (entry.Score < old.Score)
					return false;
				entries.RemoveAt(indexOf(old));
			}
			else if (entries.Count >= maxSize)
			{
				if (entry.Score <= entries[entries.Count - 1].Score)
					return false;
				byGamertag.Remove(entries[entries.Count - 1].Gamertag);
				entries.RemoveAt(entries.Count - 1);
			}
			entry = withTagCount(entry);
			entries.Insert(search(entry.Score, false), entry);
			byGamertag[entry.Gamertag] = entry;
			return true;
		}

		private TopScoreEntry withTagCount(TopScoreEntry entry)
		{
			if (entry.Tags.Length == tagCount)
				return entry;
			byte[] tags = new byte[tagCount];
			Array.Copy(entry.Tags, tags, Math.Min(tagCount, entry.Tags.Length));
			return new TopScoreEntry(entry.Gamertag, entry.Score, tags);
		}

		private int indexOf(TopScoreEntry entry)
		{
			int i = search(entry.Score, true);
			while (entries[i] != entry)
				i++;
			return i;
		}

		/// <summary>
		/// Index of the first entry scoring below score (with orEqual: at most score).
		/// </summary>
		private int search(int score, bool orEqual)
		{
			int low = 0, high = entries.Count;
			while (low < high)
			{
				int mid = (low + high) / 2;
				if (entries[mid].Score > score || !orEqual && entries[mid].Score == score)
					low = mid + 1;
				else
					high = mid;
			}
			return low;
		}
	}
}
