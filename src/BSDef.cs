/*
 * Holds one BOOKSTATES row in memory and writes it back. Load and LoadByCond read a row through
 * reflection-based property mapping. Update compares the object with an earlier copy, such as one
 * from Clone, and writes only the changed columns. Insert checks the required fields, builds the
 * column and value lists and stores the new identity in IDBS. Delete removes the row by IDBS and
 * can record the removal through MarcStat.
 */
using System;

namespace EvvoRix {
	// Состояние книги, BOOKSTATES.STATE
	public enum BS {
		/// <summary>
		/// NOTHING is the value after Clear. Insert rejects it, and Update writes STATE as its
		/// integer code.
		/// </summary>
		NOTHING = 0,
		ORDER = 2,
		ORDER_IN_STORAGE = 6,
		DELETED = 3
	}

	public class BSDef {
		public int IDBS { get; set; }
		public string RDR_ID { get; set; }
		public int INV_ID { get; set; }
		public int DOC_ID { get; set; }
		// состояние записи
		public BS STATE { get; set; }
		// представитель книги
		public int IDP { get; set; }
		// дата/time создания записи (дата/время каталогизирования, резервирования, возврата, заказа, выдачи)
		public DateTime CHSDATE { get; set; }
		// дата возврата
		public DateTime RETDATE { get; set; }
		// флаги
		public string FLAGS { get; set; }
		// СИГЛА подразделения, где данная публикация была получена (в случае выдачи книги или выполнения другого задания СИГЛА берется из запроса)
		public int IDS { get; set; }

		/// <summary>
		/// Gives a separate snapshot for Update to diff against later. Dates pass through tt.Clone.
		/// </summary>
		public BSDef Clone() {
			return new BSDef(this);
		}

		/// <summary>
		/// True when bstate equals any of args. With no args it is false.
		/// </summary>
		static public bool In(BS bstate, params BS[] args) {
			foreach (BS i in args) {
				if (i == bstate)
					return true;
			}
			return false;
		}

		public BSDef() {
			Clear();
		}


		public BSDef(BSDef bs) {
			IDBS = bs.IDBS;
			RDR_ID = bs.RDR_ID;
			INV_ID = bs.INV_ID;
			DOC_ID = bs.DOC_ID;
			STATE = bs.STATE;
			IDP = bs.IDP;
			CHSDATE = tt.Clone(bs.CHSDATE);
			RETDATE = tt.Clone(bs.RETDATE);
			FLAGS = bs.FLAGS;
			IDS = bs.IDS;
		}

		public void Clear() {
			IDP = IDS = DOC_ID = INV_ID = IDBS = 0;
			STATE = BS.NOTHING;
			CHSDATE = RETDATE = new DateTime(0);
			RDR_ID = FLAGS = "";
		}

		/// <summary>
		/// Never returns null. When no row matches, the result is a cleared object with IDBS 0.
		/// </summary>
		static public BSDef Load(int idbs) {
			string cond = string.Format("IDBS={0}", idbs);
			return LoadByCond(cond);
		}

		static public BSDef LoadByCond(string cond) {
			BSDef bs = new BSDef();
			string query = "SELECT IDBS,RDR_ID,INV_ID,DOC_ID,STATE,IDP,CHSDATE,RETDATE,FLAGS,IDS FROM BOOKSTATES WHERE ";
			query += cond;
			db.conn.LoadRowToProperties(query, bs);
			return bs;
		}

		/// <summary>
		/// The SET list holds only fields that differ from bsOld, and the WHERE clause uses this
		/// object's IDBS, not bsOld's. If only STATE moved from ORDER to DELETED, the query is
		/// "UPDATE BOOKSTATES SET STATE=3 WHERE IDBS=n". With no differences it returns true
		/// without touching the database. Otherwise it returns true only when a row was affected,
		/// because Exec gives -1 on error.
		/// </summary>
		public bool Update(BSDef bsOld) {
			string query = "UPDATE BOOKSTATES SET ";
			string where = string.Format(" WHERE IDBS={0}", IDBS);
			string sets = "";
			if (bsOld.RDR_ID != RDR_ID) {
				string t = string.Format("RDR_ID={0}", tt.ToSql(RDR_ID));
				sets = tt.MT(sets, t, ",");
			}
			if (bsOld.INV_ID != INV_ID) {
				string t = string.Format("INV_ID={0}", INV_ID);
				sets = tt.MT(sets, t, ",");
			}
			if (bsOld.DOC_ID != DOC_ID) {
				string t = string.Format("DOC_ID={0}", DOC_ID);
				sets = tt.MT(sets, t, ",");
			}
			if (bsOld.STATE != STATE) {
				string t = string.Format("STATE={0}", (int)STATE);
				sets = tt.MT(sets, t, ",");
			}
			if (bsOld.IDP != IDP) {
				string t = string.Format("IDP={0}", IDP);
				sets = tt.MT(sets, t, ",");
			}
			if (bsOld.CHSDATE != CHSDATE) {
				string t = string.Format("CHSDATE={0}", tt.ToSql(CHSDATE, false));
				sets = tt.MT(sets, t, ",");
			}
			if (bsOld.RETDATE != RETDATE) {
				string t = string.Format("RETDATE={0}", tt.ToSql(RETDATE, false));
				sets = tt.MT(sets, t, ",");
			}
			if (bsOld.FLAGS != FLAGS) {
				// An empty FLAGS is written as SQL null rather than as an empty string.
				string flags = tt.IsEmpty(FLAGS) ? "null" : tt.ToSql(FLAGS);
				string t = "FLAGS=" + flags;
				sets = tt.MT(sets, t, ",");
			}
			if (bsOld.IDS != IDS) {
				string t = string.Format("IDS={0}", IDS);
				sets = tt.MT(sets, t, ",");
			}
			if (string.IsNullOrEmpty(sets))
				return true;

			query = query + sets + where;
			return db.conn.Exec(query) > 0;
		}

		/// <summary>
		/// The guards reject an object that already has an IDBS, or that lacks a reader, IDP,
		/// DOC_ID, state or creation date. After them, the appends for those required columns
		/// always run, while INV_ID, RETDATE, FLAGS and IDS are included only when set.
		/// </summary>
		public bool Insert() {
			if (IDBS != 0)
				return false;
			if (tt.IsEmpty(RDR_ID))
				return false;
			if (IDP == 0)
				return false;
			if (DOC_ID == 0)
				return false;
			if (STATE == BS.NOTHING)
				return false;
			if (tt.IsEmpty(CHSDATE))
				return false;

			string cols = "";
			string vals = "";

			if (!tt.IsEmpty(RDR_ID)) {
				cols = "RDR_ID";
				vals = tt.ToSql(RDR_ID);
			}

			if (INV_ID > 0) {
				cols = tt.MT(cols, "INV_ID", ",");
				vals = tt.MT(vals, INV_ID.ToString(), ",");
			}

			if (DOC_ID > 0) {
				cols = tt.MT(cols, "DOC_ID", ",");
				vals = tt.MT(vals, DOC_ID.ToString(), ",");
			}

			if (STATE > BS.NOTHING) {
				cols = tt.MT(cols, "STATE", ",");
				vals = tt.MT(vals, ((int)STATE).ToString(), ",");
			}

			if (IDP > 0) {
				cols = tt.MT(cols, "IDP", ",");
				vals = tt.MT(vals, IDP.ToString(), ",");
			}

			if (!tt.IsEmpty(CHSDATE)) {
				cols = tt.MT(cols, "CHSDATE", ",");
				// Dates are stored as OLE Automation day numbers. LoadRowToProperties turns such
				// doubles back into DateTime with FromOADate.
				vals = tt.MT(vals, tt.ToStr(CHSDATE.ToOADate(), false, true), ",");
			}

			if (!tt.IsEmpty(RETDATE)) {
				cols = tt.MT(cols, "RETDATE", ",");
				vals = tt.MT(vals, tt.ToStr(RETDATE.ToOADate(), false, true), ",");
			}

			if (!tt.IsEmpty(FLAGS)) {
				cols = tt.MT(cols, "FLAGS", ",");
				vals = tt.MT(vals, tt.ToSql(FLAGS), ",");
			}

			if (IDS > 0) {
				cols = tt.MT(cols, "IDS", ",");
				vals = tt.MT(vals, IDS.ToString(), ",");
			}

			string query = string.Format("INSERT INTO BOOKSTATES ({0}) VALUES({1})", cols, vals);
			// db.Insert appends a scope_identity select, so IDBS receives the new key, or 0 when
			// the insert fails.
			IDBS = db.conn.Insert(query);
			return IDBS > 0;
		}

		/// <summary>
		/// Returns true only when exactly one row was removed. With putStat, STATE is set to
		/// DELETED for the duration of the MarcStat call so the record reads as a deletion, then
		/// restored, so the object keeps its original state.
		/// </summary>
		public bool Delete(bool putStat = false) {
			if (IDBS == 0)
				return false;
			string query = string.Format("DELETE FROM BOOKSTATES WHERE IDBS={0}", IDBS);
			int ires = db.conn.Exec(query);
			if (putStat && ires > 0) {
				MarcStat mStat = new MarcStat();
				BS state = this.STATE;
				this.STATE = BS.DELETED;
				mStat.BSLogout(this);
				this.STATE = state;
			}
			return ires == 1;
		}

		static public bool StateIn(BS state, params BS[] args) {
			foreach (BS item in args) {
				if (item == state)
					return true;
			}
			return false;
		}

		/// <summary>
		/// The state code is concatenated as an integer, and GetString gives "" when no STATES row
		/// matches.
		/// </summary>
		public string GetStateName(int state) {
			return db.conn.GetString("SELECT STNAME FROM STATES WHERE IDST=" + state);
		}

		public void Logout() {
			MarcStat mst = new MarcStat();
			mst.BSLogout(this);
		}


	} // BSDef
}
