/*
 * Holds one database row or key/value set as an ordered list of QItem entries, each with a key, a
 * value and a type name. Rows are filled from the first record of a query (load), from two-column
 * query results (Load2), or from delimited strings, XML nodes or JSON. They are read back through
 * typed getters that go through AsObject(int) and give defaults such as 0, "" or false when a key
 * is missing. Set replaces the first entry whose key matches exactly, while Add always appends, so
 * duplicate keys can exist and lookups then see the first one. Outgoing paths build INSERT/UPDATE
 * text, JSON, URL parameters and HTML, or copy values into objects by reflection, with Table as
 * the default target table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace EvvoRix
{
	/// <summary>
	/// Inherits List&lt;QItem&gt;, so entry order is kept and list methods such as FindIndex,
	/// FindAll and ConvertAll act directly on the row's items.
	/// </summary>
	public class QRow : List<QItem>
	{
		/// <summary>
		/// Each named property maps to the key of the same name: reading a missing key gives 0 or
		/// "", and setting goes through Set, which replaces the existing entry or appends a new
		/// one.
		/// </summary>
		public int ID
		{
			get { return AsInt("ID"); }
			set { Set("ID", value); }
		}
		public string NAME
		{
			get { return AsString("NAME"); }
			set { Set("NAME", value); }
		}
		public string VAL
		{
			get { return AsString("VAL"); }
			set { Set("VAL", value); }
		}
		public string RDR_ID
		{
			get { return AsString("RDR_ID"); }
			set { Set("RDR_ID", value); }
		}
		public int DOC_ID
		{
			get { return AsInt("DOC_ID"); }
			set { Set("DOC_ID", value); }
		}
		public int INV_ID
		{
			get { return AsInt("INV_ID"); }
			set { Set("INV_ID", value); }
		}
		public int SIGLA_ID
		{
			get { return AsInt("SIGLA_ID"); }
			set { Set("SIGLA_ID", value); }
		}
		public int IDS
		{
			get { return AsInt("IDS"); }
			set { Set("IDS", value); }
		}
		public int IDP
		{
			get { return AsInt("IDP"); }
			set { Set("IDP", value); }
		}
		public int CID
		{
			get { return AsInt("CID"); }
			set { Set("CID", value); }
		}
		/// <summary>
		/// Used as the default table by GetInsertQuery and GetUpdateQuery when their table argument
		/// is "", and always by SaveWithID and SaveWithID2.
		/// </summary>
		public string Table { get; set; }

		public QRow(string table) { Table = table; }
		public QRow() { }
		public bool IsEmpty() { return (Count ==  0); }
		/// <summary>
		/// IsOn and IsOff match keys with tt.Equ, the key-based getters use tt.Comp, and IsExists
		/// and Set use ==, so these lookups do not necessarily agree on which key matches.
		/// </summary>
		public bool IsOn(string key) { return FindIndex(x => tt.Equ(x.Key, key)) >= 0; }
		public bool IsOff(string key) { return FindIndex(x => tt.Equ(x.Key, key)) < 0; }
		
		/// <summary>
		/// A null row counts as empty, so callers can test a row that might not have been loaded
		/// without checking for null first.
		/// </summary>
		public static bool IsEmpty(QRow qrow)
		{
			if (qrow == null)
				return true;

			return qrow.IsEmpty();
		}

		/// <summary>
		/// Reads go through AsString, so a missing key yields "" rather than an exception; writes
		/// go through Set, which stores a new QItem typed by the value's runtime type name.
		/// </summary>
		public string this[string param]
		{
			get
			{
				return AsString(param);
			}

			set
			{
				Set(param, value);
			}
		}

		public static QRow LoadFromString(string data, string sep = "|")
		{
			var list = tt.ToList(data, sep);
			return Load(list);
		}

		/// <summary>
		/// Each string goes through tt.Div with "=", and the two outputs become a "String" item;
		/// because Add appends without checking, a key given twice produces two entries and lookups
		/// return the first.
		/// </summary>
		public static QRow Load(List<string> list)
		{
			QRow qrow = new QRow();

			foreach (var str in list)
			{
				string pr, val;
				tt.Div(str, out pr, out val, "=");
				qrow.Add(pr, val);
			}

			return qrow;
		}

		public static QRow Load(string query, params object[] args)
		{
			return new QRow().load(query, args);
		}

		/// <summary>
		/// Only the first record is read; each column becomes an item named after the column and
		/// typed by the field's CLR type name (for example "Int32" or "DateTime"), which AsDateTime
		/// and others later branch on. Items are appended, so loading into a non-empty row can add
		/// duplicate keys. The lock on db.conn.lockObj covers both the read and Close; a null
		/// reader leaves the row unchanged.
		/// </summary>
		public QRow load(string query, params object[] args)
		{
			query = tt.ff(query, args);

			lock (db.conn.lockObj)
			{
				var dr = db.conn.rs(query);
				if (dr == null)
					return this;

				if (dr.Read())
				{
					for (int f = 0; f < dr.FieldCount; f++)
						Add(dr.GetName(f), dr[f], dr.GetFieldType(f).Name);
				}

				dr.Close();
				return this;
			}
		}

		/// <summary>
		/// Загружает пары ключ-значение: первое поле каждой строки запроса - ключ, второе - значение.
		/// </summary>
		public static QRow Load2(string query, params object[] args)
		{
			// Column 0 gives the key and column 1 the value, both converted with ToString, so
			// every item is a "String"; Set means a repeated key keeps the value from the last
			// record.
			query = tt.ff(query, args);
			QRow qr = new QRow();

			lock (db.conn.lockObj)
			{
				var reader = db.conn.rs(query);
				if (reader == null)
					return qr;

				try
				{
					while (reader.Read())
					{
						qr.Set(reader[0].ToString(), reader[1].ToString());
					}
				}
				catch (Exception ex)
				{
					tt.Logout(ex.Message, "QRow.Load", "", query);
				}
				finally
				{
					reader.Close();
				}

				return qr;
			}
		}

		/// <summary>
		/// The id is formatted as an integer, so Load(5, "T") produces "SELECT * FROM T WHERE
		/// ID=5". Table is then set so the returned row can be passed straight to the save methods.
		/// </summary>
		public static QRow Load(int id, string table, string col = "ID")
		{
			var sql = string.Format("SELECT * FROM {0} WHERE {1}={2}", table, col, id);
			QRow qr = Load(sql);
			qr.Table = table;
			return qr;
		}

		/// <summary>
		/// The new row is a separate list holding QItem.Clone results, so adding or removing
		/// entries on the copy leaves this row's list unchanged.
		/// </summary>
		public QRow Clone()
		{
			QRow qrow = new QRow();
			qrow.Table = this.Table;

			foreach (var qi in this)
			{
				qrow.Add(qi.Clone());
			}

			return qrow;
		}

		/// <summary>
		/// The type strings "String" and "Int32" match Type.Name values, which is what AddObject
		/// and Set store and what the getters compare against.
		/// </summary>
		public QItem Add(string str, string val)
		{
			return this.Add(str, val, "String");
		}

		public QItem Add(string str, int val)
		{
			return this.Add(str, val, "Int32");
		}

		public QItem Add(string str, object obj, string type)
		{
			QItem qitem = new QItem(str, obj, type);
			this.Add(qitem);
			return qitem;
		}

		/// <summary>
		/// The type comes from the value's runtime type name, with null stored as "DBNull"; unlike
		/// Set, this always appends.
		/// </summary>
		public QItem AddObject(string key, object obj)
		{
			string type = "DBNull";

			if (obj != null)
				type = obj.GetType().Name;

			QItem qitem = new QItem(key, obj, type);
			this.Add(qitem);
			return qitem;
		}

		/// <summary>
		/// A missing key returns a new empty QItem instead of null, so chained calls such as
		/// ConvertToInt do not throw, but changes to that placeholder never reach the row.
		/// </summary>
		public QItem AsItem(string key)
		{
			int i = FindIndex(x => tt.Comp(x.Key, key) == 0);

			if (i < 0 || i >= Count)
				return new QItem();

			return this[i];
		}

		public QItem AsItem(int index)
		{
			if (index < 0 || index >= Count)
				return new QItem();

			return this[index];
		}

		public int GetIndex(string key)
		{
			return FindIndex(x => tt.Comp(x.Key, key) == 0);
		}

		public object AsObject(string key)
		{
			int i = FindIndex(x => tt.Comp(x.Key, key) == 0);
			return AsObject(i);
		}

		public bool IsNull(int index)
		{
			object obj = AsObject(index);
			return (obj == null);
		}

		/// <summary>
		/// A missing key gives index -1, which AsObject turns into null, so both an absent key and
		/// a stored null report true.
		/// </summary>
		public bool IsNull(string key)
		{
			int i = FindIndex(x => tt.Equ(x.Key, key));
			return IsNull(i);
		}

		/// <summary>
		/// All typed getters rely on this bounds check: any index outside 0..Count-1, including -1
		/// from a failed lookup, yields null.
		/// </summary>
		public object AsObject(int index)
		{
			if (index < 0 || index >= Count)
				return null;

			return this[index].GetVal();
		}

		/// <summary>
		/// Conversion order: null gives 0, an int is returned directly, a bool maps true to 1 and
		/// false to 0, and anything else goes through tt.ToInt on its string form.
		/// </summary>
		public int AsInt(int index)
		{
			object value = AsObject(index);

			if (value == null)
				return 0;

			if (value is int)
				return (int)value;

			if (value is bool)
				return ((bool)value) ? 1 : 0;

			return tt.ToInt(value.ToString());
		}

		/// <summary>
		/// Anything that is not bool, int or string, such as a double, yields false, and a nonzero
		/// int yields true.
		/// </summary>
		public bool AsBool(int index)
		{
			object value = AsObject(index);

			if (value == null)
				return false;

			if (value is bool)
				return (bool)value;

			if (value is int)
				return ((int)value != 0);

			if (value is string)
				return tt.ToBool(value.ToString());

			return false;
		}

		public string AsString(int index)
		{
			if (AsObject(index) == null)
				return "";

			return this[index].ToStr();
		}

		/// <summary>
		/// The branches look at the item's stored Type string, not only the value: "String" items
		/// go through tt.ParseDate, "Double" items are read as an OLE Automation date, and any
		/// other type gives DateTime.MinValue.
		/// </summary>
		public DateTime AsDateTime(int index)
		{
			object obj = AsObject(index);

			if (obj == null)
				return DateTime.MinValue;

			if (obj is DateTime)
				return (DateTime)obj;

			if (this[index].Type == "String")
				return tt.ParseDate(this[index].Val.ToString());

			if (this[index].Type != "Double")
				return DateTime.MinValue;

			return DateTime.FromOADate((double)this[index].Val);
		}

		/// <summary>
		/// A missing or zero date gives "" unless bTodayDefault is set, in which case DateTime.Now
		/// is used with bTime and DateTime.Today without. With bTime the result is
		/// DateTime.ToString in the current culture; without it, tt.ToStr.
		/// </summary>
		public string AsDate(int index, bool bTime = false, bool bTodayDefault = false)
		{
			var dt = AsDateTime(index);

			if (dt == DateTime.MinValue || dt.ToOADate() == 0)
			{
				if (bTodayDefault)
				{
					dt = (bTime) ? DateTime.Now : DateTime.Today;
				}
				else
					return "";
			}

			if (!bTime)
				return tt.ToStr(dt);

			return dt.ToString();
		}

		/// <summary>
		/// Null, DBNull and any value &lt;= 0 give "0.00" when bZero and "" otherwise, so -5
		/// becomes "0.00". Doubles are used directly, strings go through tt.ToPrice and other types
		/// through AsDouble.
		/// </summary>
		public string AsPrice(int index, bool bZero = true)
		{
            var strEmpty = (bZero) ? "0.00" : "";
            object obj = AsObject(index);

			if (obj == null || obj is DBNull)
				return strEmpty;

			double value = 0;
			if (obj is double)
				value = (double)obj;

			else if (obj is string)
				value = tt.ToPrice((string)obj);

			else
				value = AsDouble(index);

			if (value <= 0)
				return strEmpty;

			return tt.ToStr(value, true, bZero);
		}

		public double AsDouble(int index)
		{
			double value = 0;
			object obj = AsObject(index);

			if (obj == null)
				return value;

			if (obj is double)
				return (double)obj;

			return tt.ToDouble(obj.ToString());
		}

		/// <summary>
		/// These key overloads take the first entry that tt.Comp matches; when none matches, the
		/// index is -1 and the int overload returns its default.
		/// </summary>
		public double AsDouble(string key)
		{
			return AsDouble(FindIndex(x => tt.Comp(x.Key, key) == 0));
		}
		public int AsInt(string key)
		{
			return AsInt(FindIndex(x => tt.Comp(x.Key, key) == 0));
		}
		public bool AsBool(string key)
		{
			return AsBool(FindIndex(x => tt.Comp(x.Key, key) == 0));
		}
		public string AsString(string key)
		{
			return AsString(FindIndex(x => tt.Comp(x.Key, key) == 0));
		}
		public DateTime AsDateTime(string key)
		{
			return AsDateTime(FindIndex(x => tt.Comp(x.Key, key) == 0));
		}
		public string AsDate(string key, bool bTime = false, bool bTodayDefault = false)
		{
			return AsDate(FindIndex(x => tt.Comp(x.Key, key) == 0), bTime, bTodayDefault);
		}
		public string AsPrice(string key, bool bZero = true)
		{
			return AsPrice(FindIndex(x => tt.Comp(x.Key, key) == 0), bZero);
		}

		/// <summary>
		/// For each public property, the row entry with the same name is looked up; a missing or
		/// null entry leaves the property unchanged. DateTime properties accept DateTime, an OLE
		/// Automation double or a string (an empty string is passed on as null), and Boolean
		/// properties accept bool or Int32, with nonzero meaning true. Int32 and Double properties
		/// are coerced through AsInt and AsDouble. String and enum properties receive the stored
		/// value as is, and properties of any other type are skipped.
		/// </summary>
		public void ToProperties(object obj)
		{
			PropertyInfo[] propertyInfos = obj.GetType().GetProperties();

			foreach (var property in propertyInfos)
			{
				if (obj == null)
					return;

				object value = AsObject(property.Name);
				if (value == null) continue;

				if (property.PropertyType.Name == "DateTime")
				{
					if (value.GetType().Name == "String")
					{
						if (string.IsNullOrEmpty((string)value))
							value = null;
						else
							value = tt.ParseDate((string)value);
					}

					else if (value.GetType().Name == "Double")
						value = DateTime.FromOADate((double)value);

					else if (value.GetType().Name != "DateTime")
						continue;

					property.SetValue(obj, value, null);
				}

				else if (property.PropertyType.Name == "Boolean")
				{
					if (value.GetType().Name.ToLower() == "int32")
					{
						int i = (int)value;
						value = (i == 0) ? false : true;
					}

					else if (value.GetType().Name.ToLower() != "boolean")
						continue;

					property.SetValue(obj, value, null);
				}

				else if (property.PropertyType.Name == "String"
					  || property.PropertyType.Name == "Int32"
					  || property.PropertyType.Name == "Double"
					  ||
					    property.PropertyType.IsEnum)
				{
					if (property.PropertyType.Name == "Int32" && !(value is int))
						value = AsInt(property.Name);
					else if (property.PropertyType.Name == "Double" && !(value is double))
						value = AsDouble(property.Name);
					property.SetValue(obj, value, null);
				}
			}
		}

		/// <summary>
		/// Works like ToProperties but on public fields. A non-DateTime value for a DateTime field
		/// is cast to double and read as an OLE Automation date. Boolean fields are set from Int32
		/// values, with nonzero meaning true, and fields of other types are left unchanged.
		/// </summary>
		public void ToMembers(object obj)
		{
			if (obj == null)
				return;

			FieldInfo[] fields = obj.GetType().GetFields();

			foreach (var field in fields)
			{
				object value = AsObject(field.Name);
				if (value == null)
					continue;

				if (field.FieldType.Name == "DateTime")
				{
					if (!(value is DateTime))
						value = DateTime.FromOADate((double)value);
					field.SetValue(obj, value);
				}

				else if (field.FieldType.Name == "Boolean")
				{
					if (value.GetType().Name.ToLower() == "int32")
					{
						int i = (int)value;
						bool b = (i == 0) ? false : true;
						field.SetValue(obj, b);
					}
				}


				else if (field.FieldType.Name == "String"
					  || field.FieldType.Name == "Int32"
					  || field.FieldType.Name == "Double")
				{
					if (field.FieldType.Name == "Int32" && !(value is int))
						value = AsInt(field.Name);
					else if (field.FieldType.Name == "Double" && !(value is double))
						value = AsDouble(field.Name);
					field.SetValue(obj, value);
				}
			}
		}

		/// <summary>
		/// T needs a public parameterless constructor for Activator.CreateInstance, and only public
		/// fields are filled, not properties.
		/// </summary>
		public T ToObject<T>()
		{
			T obj = (T)Activator.CreateInstance(typeof(T));
			ToMembers(obj);
			return obj;
		}

		/// <summary>
		/// Fields come from the static type T, not the runtime type of obj; each goes through Set,
		/// so existing keys are replaced and null fields are stored with type "DBNull".
		/// </summary>
		public void FromObject<T>(T obj)
		{
			FieldInfo[] fieldInfos = typeof(T).GetFields();

			foreach (var fi in fieldInfos)
				Set(fi.Name, fi.GetValue(obj));
		}

		/// <summary>
		/// An item is skipped when it is not in UpdatedColumns (exact-case IndexOf), when it is
		/// idCol and bStrId is false, or when qSrc holds an equal value. Before the comparison,
		/// strings for which tt.IsOff is true become null on both sides. Object.Equals compares
		/// boxed values including their type, so an Int32 5 and an Int64 5 count as different and
		/// the column is emitted.
		/// </summary>
		public string ToUpdateClause(string idCol = "", QRow qSrc = null, List<string> UpdatedColumns = null, bool bStrId = false)
		{
			List<string> list = new List<string>();

			foreach (var item in this)
			{
				if (UpdatedColumns != null && UpdatedColumns.IndexOf(item.Key) < 0)
					continue;

				if (item.Key == idCol && !bStrId)
					continue;

				if (qSrc != null && qSrc.IsOn(item.Key))
				{
					// Смотрим, отличаются ли значения
					var val1 = item.Val;
					var val2 = qSrc.AsObject(item.Key);

					if (val1 is string && tt.IsOff(val1.ToString())) val1 = null;
					if (val2 is string && tt.IsOff(val2.ToString())) val2 = null;

					if (Object.Equals(val1, val2))
						continue;
				}

				list.Add(string.Format("{0}={1}", item.Key, item.ToSql()));
			}

			return tt.ToStr(list, ", ");
		}

		/// <summary>
		/// Entries whose QItem.IsNull is true are left out, so the column list and value list stay
		/// the same length and follow row order.
		/// </summary>
		public string GetInsertQuery(string table = "")
		{
			if (table == "")
				table = Table;

			var qr = this.FindAll(x => !x.IsNull());
			var keys = qr.ConvertAll(x => x.Key);
			var vals = qr.ConvertAll(x => x.ToSql());

			var sql = string.Format("INSERT INTO {0}({1}) VALUES({2})",
				table, tt.ToStr(keys, ", "), tt.ToStr(vals, ", "));

			return sql;
		}

		/// <summary>
		/// The key value is read from qSrc when it is given, otherwise from this row, and with
		/// bStrId it is passed through tt.ToSql. An empty SET clause (nothing changed) makes the
		/// method return "" instead of a statement, so callers must check for that.
		/// </summary>
		public string GetUpdateQuery(string idCol, QRow qSrc = null,  List<string> UpdatedColumns = null, bool bStrId = false, string table = "")
		{
			if (table == "")
				table = Table;

			// понять, какое значение указывает на ключ.
			string id = (qSrc ?? this).AsString(idCol);
			if (bStrId) id = tt.ToSql(id, true, true);

			string update_str = ToUpdateClause(idCol, qSrc, UpdatedColumns, bStrId);

			if (tt.IsOff(update_str))
				return "";

			var sql = string.Format("UPDATE {0} SET {1} WHERE {2}={3}",
				table, update_str, idCol, id);

			return sql;
		}
	

		/// <summary>
		/// Values are emitted in row order without keys, so the result lines up with a column list
		/// built from the same row.
		/// </summary>
		public string ToSqlValueList()
		{
			StringBuilder sb = new StringBuilder();

			foreach (var item in this)
			{
				tt.Append(sb, item.ToSql(), ",");
			}

			return sb.ToString();
		}

		/// <summary>
		/// Only entries whose ToKey appears in the table's column list are saved. With id 0, idCol
		/// is dropped, the row is inserted, and a positive id returned by db.conn.Insert is written
		/// back with Set. Otherwise an UPDATE is built; the "ID=" prefix test removes the key
		/// column but not "IDS=...". The method returns -1 when Exec does not report a positive
		/// count.
		/// </summary>
		public int SaveWithID(string idCol = "ID")
		{
			int id = AsInt(idCol);
			List<string> clnInTbl = db.conn.GetTableColumns(Table);

			var qcopy = this.FindAll(x => clnInTbl.IndexOf(x.ToKey()) >= 0);
			
			if (id == 0)
			{
				qcopy = qcopy.FindAll(x => x.Key != idCol);

				var pkeys = qcopy.ConvertAll(x => x.ToKey());
				var pvals = qcopy.ConvertAll(x => x.ToVal());

				id = db.conn.Insert(string.Format("INSERT INTO {0}({1}) VALUES({2})",
					Table, tt.ToStr(pkeys, ", "), tt.ToStr(pvals, ", ")));

				if (id > 0)
				{
					Set(idCol, id);
				}

				return id;
			}

			var sets = qcopy.ConvertAll(x => x.ToKey() + "=" + x.ToVal());
			int i = sets.FindIndex(x => x.StartsWith(idCol + "="));
			if (i >= 0)
				sets.RemoveAt(i);

			if (Exec(string.Format("UPDATE {0} SET {1} WHERE {2}={3}",
					Table, tt.ToStr(sets, ", "), idCol, id) ) > 0 )
			{
				return id;
			}

			return -1;
		}

		/// <summary>
		/// Unlike SaveWithID, columns are not checked against the table. A new id is taken as
		/// MAX(idCol)+1 and stored in the row before the INSERT is built, so the key column is part
		/// of the insert. The id is returned without checking Exec's result.
		/// </summary>
		public int SaveWithID2(string idCol = "ID")
		{
			int id = AsInt(idCol);

			if (id == 0)
			{
				id = GetInt("SELECT MAX({0}) FROM {1}", idCol, Table) + 1;
				Set(idCol, id);

				var keys = ConvertAll(x => x.ToKey());
				var vals = ConvertAll(x => x.ToVal());

				db.conn.Exec(string.Format("INSERT INTO {0}({1}) VALUES({2})", Table,
					tt.ToStr(keys, ", "), tt.ToStr(vals,", ")));

				return id;
			}

			var list = ConvertAll(x => x.ToKey() + "=" + x.ToVal());
			int i = list.FindIndex(x => x.StartsWith(idCol + "="));
			if (i >= 0)
				list.RemoveAt(i);

			if (Exec(string.Format("UPDATE {0} SET {1} WHERE {2}={3}", Table, tt.ToStr(list, ", "),
				idCol, id)) > 0)
			{
				return id;
			}

			return -1;
		}

		public string ToJavaScriptObject()
		{
			if (IsEmpty())
				return "{}";

			List<string> pairs = new List<string>();
			foreach (var item in this)
			{
				// Backslashes are doubled before quotes are escaped, so the backslashes added for
				// quotes are not doubled again: a"b\ becomes a\"b\\. Every value is written as a
				// JSON string, whatever its type.
				pairs.Add(
					string.Format("\"{0}\":\"{1}\"", item.Key,
					item.ToStr().Replace(@"\", @"\\").Replace(@"""", @"\"""))
				);
			}
			
			return "{" + tt.ToStr(pairs, ", ") + "}";
		}

		/// <summary>
		/// Only the first entry with an exactly equal key is replaced, by the given QItem instance
		/// itself, so later duplicates remain and the caller's object is now shared with the row.
		/// </summary>
		public void Set(QItem qitem)
		{
			// есть ли такой уже в списке?
			int i = FindIndex(x => x.Key == qitem.Key);

			if (i >= 0)
				this[i] = qitem;
			else
				this.Add(qitem);
		}

		public void Set(QRow qrow)
		{
			qrow.ForEach(x => Set(x));
		}

		public virtual void Set(string key, object val, bool bIgnoreOff = false)
		{
			// если флаг, пустые значения не записываем
			if (bIgnoreOff && QItem.IsValid(val))
				return;

			// The type name is taken from the runtime type, with null stored as "DBNull", which
			// lets the getters and ToProperties branch on it later.
			string type = val == null ? "DBNull" : val.GetType().Name;
			Set(new QItem(key, val, type));
		}

		public QRow Append(string key, object val)
		{
			Set(key, val);
			return this;
		}

		/// <summary>
		/// With dup the other row's QItem instances are appended as is, keeping duplicates and
		/// sharing objects; otherwise each goes through Set and replaces the matching key.
		/// </summary>
		public void Join(QRow qrow, bool dup = false)
		{
			foreach (var it in qrow)
			{
				if (dup)
				{
					this.Add(it);
					continue;
				}

				Set(it);
			}
		}

		/// <summary>
		/// Only the first matching entry is removed; a missing key and a stored null value both
		/// return null.
		/// </summary>
		public object RemoveItem(string key)
		{
			int i = FindIndex(x => tt.Comp(x.Key, key) == 0);

			if (i >= 0)
			{
				var obj = this[i].Val;
				RemoveAt(i);
				return obj;
			}

			return null;
		}

		/// <summary>
		/// These static helpers pass the query and arguments through tt.ff and hand the result to
		/// the matching db.conn method; unlike load and Load2, they do not take db.conn.lockObj
		/// themselves.
		/// </summary>
		public static bool IsEmpty(string query, params object[] args)
		{
			query = tt.ff(query, args);
			return db.conn.IsEmpty(query);
		}

		public static string GetString(string query, params object[] args)
		{
			query = tt.ff(query, args);
			return db.conn.GetString(query);
		}

		public static int GetInt(string query, params object[] args)
		{
			query = tt.ff(query, args);
			return db.conn.GetInt(query);
		}

		public static int? GetIntOrNull(string query, params object[] args)
		{
			query = tt.ff(query, args);
			return db.conn.GetIntOrNull(query);
		}

		public static List<string> GetStringList(string query, params object[] args)
		{
			query = tt.ff(query, args);
			return db.conn.GetStringList(query);
		}

		public static List<int> GetIntList(string query, params object[] args)
		{
			query = tt.ff(query, args);
			return db.conn.GetIntList(query);
		}

		public static int Exec(string query, params object[] args)
		{
			query = tt.ff(query, args);
			return db.conn.Exec(query);
		}

		/// <summary>
		/// A DOC_ID of 0 or less gives an empty MarcRecord. When the row carries a non-null ITEM
		/// entry, the record is built from this row; otherwise it is loaded by DOC_ID.
		/// </summary>
		public MarcRecord GetRecord()
		{
			int id = AsInt("DOC_ID");

			if (id <= 0)
				return new MarcRecord();

			if (!this.IsNull("ITEM"))
			{
				return MarcRecord.Load(this);
			}
			else
			{
				return MarcRecord.Load(id);
			}
		}

		/// <summary>
		/// The record is always built from this row, without the DOC_ID and ITEM checks of
		/// GetRecord; bLight swaps the "&lt;br /&gt;" separator for a space.
		/// </summary>
		public string GetBiblio(bool bFull = true, bool bBold = true, bool bLight = false)
		{
			Biblio bib = new Biblio(MarcRecord.Load(this));
			string sdiv = bLight ? " " : "<br />";
			return bib.GetBiblio(bFull, bBold, "<b>", "</b>", sdiv);
		}

		public string ToHtmlTR()
		{
			if (IsEmpty()) return "";

			StringBuilder sb = new StringBuilder();
			foreach (var td in this)
			{
				// Each value is passed through EncodeHtmlData before it goes into a cell; keys are
				// not written, so column order follows the row's item order.
				sb.AppendFormat("<td>{0}</td>", td.ToStr().EncodeHtmlData());
			}

			return string.Format("<tr>{0}</tr>", sb);
		}

		public void SetType(string key, string stype)
		{
			int i = FindIndex(x => tt.Comp(x.Key, key) == 0);
			SetType(i, stype);
		}

		/// <summary>
		/// Out-of-range indexes, including -1 from a failed key lookup, and empty items are
		/// ignored, so a missing key is a no-op.
		/// </summary>
		public void SetType(int index, string stype)
		{
			if (index < 0 || index >= Count)
				return;

			QItem qi = this.AsItem(index);

			if (qi.IsEmpty())
				return;

			qi.SetType(stype);
		}
		
		public QRow Norm(bool bSmart = false)
		{
			foreach (var qi in this)
			{
				qi.Norm(bSmart);
			}

			return this;
		}

		/// <summary>
		/// The default is used both when the key is missing and when tt.IsOff is true for the
		/// stored text.
		/// </summary>
		public string AsText(string key, string defaultValue = "")
		{
			int ind = FindIndex(x => tt.Comp(x.Key, key) == 0);
			string str = AsText(ind);

			if (tt.IsOff(str))
				str = defaultValue;

			return str;
		}

		public string AsText(int index)
		{
			if (index < 0 || index >= Count)
				return "";

			return this[index].AsText();
		}

		/// <summary>
		/// The node text is added first under textTag, then the attributes in order. An attribute
		/// whose name equals textTag becomes a second entry, and key lookups return the text, which
		/// comes first.
		/// </summary>
		public static QRow LoadFromXmlNode(XmlNode node, string textTag = "InnerText")
		{
			QRow qrow = new QRow();

			if (node == null)
				return qrow;

			// Внутреннее значение, пихаем, обычно, в InnerText
			qrow.Add(textTag, node.InnerText);

			foreach (XmlAttribute attr in node.Attributes)
			{
				qrow.Add(attr.Name, attr.InnerText);
			}

			return qrow;
		}

		/// <summary>
		/// Only values whose runtime type is String are trimmed, in place on the existing items;
		/// the row is returned for chaining.
		/// </summary>
		public QRow Trim()
		{
			foreach (var it in this)
			{
				if (it.Val != null && it.Val.GetType().Name == "String")
					it.Val = it.Val.ToString().Trim();
			}

			return this;
		}

		/// <summary>
		/// Uses plain ==, so unlike the tt.Comp-based getters the match depends only on exact
		/// string equality.
		/// </summary>
		public bool IsExists(string key)
		{
			return (FindIndex(x => x.Key == key) >= 0);
		}

		/// <summary>
		/// Преобразует QRow в строку "qi.Key=qi.Val"
		/// </summary>
		/// <returns></returns>
		public string ToUrlParams()
		{
			// Values are URL-encoded but keys are not: a key q with value "a b" gives "q=a+b", and
			// pairs are joined with "&".
			return tt.ToStr(ConvertAll(qi => 
			     string.Format("{0}={1}", qi.Key, HttpUtility.UrlEncode(qi.Val.ToString()))), "&");
		}

		/// <summary>
		/// Values are converted to text with AsText, and with bIgnoreOff, items whose IsOn is false
		/// are left out. JObject.Add throws when two entries share a key.
		/// </summary>
		public JObject ToJObject(bool bIgnoreOff = true)
		{
			var jo = new JObject();

			foreach (var qi in this)
			{
				if (bIgnoreOff && !qi.IsOn())
					continue;

				jo.Add(qi.Key, qi.AsText());
			}

			return jo;
		}

		/// <summary>
		/// Unlike ToJObject, values keep their native JSON types through JToken.FromObject, and
		/// null becomes a JSON null.
		/// </summary>
		public JObject AsJObject(bool bIgnoreOff = true)
		{
			var jo = new JObject();

			foreach (var qi in this)
			{
				if (bIgnoreOff && !qi.IsOn())
					continue;

				jo.Add(qi.Key, qi.Val == null ? JValue.CreateNull() : JToken.FromObject(qi.Val));
			}

			return jo;
		}

		/// <summary>
		/// The indexer assignment means the last of several entries with the same key wins, whereas
		/// the row's getters return the first.
		/// </summary>
		public Dictionary<string, string> ToDictionary()
		{
			Dictionary<string, string> dict = new Dictionary<string, string>();

			foreach (var qi in this)
			{
				dict[qi.Key] = qi.AsText();
			}

			return dict;
		}

		/// <summary>
		/// Serialize and ToJson default bIgnoreOff to false, while ToJObject and AsJObject default
		/// it to true, so these wrappers include every entry unless asked otherwise.
		/// </summary>
		public string Serialize(bool bIgnoreOff = false)
		{
			return ToJObject(bIgnoreOff).ToString();
		}

		public string ToJson(bool bIgnoreOff = false)
		{
			return AsJObject(bIgnoreOff).ToString();
		}

		/// <summary>
		/// Every property becomes a "String" item through JToken.ToString, so nested objects or
		/// arrays are stored as their JSON text.
		/// </summary>
		public static QRow LoadFromJObject(JObject jo)
		{
			QRow qrow = new QRow();
			foreach (var jp in jo.Properties())
			{
				qrow.Add(jp.Name, jp.Value.ToString());
			}

			return qrow;
		}

		public static QRow LoadFromJson(string json)
		{
			return LoadFromJObject(JObject.Parse(json));
		}

		/// <summary>
		/// The key list is split on ","; keys that are not found reach AsItem's placeholder item,
		/// so they have no effect on the row.
		/// </summary>
		public QRow ConvertToInt(string keys)
		{
			tt.ToList(keys, ",").ForEach(x => AsItem(x).ConvertToInt());
			return this;
		}

		public QRow ConvertToDouble(string keys)
		{
			tt.ToList(keys, ",").ForEach(x => AsItem(x).ConvertToDouble("Double"));
			return this;
		}

		public QRow ConvertToDate(string keys)
		{
			tt.ToList(keys, ",").ForEach(x => AsItem(x).ConvertToDate());
			return this;
		}
	} // end of QRow
}
