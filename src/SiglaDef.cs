/*
 * Describes one sigla (a SIGLAS row with its STORAGE and ACCLEVEL flags) and, once bound to a
 * document, counts its items and decides whether one can be ordered. A static priority list,
 * filled once from the "Circulation.SiglasPriority" property, is shared by all instances and used
 * by Comparison for ordering. Every constructor call triggers the one-time load through Clear, so
 * Comparison is only usable after some SiglaDef has been created or LoadPriorList called. Load,
 * LoadByName or LoadList fill the identity fields first, then BindDoc fills the per-document
 * counts.
 */
using System.Collections.Generic;

namespace EvvoRix
{
	public class SiglaDef
	{
		/// <summary>
		/// Sigla ids in priority order; position in this list is the sort key used by Comparison.
		/// </summary>
		public static List<int> aPrior { get; set; }

		static object locker = new object();

		public int IDS;

		public string SHORTNAME;

		public bool STORAGE;

		public bool ACCLEVEL;



		public int DocId { get; set; }

		public int TotalItems { get; set; }

		public int HandItems { get; set; }

		public int FreeItems { get; set; }

		public int OrderItems { get; set; }

		public int ToOrderItems { get; set; }

		public bool ReadyToOrder { get; set; }

		public bool LastItem { get; set; }



		/// <summary>
		/// The lock plus null check builds the list only once; names that resolve to an id of 0 or
		/// less are skipped.
		/// </summary>
		public static void LoadPriorList()
		{
			lock (locker)
			{
				if (aPrior == null)
				{
					aPrior = new List<int>();
					foreach (var s in tt.ToList(tt.GetProp("Circulation.SiglasPriority", "", 0), ",", false, false))
					{
						var ids = GetIdByName(s);
						if (ids > 0)
							aPrior.Add(ids);
					}
				}
			}
		}


		/// <summary>
		/// Ids missing from the list get position 9999 and sort after listed ones; e.g. aPrior
		/// [5,3], ids1=3, ids2=8 gives 1-9999, so 3 comes first.
		/// </summary>
		public static int Comparison(int ids1, int ids2)
		{
			int pos1 = aPrior.IndexOf(ids1);
			if (pos1 < 0)
				pos1 = 9999;

			int pos2 = aPrior.IndexOf(ids2);
			if (pos2 < 0)
				pos2 = 9999;

			return pos1 - pos2;
		}


		public SiglaDef()
		{
			Clear();
		}


		/// <summary>
		/// With light set, the identity fields (IDS, SHORTNAME, flags) are kept and only the
		/// document counts are reset, which BindDoc relies on to keep IDS for its queries.
		/// </summary>
		public void Clear(bool light = false)
		{
			LoadPriorList();

			if (!light)
			{
				SHORTNAME = "";
				IDS = 0;
				STORAGE = false;
				ACCLEVEL = false;
			}

			DocId = 0;
			TotalItems = 0;
			HandItems = 0;
			FreeItems = 0;
			OrderItems = 0;
			ToOrderItems = 0;
			ReadyToOrder = false;
			LastItem = false;
		}


		public static int GetIdByName(string name)
		{
			return db.conn.GetInt($"SELECT ID FROM SIGLAS WHERE SHORTNAME={tt.ToSql(name)}");
		}


		public static string GetNameById(int ids)
		{
			return db.conn.GetString($"SELECT SHORTNAME FROM SIGLAS WHERE ID={ids}");
		}


		public bool Load(int ids)
		{
			// Resetting first makes a missing row leave IDS at 0, so the method returns false.
			Clear();
			string sql = $"SELECT ID AS IDS,SHORTNAME,STORAGE,ACCLEVEL FROM SIGLAS WHERE ID={ids}";
			db.conn.LoadRowToMembers(sql, this);
			return IDS > 0;
		}


		public static List<SiglaDef> LoadList(string cond)
		{
			List<SiglaDef> aRet = new List<SiglaDef>();
			QData qd = QData.Load($"SELECT ID AS IDS,SHORTNAME,STORAGE,ACCLEVEL FROM SIGLAS {cond}");
			foreach (var row in qd)
			{
				SiglaDef sd = new SiglaDef();
				row.ToMembers(sd);
				aRet.Add(sd);
			}
			return aRet;
		}


		public void BindDoc(int docId)
		{
			// Keeps IDS so the queries below filter by this sigla.
			Clear(true);

			TotalItems = db.conn.GetInt($"SELECT SUM(CNT) FROM INV WHERE DOC_ID={docId} AND SIGLA_ID={IDS}");
			// With no items, DocId stays 0 and every count stays 0.
			if (TotalItems == 0)
				return;
			DocId = docId;

			OrderItems = db.conn.GetInt($"SELECT count(*) FROM BOOKSTATES WHERE DOC_ID={docId} AND INV_ID IS NULL AND IDS={IDS} AND STATE IN (2,6,7,9)");
			HandItems = db.conn.GetInt($"SELECT count(*) FROM BOOKSTATES WHERE DOC_ID={docId} AND IDS={IDS} AND INV_ID IS NOT NULL AND STATE IN(4,5,7,9,10,12)");
			FreeItems = TotalItems - HandItems;

			if (ACCLEVEL)
			{
				ReadyToOrder = false;
				return;
			}

			int nOrdPermLevel = tt.ToInt(tt.GetProp("Circulation.OrderPermissionLevel", "3", -1));

			ToOrderItems = (nOrdPermLevel == 1) ? TotalItems : FreeItems;
			if (nOrdPermLevel == 3)
				ToOrderItems -= OrderItems;

			if (ToOrderItems <= 0)
				ReadyToOrder = false;

			if (ToOrderItems > 1)
				ReadyToOrder = true;

			// Exactly one orderable item sets LastItem and takes ReadyToOrder from the
			// "Circulation.HandOutLastItem" property.
			if (ToOrderItems == 1)
			{
				LastItem = true;
				ReadyToOrder = tt.ToBool(tt.GetProp("Circulation.HandOutLastItem", "1", 0));
			}
		}


		public bool LoadByName(string sname)
		{
			string sql = $"SELECT ID AS IDS,SHORTNAME,STORAGE,ACCLEVEL FROM SIGLAS WHERE SHORTNAME={tt.ToSql(sname)}";
			return db.conn.LoadRowToMembers(sql, this);
		}


		public static bool BookInStorage(int iInvId)
		{
			string sql = $"SELECT S.STORAGE FROM SIGLAS S, INV I WHERE I.SIGLA_ID=S.ID AND I.INV_ID={iInvId}";
			return db.conn.GetInt(sql) == 1;
		}


		private bool IsStorage(int iSiglaId)
		{
			return db.conn.GetInt($"SELECT STORAGE FROM SIGLAS WHERE ID={iSiglaId}") == 1;
		}
	}
}
