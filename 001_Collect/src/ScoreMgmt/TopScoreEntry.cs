namespace ScoreMgmt
{
	/// <summary>
	/// One row of a score list: a gamertag, its score and the caller's tag bytes.
	/// </summary>
	public class TopScoreEntry
	{
		public readonly string Gamertag;
		public readonly int Score;
		public readonly byte[] Tags;

		/// <summary>
		/// Null tags are held as no bytes.
		/// </summary>
		public TopScoreEntry(string gamertag, int score, byte[] tags)
		{
			Gamertag = gamertag;
			Score = score;
			Tags = tags == null ? new byte[0] : tags;
		}
	}
}
