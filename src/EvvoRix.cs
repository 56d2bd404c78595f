/*
 * Looks up the ids of documents whose index term equals a value. The index table is found through
 * METAIDX by the subtag it covers, and an unknown subtag yields an empty list or 0.
 */
using System.Collections.Generic;

namespace EvvoRix {
	public static class EvvoRix {
		public static List<int> GetDocIdsBySubtag(string subtag, string value) {
			var list = new List<int>();
			string tname = GetTableNameBySubtag(subtag);

			if (tt.IsEmpty(tname)) {
				return list;
			}

			// Joins the term table to its X-suffixed companion on IDX_ID to reach DOC_ID, with ids
			// in ascending order.
			list = db.conn.GetIntList(string.Format(
				"SELECT x.DOC_ID FROM {0} a, {0}X x WHERE a.IDX_ID=x.IDX_ID AND a.TERM={1} ORDER BY x.DOC_ID",
				tname, tt.ToSql(value)
				));

			return list;
		}

		public static int GetDocIdBySubtag(string subtag, string value) {
			string tname = GetTableNameBySubtag(subtag);

			if (tt.IsEmpty(tname)) {
				return 0;
			}

			return db.conn.GetInt(string.Format(
				"SELECT x.DOC_ID FROM {0} a, {0}X x WHERE a.IDX_ID=x.IDX_ID AND a.TERM={1} ORDER BY x.DOC_ID",
				tname, tt.ToSql(value)
				));
		}

		public static string GetTableNameBySubtag(string subtag) {
			return tt.Div1(db.conn.GetString(string.Format("SELECT NAME FROM METAIDX WHERE TAGS={0}", tt.ToSql(subtag))), ".", false, false);
		}
	}
}
