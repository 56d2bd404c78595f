using System.Collections.Generic;
using System.Text;
namespace EvvoRix
{
	// For dicts we want a sorted list of the values.
	// So we need to load the doc, pull the fields, and then store it here.
	public class TermSet : SortedSet<string>
	{
		public MarcRecord Rec { get; set; }

		public TermSet(int docId)
		{
			this.Rec = MarcRecord.Load(docId);
		}

		public TermSet(MarcRecord rec)
		{
			this.Rec = rec;
		}

		public void LoadForDict(QRow qdict)
		{
			string type = qdict["TYPE"];
			// Types other than A and D add nothing, leaving the set empty.
			if (type == "A") LoadForDictA(qdict); 
			else if (type == "D") LoadForDictD(qdict);
		}

		/* LoadForDictD loads a type D dictionary, which are regular but use space among the tags. */
		public void LoadForDictD(QRow qdict)
		{
			StringBuilder sb = new StringBuilder();
			// Subfields are joined with "/" into a single term rather than added separately, so a
			// type D record adds one entry.
			foreach (string t in tt.ToList(qdict["TAGS"], " ,", true)) tt.Append(sb, Rec.GetSubTag(t), "/");
			// An empty record still yields one term, the " <null>" marker, so the dictionary never
			// gets an empty set.
			if (sb.Length == 0) this.Add(" <null>");
			else this.Add(sb.ToString());
		}

		/* LoadForDictA loads a type A dictionary.
		Splits each tag's content by SEPS if not empty.
		*/
		public void LoadForDictA(QRow qdict)
		{
			List<string> tags = Rec.GetAllSubTags(qdict["TAGS"]);

			string seps = qdict["SEPS"];
			foreach (string t in tags)
			{
				// With no SEPS each tag's content goes in whole; the set drops duplicates and
				// keeps the terms sorted.
				if (tt.IsEmpty(seps)) this.Add(t);
				else foreach (string t2 in tt.ToList(t, seps, true, true)) this.Add(t2);
			}
			// When no value was added, the " <null>" marker (leading space included) makes the set
			// non-empty, as in type D.
			if (this.Count == 0) this.Add(" <null>");
			return;
		}
	}
}
