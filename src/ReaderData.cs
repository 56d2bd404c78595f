/*
 * Gives typed access to reader data. RdrCodeDef fills a reader category from one RDRCODE row
 * picked by a SQL condition, with defaults set first by Clear. ReaderData takes a row of reader
 * columns and exposes them as properties. It also looks up the reader's ReaderCode and counts the
 * reader's loans in BOOKSTATES, caching each count on first use. ReaderDef adds the RdrCodeDef
 * found through the reader's CODE and a list of accessible branch ids.
 */
using System;
using System.Collections.Generic;

namespace EvvoRix
{
	public class RdrCodeDef
    {
        public int ID;
        public string NAME;
        public string TITLE;
        public int MAXHAND;
        public int MAXORDER;
        public bool DEBT;
		
		public RdrCodeDef()
		{
			Clear();
		}

        /// <summary>
        /// Загружает читательскую категорию по условию
        /// </summary>
		public static RdrCodeDef LoadByCond(string cond)
		{
			RdrCodeDef rcd = new RdrCodeDef();
			// The condition goes into the query as it stands, so callers quote values themselves,
			// as LoadByName and LoadByRdrId do through tt.ToSql.
			string query = string.Format("SELECT {0} FROM RDRCODE WHERE {1}", tt.MembersToString(rcd), cond);
			db.conn.LoadRowToMembers(query, rcd);

			return rcd;
		}

		public static RdrCodeDef Load(int id)
		{
			return LoadByCond(string.Format("ID={0}", id));
		}

		public static RdrCodeDef LoadByName(string name)
		{
			return LoadByCond(string.Format("NAME={0}", tt.ToSql(name, true, true)));
		}


		public static RdrCodeDef LoadByRdrId(string rdrId)
		{
			// Picks the category whose NAME equals the CODE of the reader with this RDR_ID.
			return LoadByCond(string.Format("NAME IN(SELECT CODE FROM READERS WHERE RDR_ID = {0})", tt.ToSql(rdrId, true, true)));
		}

		/// <summary>
		/// Sets the limits to 30 and 30, sets DEBT to true and empties NAME and TITLE; ID is left
		/// as it is.
		/// </summary>
		public void Clear()
		{
			MAXHAND = 30;
			MAXORDER = 30;
			DEBT = true;
			NAME = "";
			TITLE = "";
		}
	}

	/// <summary>
	/// Хранит данные о читателе
	/// </summary>
	public class ReaderData : QRow
    {
		//caching
		int? debtCount = null;
		/// <summary>
		/// Each count is queried once per object and then reused; ResetDebt clears debtCount but
		/// not handCount.
		/// </summary>
		int? handCount = null;

		public int idr { get { return AsInt("ID"); } set { Set("ID", value); } }

		public string RdrId { get { return AsString("RDR_ID"); } set { Set("RDR_ID", value); } }
		public string Name { get { return AsString("NAME"); } set { Set("NAME", value); } }
		public int BranchId { get { return AsInt("BRANCH_ID"); } set { Set("BRANCH_ID", value); } }

		public string PinCode { get { return AsString("PINCODE"); } set { Set("PINCODE", value); } }
		
		public ReaderCode Code { get; set; }
		
		public List<int> IdpList { get; set; }
		public List<int> IdsList { get; set; }
         

		public ReaderData()
        {
			Code = new ReaderCode();
			// Both lists start with a single 0, here and in the QRow constructor alike.
			IdpList = new List<int>(); IdpList.Add(0);
			IdsList = new List<int>(); IdsList.Add(0);

			PinCode = "";
		}
		
		/// <summary>
		/// Chains to the QRow constructor with the row that SysApi.GetReader returns for the id.
		/// </summary>
		public ReaderData(string rdrId) : this(SysApi.GetReader(rdrId))
		{}
		
		public ReaderData(QRow qr)
		{
			AddRange(qr);
			Code = new ReaderCode();
			IdpList = new List<int> { 0 }; IdsList = new List<int> { 0 };

			// When tt.IsOff holds for RdrId, no category is looked up and Code stays an empty
			// ReaderCode.
			if (tt.IsOff(this.RdrId))
				return;

			var rc = SysApi.GetReaderCode(this["CODE"]);
			// A null from GetReaderCode is replaced, so Code is never null after construction.
			Code = rc ?? new ReaderCode();
		}

		public delegate string GetReaderNameFunc(string id);
		public static GetReaderNameFunc GetReaderName { get; set; }

		public int DebtCount
		{
			get
			{
				// Задолженности
				if (debtCount == null)
				{
					// Debts are loans in STATE 4 whose RETDATE is earlier than today.
					debtCount = QRow.GetInt("SELECT COUNT(*) FROM BOOKSTATES WHERE RDR_ID = {0} AND STATE = 4 AND RETDATE < {1}",
						   tt.ToSql(this.RdrId, true, true), tt.ToSql(DateTime.Today, false));
				}

				return (int)debtCount;
			}
		}

		private bool? debtor = null;

		public bool Debtor
		{
			get
			{
				if (debtor == null)
				{
					// Uses the default argument, so a category with bDebt false never makes a
					// debtor here.
					debtor = IsDebtor();
				}

				return (bool)debtor;
			}
		}
		public bool IsDebtor(bool bIgnoreForbidOnDebts = false)
		{
			// если долги не запрещают выдачу.
			if (!bIgnoreForbidOnDebts && this.Code.bDebt == false)
				return false;

			// With bIgnoreForbidOnDebts true, the category flag is skipped and any overdue loan
			// counts.
			return (DebtCount > 0) ? true : false;
		}

		public void ResetDebt()
		{
			debtCount = null;
			debtor = null;
		}

		public int HandCount
		{
			get
			{

				if (handCount != null)
				{
					return (int)handCount;
				}

				// Books on hand are every STATE 4 row of the reader, overdue or not.
				handCount = QRow.GetInt("SELECT COUNT(*) FROM BOOKSTATES WHERE RDR_ID={0} AND STATE=4", tt.ToSql(this.RdrId, true, true));
				return (int)handCount;
			}
		}

        /// <summary>
        /// Возвращает true, если у читателя запрет новой выдачи по задолженности
        /// </summary>
		public bool DenyOrder
		{
			get
			{
				// Debtor is already false when Code.bDebt is false, so this is true only when the
				// flag is set and DebtCount > 0.
				return (Debtor && Code.bDebt);
			}
		}

		public bool IsOn()
		{
			return tt.IsOn(this.RdrId);
		}
	}

	/// <summary>
	/// Читатель для заказа книг: категория и доступные филиалы
	/// </summary>
	public class ReaderDef : ReaderData
	{
		public RdrCodeDef Rdc { get; set; }
		public List<int> aBranch { get; set; }

		public ReaderDef(string rdrId) : base(rdrId)
		{
			// Rdc is a separate load from RDRCODE, matched through the reader's CODE and
			// independent of Code.
			Rdc = RdrCodeDef.LoadByRdrId(rdrId);
			aBranch = new List<int>();
			if (!IsOn())
				return;
			// An existing reader always gets branch 0; the reader's own branch is added only when
			// it is not 0.
			aBranch.Add(0);
			if (BranchId != 0)
				aBranch.Add(BranchId);
		}

		// Пункт доступен, если читатель есть и филиал пункта 0 или филиал читателя
		public static bool IsBPAccessibleForReader(string rdrId, int idp)
		{
			// The point counts as accessible when GetReader, given the point's BranchId, returns a
			// non-empty row.
			return !SysApi.GetReader(rdrId, SysApi.GetBookPoint(idp).BranchId).IsEmpty();
		}
	}

}
