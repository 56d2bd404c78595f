/*
 * Static query helpers that read readers, reader codes, book points, their siglas and staff,
 * returning raw rows or small typed objects built from them.
 */
using System.Collections.Generic;

namespace EvvoRix
{
	public class BookPoint
	{
		public int id { get; set; }
		public string Name { get; set; }
		public int Status { get; set; }
		public int BranchId { get; set; }
		public bool bReadingRoom => Status == BPDef.bpReadingRoom;
	}



	public static class SysApi
    {
		/// <summary>
		/// Returns a fragment meant to follow an existing WHERE clause; e.g. BranchCond(4, "R")
		/// gives "AND R.BRANCH_ID=4", and branchId 0 gives an empty string, so no branch filter is
		/// applied.
		/// </summary>
		public static string BranchCond(int branchId, string pref = "")
        {
			string branchPref = (pref == "") ? "" : (pref + ".");
			if (branchId != 0)
            {
				return $"AND {branchPref}BRANCH_ID={branchId}";
            }
			else
            {
				return "";
            }
        }

		public static QRow GetReader(string rdrId, int branchId = 0)
        {
            // BranchCond is called without a prefix, so BRANCH_ID refers to READERS directly.
            return QRow.Load("SELECT * FROM READERS WHERE RDR_ID={0} {1}", tt.ToSql(rdrId), BranchCond(branchId));
        }

        public static ReaderCode GetReaderCode(string name)
        {
			QRow row = QRow.Load("SELECT * FROM RDRCODE WHERE NAME={0}", tt.ToSql(name));
			return new ReaderCode
			{
				Name = row["NAME"],
				Title = row["TITLE"],
				MaxHand = row.AsInt("MAXHAND"),
				MaxOrder = row.AsInt("MAXORDER"),
				bDebt = row.AsBool("DEBT")
			};
        }

		public static BookPoint GetBookPoint(int id)
        {
			QRow row = QRow.Load("SELECT * FROM BOOKPOINTS WHERE IDP={0}", id);
			return new BookPoint { id = row.AsInt("IDP"), Name = row["SHORTNAME"], Status = row.AsInt("STATUS"), BranchId = row.AsInt("BRANCH_ID") };
        }

		public static List<int> GetIdsListForBp(int idp)
        {
			// Returns the sigla ids (IDS) linked to the book point idp in POINTSIGLA.
			return QRow.GetIntList("SELECT IDS FROM POINTSIGLA WHERE IDP={0}", idp);
        }

		public static QData GetUserList()
        {
			return QData.Load("SELECT * FROM STAFF ORDER BY [LOGIN]");
        }
    }
}
