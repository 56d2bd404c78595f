using System;
using System.Collections.Generic;

namespace EvvoRix {
	/// <summary>
	/// One row per logged operation goes into MARCSTAT; fill OpCode and the str/int/date/Item
	/// slots, then call Logout.
	/// </summary>
	public class MarcStat {
		public delegate string GetUserFunc();
		public enum StatCode {
			OpCodeNull              = 0,
			InvOff                  = 1, // Списание экземпляра - note,num
			InvDel                  = 2, // Удаление экземпляра - inv_num, bn
			ReaderDel               = 3, // Удаление читателя - uid, name
			UserDel                 = 4, // Удаление пользователя - name

			DocCreate               = 6, // Создание документа - bn, ITEM=rec
			DocUpdate               = 7, // Редактирование документа - bn, ITEM=oldrec
			DocDelete               = 8, // Удаление документа - bn, ITEM=rec
			DocDeleteAll            = 9, // Удаление список документов - позиция, ITEM=список ID

			ReaderReg               = 10, // Регистрация читателя - uid, name, userid

			ProlongBook             = 12, // Продление книги - bn, inv_num, uid
			SetBookState            = 14, // Изменение состояния экземпляра - RDR_ID, DOC_ID, IDP, INV_ID, STATE, IDS, IDBS, RETDATE
			LoadMacroObject         = 15, // Загрузка объекта макрикона - STR3
			ReaderCreateUpdate      = 16, // Добавление или редактирование читателя = STR1, ITEM=флаг "=32" - исправление, ITEM=лог добавления читателя
			CreateElRes             = 17, // Создание электронного ресурса URL, имя файла, ITEM=документ
			AddBookPointToReader    = 902, // Изменение формулы в зоне 930 читателя - reader_id, bookpoint_id, reason, username
			InvVerification         = 903, // Добавление сверки инвентаря
			WebSearchStat           = 904, // Поиск в МегаПро Web
			CopyDocsToAnotherDb     = 905, // Копирование докуметов в другую БД
			CopyDocsFromAnotherDb   = 906, // Копирование докуметов из другой БД
			LoadDocsToDB            = 907, // Ввод данных в БД
			UnloadDocsFromDB        = 908, // Вывод данных из БД
		}

		/// <summary>
		/// Zero means nothing to log; Logout returns before writing when it is still zero.
		/// </summary>
		public int OpCode;

		public string str1;
		public string str2;
		public string str3;

		public int? int1, int2, int3, int4, int5, int6;
		public DateTime date1, date2;

		public string Item;

		List<string> aVals;
		const int NULL_INT = -3;

		public static GetUserFunc GetUser { get; set; }

        public MarcStat() {
			aVals = new List<string>();
			Clear();
		}

		public void Clear() {
			// Null ints are written as SQL null, so an unset slot leaves its column empty.
			int1 = int2 = int3 = int4 = int5 = int6 = null;
			OpCode = 0;
			str1 = str2 = str3 = Item = "";
			date1 = tt.Empty(date1); date2 = tt.Empty(date2);
		}

		/// <summary>
		/// Renders one value as an SQL literal: null, empty strings and empty dates become null,
		/// dates go out as OLE Automation numbers, strings pass through tt.ToSql.
		/// </summary>
		void Add(object obj) {
			if (obj == null) {
				aVals.Add("null");
				return;
			}
			var t = obj.GetType();
			if (t.Name == "DateTime") {
				var d = (DateTime) obj;
				if (tt.IsEmpty(d)) {
					aVals.Add("null");
				} else {
					aVals.Add(tt.ToStr(d.ToOADate(), false, true));
				}
				return;
			}
			if (t.Name == "String") {
				var s = obj.ToString();
				if (string.IsNullOrEmpty(s)) {
					aVals.Add("null");
				} else {
					aVals.Add(tt.ToSql(s));
				}
				return;
			}
			aVals.Add(obj.ToString());
		}

        /// <summary>
        /// An explicit user name wins; otherwise GetUser is asked, and "Web" is used when no
        /// callback is set.
        /// </summary>
        public void Logout(string usr = "") {
			aVals.Clear();
			string user = (tt.IsOn(usr) ? usr : GetUser == null ? "Web" : GetUser());
			var objs = new object[] {
					user, OpCode, DateTime.Now, str1, str2, str3,
					int1, int2, int3, int4, int5, int6,
					date1, date2, Item
				};
			// The list was already cleared above, so an early return leaves no stale values
			// behind.
			if (OpCode == 0) return;

			foreach (var obj in objs) {
				Add(obj);
			}

			string sql = string.Format(
				"INSERT INTO MARCSTAT(USERNAME,OPCODE,DATESTAT,STR1,STR2,STR3,INT1,INT2,INT3,INT4,INT5,INT6,DATE1,DATE2,ITEM) "
				+ "VALUES({0})"
				, tt.ToStr(aVals, ", ")
				);
			db.conn.Exec(sql);
		}

        /// <summary>
        /// Only positive ids and a non-empty return date are copied, so zero or unset values are
        /// stored as null.
        /// </summary>
        public void BSLogout(BSDef bs) {
			Clear();
			OpCode = (int) StatCode.SetBookState;
			this.str1 = bs.RDR_ID;
			if (bs.DOC_ID > 0) 	this.int1 = bs.DOC_ID;
			if (bs.IDP > 0) 	this.int2 = bs.IDP;
			if (bs.INV_ID > 0) 	this.int3 = bs.INV_ID;
			if (bs.STATE > BS.NOTHING) 	this.int4 = (int) bs.STATE;
			if (bs.IDS > 0) 	this.int5 = bs.IDS;
			if (bs.IDBS > 0) 	this.int6 = bs.IDBS;
			if (!tt.IsEmpty(bs.RETDATE)) this.date1 = tt.Clone(bs.RETDATE);
			this.Logout();
		}
	}
}
