/*
 * Each Tutorial registers itself by id in a shared table when it is constructed, and a duplicate
 * id throws. ShouldDisplay passes only while DisplayCount is above zero, the tutorial is not
 * already shown, and every required condition is true.
 */
using System;
using System.Collections.Generic;

namespace Collect
{
	class Tutorial
	{
		static public readonly Dictionary<int, Tutorial> TutsById = new Dictionary<int, Tutorial>();
		public readonly int Id;

		public readonly string Text;
		public int DisplayCount;

		public bool AlreadyShown;

		readonly bool[] Condits;

		public Tutorial(int id, string text, int maxDisplayCount, params bool[] conditions)
		{
			// Id is assigned inside the check, and a duplicate throws before Add.
			if (TutsById.ContainsKey(Id = id))
				throw new ArgumentException("Tutorial Id must be unique: "+id+" is already "+TutsById[id]);
			TutsById.Add(id, this);
			Text = text; DisplayCount = maxDisplayCount;
			if((Condits = conditions) == null)
				throw new NullReferenceException("Tutorial conditions cannot be null");
		}

		public bool ShouldDisplay(bool[] curConditions)
		{
			if (DisplayCount <= 0 || AlreadyShown) return false;
			// Condits {true,false,true} against current {true,false,false} fails at index 2.
			// curConditions must be at least as long as Condits.
			for (int i = 0; i < Condits.Length; i++)
				if (Condits[i] && !curConditions[i]) return false;
			return true;
		}

		public override string ToString()
		{
			return "Tut-" + Id + ":" + Text;
		}
	}
}
