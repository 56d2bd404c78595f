namespace EvvoRix {
	public class MarcSubtag {
		private string code;
		private string val;
		private bool modify;

		public string Code { get { return code; } set { code = value; modify = true; } }
		public string Val { get { return val; } set { val = value; modify = true; } }
		/// <summary>
		/// Setting Item splits the first character off as the code and the rest as the value, and
		/// marks the subfield modified.
		/// </summary>
		public string Item { get { return Code + Val; } set { if (value.Length>0) { code = value.Substring(0, 1); val = value.Substring(1); modify = true; } } }

		/// <summary>
		/// An empty string gives code " " and an empty value; otherwise the first character is the
		/// code and the rest the value.
		/// </summary>
		public MarcSubtag(string str) {
			code = " ";
			val = "";
			if (str.Length > 0) {
				code = str.Substring(0, 1);
				val = str.Substring(1);
			}
		}

		public MarcSubtag(string scode, string sval) {
			code = " ";
			if (scode.Length > 0)
				code = scode.Substring(0, 1);
			val = sval;
		}

		public override string ToString() {
			return Val;
		}

		public MarcSubtag Clone() {
			return new MarcSubtag(code, val);
		}

        /// <summary>
        /// Marks the subfield modified only when the value changes.
        /// </summary>
        public void Set(string val) {
			string old = this.Val;
			this.val = val;
			if (this.Val != old) {
				this.modify = true;
			}
		}

        public bool IsModify() { return modify; }
        public void ResetModify() { modify = false; }
	}
}
