/*
 * Holds one MARC field as an ordered list of subfields plus a three-character code and two
 * indicator characters, and converts it to and from a flat string in which each subfield follows a
 * unit-separator character. Setters and mutating methods raise a modified flag, which IsModify
 * combines with each subfield's own flag and ResetModify clears at both levels. Static helpers
 * classify tag strings by their digit patterns, and LinkTagToRec unpacks fields embedded in a
 * linking field into a separate record.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoRix {
	public class MarcTag : List<MarcSubtag> {
		private const char dSubTag = '\u001F';

		public int SortIndex { get; set; }

		/// <summary>
		/// Pads with two spaces and keeps the first two characters, so "1" becomes "1 " and ""
		/// becomes two blanks.
		/// </summary>
		public string Inds {
			get { return inds; }
			set {
				var str = value + "  ";
				inds = str.Substring(0, 2);
				modify = true;
			}
		}

		public string Ind1 {
			get { return inds.Substring(0, 1); }
			set {
				inds = value.Substring(0, 1) + inds.Substring(1, 1);
				modify = true;
			}
		}

		public string Ind2 {
			get { return inds.Substring(1, 1); }
			set {
				inds = inds.Substring(0, 1) + value.Substring(0, 1);
				modify = true;
			}
		}

		/// <summary>
		/// Keeps only the first three characters, so "200a" gives "200". Anything shorter than
		/// three characters gives an empty code, which IsNull then reports.
		/// </summary>
		public string Code {
			get { return code; }
			set {
				if (value.Length < 3)
					code = "";
				else
					code = value.Substring(0, 3);
				modify = true;
			}
		}

		private string inds;
		public bool modify;
		private string code;

		public MarcTag() {
			Code = "";
			inds = "  ";
			// Reset after the Code setter above has raised the flag, so a new tag starts out
			// unmodified.
			modify = false;
		}

		public MarcTag(string str)
			: this() {
			Parse(str);
		}

		/// <summary>
		/// Copies only the code and indicators; Clone adds the subfield copies afterwards.
		/// </summary>
		public MarcTag(MarcTag mt)
			: this() {
			Code = mt.Code;
			Inds = mt.Inds;
		}

		public bool IsEmpty() {
			return this.Count == 0;
		}

		public bool IsNull() {
			return tt.IsEmpty(this.Code);
		}

		public MarcSubtag GetMarcSubTag(char c) { return GetMarcSubTag(c.ToString()); }
		public MarcSubtag GetMarcSubTag(string c) {
			foreach (MarcSubtag mst in this) {
				if (mst.Code == c) {
					return mst;
				}
			}
			return null;
		}
		public string GetSubTag(string c) {
			foreach (MarcSubtag mst in this) {
				if (mst.Code == c) {
					return mst.Val;
				}
			}
			return "";
		}

		public string GetSubTag(char c) { return GetSubTag(c.ToString()); }

		/// <summary>
		/// With iSort 0, values come in field order for every subfield whose code's first character
		/// appears in codes. With 1 they are grouped in the order of codes, and with 2 each group
		/// is also sorted by code plus value. For codes "ba" and subfields a1, b2, a0 the three
		/// modes give 1,2,0 then 2,1,0 then 2,0,1.
		/// </summary>
		public List<string> GetSubTags(string codes, int iSort = 0) {
			if (iSort > 0) {
				var lst = new List<string>();
				foreach (char c in codes) {
					var items = FindAll(x => x.Code.FirstOrDefault() == c).ConvertAll(y => y.Item);
					if (iSort > 1) {
						items.Sort();
					}
					lst.AddRange(items.ConvertAll(x => x.Substring(1)));
				}
				return lst;
			}
			var lstr = new List<string>();
			foreach (var mst in this) {
				if (codes.IndexOf(mst.Code[0]) >= 0) {
					lstr.Add(mst.Val);
				}
			}
			return lstr;
		}

		public List<MarcSubtag> GetMarcSubTags(string codes) {
			var lst = new List<MarcSubtag>();
			foreach (MarcSubtag mst in this) {
				if (codes.IndexOf(mst.Code[0]) >= 0) {
					lst.Add(mst);
				}
			}
			return lst;
		}

		public string GetSubTags(string codes, string sep, int iSort = 0) { return tt.ToStr(GetSubTags(codes, iSort), sep); }

		/// <summary>
		/// Expects three code characters and two indicator characters, followed by subfields that
		/// each start with the separator. For "200", two blanks, a separator and "aTitle", Code is
		/// "200" and Inds are blanks. The loop starts at 6, finds no further separator and adds one
		/// subfield a with value Title.
		/// </summary>
		public void Parse(string str) {
			this.Clear();
			int ln = str.Length;
			if (ln < 3) {
				return;
			}
			this.Code = str;
			this.Inds = str.Substring(3);
			if (ln <= 6) {
				return;
			}

			// Newlines also count as subfield separators.
			str = str.Replace('\n', dSubTag);

			int pos = 6, end = 6;
			while (end < ln) {
				pos = str.IndexOf(dSubTag, end);
				if (pos == -1) {
					pos = ln;
				}
				Add(new MarcSubtag(str.Substring(end, pos - end)));
				end = pos + 1;
			}
		}

		public string Unparse() {
			string str = this.Code + this.Inds;
			foreach (var ms in this) {
				str += dSubTag + ms.Item;
			}

			return str;
		}

		public void Add(string scode, string sval, bool bIgnoreEmpty = false) {
			if (bIgnoreEmpty && tt.IsOff(sval)) {
				return;
			}
			Add(new MarcSubtag(scode, sval));
			modify = true;
		}
		public void Add(char scode, string sval, bool bIgnoreEmpty = false) {
			if (bIgnoreEmpty && tt.IsOff(sval)) {
				return;
			}
			Add(new MarcSubtag(scode.ToString(), sval));
			modify = true;
		}
		public void Add(string str) {
			Add(new MarcSubtag(str));
			modify = true;
		}
		/// <summary>
		/// Without bAll only the first match is removed; with bAll the loop repeats until FindIndex
		/// fails. The result tells whether anything was removed.
		/// </summary>
		public bool Remove(string scode, bool bAll = false) {
			bool bRet = false;
			do {
				int indx = this.FindIndex(x => x.Code == scode);
				if (indx < 0) {
					return bRet;
				}
				RemoveAt(indx);
				bRet = true;
				modify = true;
			} while (bAll);
			return bRet;
		}

		public bool Remove(char scode, bool bAll = false) { return Remove(scode.ToString(), bAll); }

		public MarcSubtag DeleteSubtag(string scode) {
			int nIndex = FindIndex(x => x.Code == scode);
			if (nIndex < 0) {
				return null;
			}
			var mst = this[nIndex];
			RemoveAt(nIndex);
			modify = true;
			return mst;
		}


		public string GetAndRemove(string scode) {
			for (int i = 0; i < this.Count; i++) {
				if (this[i].Code == scode) {
					string ret = this[i].Val;
					RemoveAt(i);
					modify = true;
					return ret;
				}
			}
			return null;
		}

		public string GetAndRemove(char scode) { return GetAndRemove(scode.ToString()); }

		/// <summary>
		/// An empty or null value removes the first subfield with that code. Otherwise the first
		/// match is updated through Set, which flags a change only when the value differs, and a
		/// code not yet present is appended.
		/// </summary>
		public void SetSubTag(string scode, string sval) {
			if (string.IsNullOrEmpty(sval)) {
				Remove(scode);
				return;
			}
			foreach (MarcSubtag mst in this) {
				if (mst.Code == scode) {
					mst.Set(sval);
					return;
				}
			}
			Add(scode, sval);
		}

		public void ClearTag() {
			Code = "";
			inds = "  ";
			modify = false;
			Clear();
		}

		public MarcSubtag GetAt(int nIndex) {
			return this[nIndex];
		}

		/// <summary>
		/// Without bStrong, longer strings such as "200a" pass because only the first three
		/// characters are tested.
		/// </summary>
		public static bool IsTag(string tag, bool bStrong = false) {
			if (bStrong) {           //строгая трктовка
				if (tag.Length != 3)
					return false;
			}
			return tag.Length >= 3
				&& Char.IsNumber(tag, 0)
				&& Char.IsNumber(tag, 1)
				&& Char.IsNumber(tag, 2)
				;
		}

		public static bool IsSubtag(string stag, bool bStrong = false) {
			if (bStrong) {           //строгая трктовка
				if (stag.Length != 4)
					return false;
			}
			return stag.Length >= 4
				&& Char.IsNumber(stag, 0)
				&& Char.IsNumber(stag, 1)
				&& Char.IsNumber(stag, 2)
				&& tt.IsSubtagCode(stag[3])
				;
		}

		public static bool IsSubtags(string str) {
			return str.All(x => Char.IsNumber(x) || Char.IsLower(x));
		}

		public static bool IsControlTag(string tag, bool bStrong = false) {
			if (bStrong && tag.Length != 3) {
				return false;
			}
			return tag.Length >= 3
				&& tag[0] == '0'
				&& tag[1] == '0'
				&& Char.IsNumber(tag, 2)
				;
		}

		public static bool IsDataTag(string tag, bool bStrong = false) {
			if (bStrong && tag.Length != 3) {
				return false;
			}

			return tag.Length >= 3
				&& MarcTag.IsTag(tag)
				&& !IsControlTag(tag)
				;
		}

		/// <summary>
		/// Outside MARC21 only, linking fields are the data tags 400 to 499.
		/// </summary>
		public static bool IsLinkTag(string tag, bool bStrong = false) {
			if (mf.MARC21)
				return false;
			if (!IsDataTag(tag, bStrong))
				return false;
			int tg = tt.ToInt(tag);
			return tg >= 400 && tg <= 499;
		}

		public static bool IsLinkSubTag(string tag) {
			if (mf.MARC21)
				return false;
			if (tag.Length != 7)
				return false;
			if (!IsLinkTag(tt.Left(tag, 3), true))
				return false;
			if (!IsSubtag(tag.Substring(3, 4), true))
				return false;

			return true;
		}

		public string ToStr(string code, string sep) {
			return tt.ToStr(GetSubTags(code), sep);
		}

		public bool Trim() {
			bool rt = false;
			foreach (var ms in this) {
				string val = ms.Val.Trim();
				if (val != ms.Val) {
					ms.Set(val);
					rt = true;
				}

			}
			return rt;
		}

		/// <summary>
		/// For a linking field the code is "4", five digits, then a digit or lowercase letter, such
		/// as "461200a" for tag 461 with subfield 200a. Otherwise it is the first four characters
		/// of a subfield reference.
		/// </summary>
		public static string GetSubTagCode(string stag, bool LinkingTag) {
			if (LinkingTag) {  // поле связи
				if (stag.Length >= 7
					&& stag[0] == '4'
					&& Char.IsNumber(stag[1])
					&& Char.IsNumber(stag[2])
					&& Char.IsNumber(stag[3])
					&& Char.IsNumber(stag[4])
					&& Char.IsNumber(stag[5])
					&& (Char.IsNumber(stag[6]) || Char.IsLower(stag[6]))
					) {
					return tt.Left(stag, 7);
				}
			} else {
				if (IsSubtag(stag)) {
					return tt.Left(stag, 4);
				}
			}
			return "";
		}

		/// <summary>
		/// Empty subfields are dropped first, then the rest are ordered by code followed by value.
		/// </summary>
		public void SortSubtags() {
			RemoveEmptySubtags();
			Sort((st1, st2) => st1.Item.CompareTo(st2.Item));
		}

		public void RemoveEmptySubtags() {
			for (int i = Count - 1; i >= 0; i--) {
				if (tt.IsEmpty(this[i].Val)) {
					RemoveAt(i);
					modify = true;
				}
			}
		}

		public MarcTag Clone() {
			var mt = new MarcTag(this);
			mt.AddRange(this.ConvertAll(x => x.Clone()));
			return mt;
		}

		/// <summary>
		/// Works on a deep copy, while FilterInternal trims this tag in place; an off list keeps
		/// every subfield.
		/// </summary>
		public MarcTag Filter(string subtags) {
			var mt = Clone();
			if (tt.IsOff(subtags)) return mt;
			mt.RemoveAll(x => subtags.IndexOf(x.Code) < 0);
			return mt;
		}

		public MarcTag FilterInternal(string subtags) {
			if (tt.IsOff(subtags)) return this;
			RemoveAll(x => subtags.IndexOf(x.Code) < 0);
			return this;
		}

		/// <summary>
		/// Each subfield 1 of at least four characters starts an embedded field whose tag is its
		/// first three characters. A control tag gets the rest as subfield 0, and other tags take
		/// indicators from positions 3 and 4, so "70001" gives tag 700 with indicators 0 and 1.
		/// Later subfields go into the latest embedded field, and any before the first subfield 1
		/// are dropped.
		/// </summary>
		public MarcRecord LinkTagToRec() {
			var rec = new MarcRecord();
			MarcTag dst = null;
			foreach (var ms in this) {
				if (ms.Val.Length >= 4 && ms.Code == "1") {
					string tag = tt.Left(ms.Val, 3);
					dst = new MarcTag(tag);
					rec.AddTag(dst);
					if (MarcTag.IsControlTag(tag)) {
						dst.Add("0", ms.Val.Substring(3));
					} else {
						dst.Ind1 = ms.Val.Substring(3, 1);
						if (ms.Val.Length > 4) {
							dst.Ind2 = ms.Val.Substring(4, 1);
						}
					}
				} else if (dst != null) {
					dst.Add(ms.Item);
				}
			}
			return rec;
		}

		public bool IsModify() {
			if (modify) return true;
			return Find(x => x.IsModify()) != null;
		}

		public void ResetModify() {
			modify = false;
			foreach (var mst in this) {
				mst.ResetModify();
			}
		}

		public override string ToString() { return tt.ToStr(this.ConvertAll(x => x.Code + x.Val), "\n"); }

		/// <summary>
		/// Unlike RemoveEmptySubtags, this tests with tt.IsOff and leaves the modified flag
		/// unchanged.
		/// </summary>
		public void Norm() {
			for (int i = Count - 1; i >= 0; i--) {
				if (tt.IsOff(this[i].Val))
					RemoveAt(i);
			}
		}
	}
}
