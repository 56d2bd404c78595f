/*
 * Loads one BOOKPOINTS row into a BPDef by id or short name. Each Load builds a WHERE condition
 * and hands it to LoadBP, which clears the object and lets db.conn.LoadRowToProperties fill the
 * properties whose names match the selected columns. The static GetName and GetIDP use a temporary
 * instance and return a single value. SiglasToString and IsSiglaInBP query SIGLAS and POINTSIGLA
 * directly through db.conn.
 */
using System.Collections.Generic;

namespace EvvoRix {
	public class BPDef {
		public int IDP { get; set; }
		public string SHORTNAME { get; set; }
		public int STATUS { get; set; }
		public int BRANCH_ID { get; set; }
		public List<int> aIds { get; set; }
		public int m_docId { get; set; }

		public BPDef() {
			Clear();
		}

		public BPDef(int idp) {
			Load(idp);
		}

		public BPDef(string name) {
			Load(name);
		}

		public bool Load(int idp) {
			string cond = string.Format("idp={0}", idp);
			return LoadBP(cond);
		}

		public bool Load(string name) {
			string cond = string.Format("SHORTNAME={0}", tt.ToSql(name));
			return LoadBP(cond);
		}

		/// <summary>
		/// Clear runs first, so a missing row leaves IDP at 0 and the result is false. cond is
		/// appended as raw SQL, so string values must already be quoted, as Load(string) does
		/// through tt.ToSql.
		/// </summary>
		public bool LoadBP(string cond) {
			Clear();
			string query = "SELECT IDP,SHORTNAME,STATUS,BRANCH_ID FROM BOOKPOINTS WHERE " + cond;
			db.conn.LoadRowToProperties(query, this);
			return IDP > 0;
		}

		public void Clear() {
			IDP = STATUS = BRANCH_ID = 0;
			SHORTNAME = "";
			aIds = new List<int>();
		}

		public void LoadIds() {
			aIds = SysApi.GetIdsListForBp(IDP);
		}

		/// <summary>
		/// A condition is added only for an id above zero, and the two are joined with AND.
		/// GetString returns the first column of the first row, so one short name comes back, not a
		/// list of every match.
		/// </summary>
		public static string SiglasToString(int IDP, int docID) {
			string condP = "";
			string condD = "";
			string query = "SELECT SHORTNAME FROM SIGLAS";
			if (IDP > 0) {
				condP = string.Format("ID = ANY(SELECT IDS FROM POINTSIGLA WHERE IDP={0})", IDP);
			}

			if (docID > 0) {
				condD = string.Format("ID = ANY(SELECT SIGLA_ID FROM INV WHERE DOC_ID={0})", docID);
			}

			string cond = tt.MT(condP, condD, " AND ");
			query = tt.MT(query, cond, " WHERE ");
			return db.conn.GetString(query);
		}

		public static string GetName(int idp) {
			BPDef bp = new BPDef();
			bp.Load(idp);
			return bp.SHORTNAME;
		}

		public static int GetIDP(string name) {
			BPDef bp = new BPDef();
			bp.Load(name);
			return bp.IDP;
		}

		public const int bpReadingRoom = 1;

		/// <summary>
		/// A failed query counts as empty inside IsEmpty, so errors give false here.
		/// </summary>
		public static bool IsSiglaInBP(int ids, int idp) {
			string query = string.Format("SELECT IDPS FROM POINTSIGLA WHERE IDS={0} AND IDP={1}", ids, idp);
			return !db.conn.IsEmpty(query);
		}
	} // BPDef
}
