/*
 * Holds query results as a list of QRow rows, loaded from SQL or XML or built by hand, and works
 * on them: search, sort, merge, totals, and rendering to JSON, JavaScript array literals, HTML
 * table parts and INSERT scripts. Sort stores the column and direction in SortItem and SortAsc,
 * and QComparer reads them, so the comparer depends on that state being set first. FindFast and
 * FindFastIndex binary-search and need rows already ordered by the searched column. GetRow and the
 * FindRow overloads scan every row and return an empty QRow instead of null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;
using System.Data.SqlClient;

using System.Xml.Linq;


namespace EvvoRix
{
	public class QData : List<QRow>
	{
		/// <summary>
		/// These are compared against QItem.Type and match the CLR type names that Load stores from
		/// GetFieldType. The typed FindRow overloads only find items whose Type is exactly such a
		/// name.
		/// </summary>
		public const string strType = "String";
		public const string intType = "Int32";
		
		/// <summary>
		/// Column name and direction read by QComparer; Sort sets both.
		/// </summary>
		public string SortItem { get; set; }
		public bool SortAsc { get; set; }
		
		public QData()
		{
		}
		
		public QData(List <QRow> qr)
		{	AddRange (qr);
		}

		/// <summary>
		/// Deep copy: each row is copied through QRow.Clone, so editing a row in the copy leaves
		/// this list's rows alone.
		/// </summary>
		public QData Clone()
		{
			QData res = new QData();
			res.SortAsc = SortAsc;
			res.SortItem = SortItem;
			foreach (QRow qr in this)
				res.Add(qr.Clone());
			return res;
		}
		
		/// <summary>
		/// Shallow copy: a new list holding the same QRow objects. Changing an item in a row shows
		/// through both lists; only adding or removing rows is independent.
		/// </summary>
		public QData CloneList()
		{
			QData res = new QData{SortAsc = SortAsc, SortItem = SortItem};
			res.AddRange(this);
			return res;
		}
		
		public static QData Load(string query, params object[] args)
		{

            // The query text is first combined with args through tt.ff, then run on the shared
            // db.conn.
            query = tt.ff(query, args);
			return Load(query, db.conn);
		}
		
			public static QData Load (string query, db conn)
			{
				

				// The lock on the connection's lockObj is held for the whole read, so two loads
				// through the same connection object cannot interleave their readers.
				lock (conn.lockObj) {
					QData res = new QData ();
					SqlDataReader	r = conn. rs (query);
					// When conn.rs yields no reader, the result is an empty list, just like a
					// query with no rows.
					if (r == null)
						return res;
						

					try {
						while (r.Read ()) {
							QRow	rw	= new QRow ();
							
							for (int i = 0; i < r.FieldCount; i++) {
								
								// Each column becomes an item keyed by the column name. It holds
								// the raw reader value, DBNull for SQL NULL, and the CLR type name
								// such as "Int32" or "String", which FindRow and QItem later
								// compare against.
								rw.Add (r.GetName (i), r [i], r.GetFieldType (i).Name);
								
							}

							
							res.Add (rw);
						}
					} catch (Exception x) {
						// Any failure while reading discards the rows already read, so callers get
						// either all rows or none; the error is logged together with the query
						// text.
						tt.Logout (x.Message, "QData.Load", "", query);
						res.Clear ();
					} finally {
						// Closing in finally releases the reader before the lock is left, on error
						// as well.
						r.Close ();
						
					}

					return res;
				}
			}

			
			public bool IsEmpty ()
			{	return Count == 0;
			}

			
        public QRow Append()
        {
           QRow res = new QRow();
           Add(res);
           return res;
        }

        public QRow Append(QRow qrow)
        {
           Add(qrow);
           return qrow;
        }

        public QRow Append(string key, string val)
        {
        	QRow	res = new QRow();
        	res.Add (key, val);
           	Add (res);
           	return res;
        }

        public QRow Append(string key, int val)
        {
        	QRow	res = new QRow();
        	res.Add (key, val);
           	Add (res);
           	return res;
        }

			public QData AddRow(QRow qr = null)
			{
				if (qr == null)
					qr = new QRow ();
				
				Add (qr);
				return this;
			}

			
		// Найти первый ряд данных, где колонка [name] равняется [val]
		public QRow GetRow(string key, string val)
		{	foreach(QRow qr in this)
			{	if (String.Compare(val, qr.AsString(key), StringComparison.OrdinalIgnoreCase) == 0)
					return qr;
			}
			// Matching is ordinal and case-insensitive on the column's string form. No match
			// yields an empty row, not null.
			return new QRow();
		}
		
		/// <summary>
		/// Builds a JSON array of objects in which every value is a string taken from QItem.ToStr.
		/// </summary>
		public string ToJsonArray()
		{
            if (this.IsEmpty())
                return "[]";
				
            StringBuilder res = new StringBuilder();
               
            res.Append("[");
        	for (int i = 0; i < this.Count; i++)
        	{
        		QRow qr     = this[i];
        		if(i > 0)
                    res.Append(",\r\n");
        		StringBuilder fld = new StringBuilder();
            	for (int j = 0; j < qr.Count; j++)
            	{
            		QItem qi = qr[j];
            		if (j > 0)
            			fld.Append(",");
             		// Backslashes are doubled before quotes are escaped; otherwise the backslash
             		// added before a quote would itself be doubled. For example, a"b\c becomes
             		// a\"b\\c. CR and LF are dropped, not escaped.
             		fld.AppendFormat("\"{0}\":\"{1}\"", qi.Key, qi.ToStr().Replace("\\", "\\\\").Replace("\"", "\\\"")
             		                 .Replace("\r", "").Replace("\n", ""));
            		
            	}
                res.Append("{" + fld.ToString() + "}");
        	}
 			
            res.Append("]");
			return res.ToString();
		}

		// 18.11.2020 -- формат Json со сведениями о типе полей
        public string Serialize()
        {
       		// Each row serialises itself with field type information through
       		// QRow.Serialize(false), and the rows are joined with ", ".
       		List <string> rows = this.ConvertAll (qr=>qr.Serialize(false));
            return "[" + tt.ToStr (rows, ", ") + "]";
        }
		

		/// <summary>
		/// Uses the same escaping as ToJsonArray but wraps the rows as a JavaScript "new
		/// Array(...);" statement. An empty list still returns "[]" rather than a statement.
		/// </summary>
		public string ToJavaScriptArray()
		{
            if (this.IsEmpty())
                return "[]";
				
            StringBuilder res = new StringBuilder();
            res.Append("new Array(\r\n");
 
        	for (int i = 0; i < this.Count; i++)
        	{
        		QRow qr     = this[i];
        		if(i > 0)
                    res.Append(",\r\n");
        		StringBuilder fld = new StringBuilder();
            	for (int j = 0; j < qr.Count; j++)
            	{
            		QItem qi = qr [j];
            		if (j > 0)
            			fld.Append (",");
           			fld.AppendFormat ("\"{0}\":\"{1}\"", qi.Key, qi.ToStr ().Replace ("\\", "\\\\").Replace ("\"", "\\\"")
           			                  .Replace ("\r", "").Replace ("\n", ""));
            		
           		}
            	res.Append("{" + fld.ToString() + "}");

        	}
 			
            res.Append("\r\n);");
            return res.ToString();
		}

		
		/// <summary>
		/// Works like ToJavaScriptArray, but keys are replaced by position: the first column
		/// becomes "c0", the second "c1", so readers must index by column order.
		/// </summary>
		public string ToJavaScriptArrayN()
		{
            if (this.IsEmpty())
                return "[]";
				
            StringBuilder res = new StringBuilder();
            res.Append("new Array(\r\n");
 
        	for (int i = 0; i < this.Count; i++)
        	{
        		QRow qr     = this[i];
        		if(i > 0)
                    res.Append(",\r\n");
        		StringBuilder fld = new StringBuilder();
            	for (int j = 0; j < qr.Count; j++)
            	{
            		QItem qi = qr [j];
            		if (j > 0)
            			fld.Append (",");
           			fld.AppendFormat ("\"{0}\":\"{1}\"", "c" + j.ToString (), qi.ToStr ().Replace ("\\", "\\\\")
						.Replace ("\"", "\\\"").Replace ("\r", "").Replace ("\n", ""));
            		
           		}
            	res.Append("{" + fld.ToString() + "}");

        	}
 			
            res.Append("\r\n);");
            return res.ToString();
		}
		
		
		/// <summary>
		/// Sets the state QComparer reads, then sorts in place. List.Sort is not stable, so rows
		/// that compare equal may change order.
		/// </summary>
		public void Sort(string sortItem, bool sortAsc = true)
		{
		 	SortItem = sortItem; SortAsc = sortAsc;
			base.Sort(QComparer);	
		}

		
		/// <summary>
		/// Nulls sort after values when ascending; the result is negated for descending, so they
		/// come first there. Values of different runtime types, and types other than String, Int32,
		/// Double and DateTime, compare as equal.
		/// </summary>
		public int QComparer(QRow qrow1, QRow qrow2)
		{	
			object o1 = qrow1.AsObject(SortItem);
			object o2 = qrow2.AsObject(SortItem);
			if (o1 == null && o2 == null)
				return 0;
			if (o1 == null)
				return 1;
			if (o2 == null)
				return -1;
			
			Type	type1 = o1.GetType();
			Type	type2 = o2.GetType();
			if (type1.Name != type2.Name)
				return 0;
			int res = 0;
			string t = type1.Name.ToLower();
			// Strings are lowered and compared with CompareTo, so "apple" and "Apple" are equal
			// and the order follows the current culture.
			if (t == "string") res = ((string) o1).ToLower().CompareTo(((string) o2).ToLower());
			else if (t == "int32") res = (int) o1 - (int) o2;
			else if (t == "double")
			{	double d = (double) o1 - (double) o2;
				// Only the sign of the difference is used, so 0.3 against 0.1 gives 1 instead of a
				// difference cut to 0.
				if (d > 0) res = 1; else if (d < 0) res = -1; else res = 0;
			}
			else if (t == "datetime") res = ((DateTime) o1).CompareTo((DateTime) o2);
			
			return SortAsc ? res : -res;
		}

		
		/// <summary>
		/// Binary search on the column's string form. Rows must already be in ascending order under
		/// tt.Comp for that column, or matches can be missed. Returns null when nothing is found,
		/// unlike FindRow.
		/// </summary>
		public QRow FindFast(string name, string val)
		{
			if (this.Count == 0)
			  return null;
			// A value below the first row or above the last cannot be present, so these two checks
			// end the search before the loop.
			if (tt.Comp (this [0].AsString (name), val) > 0)
			  return null;
			if (tt.Comp (this [Count - 1].AsString (name), val) < 0)
			  return null;

			int left = 0;
			int right = Count - 1;

			while (true) {
				if (left > right)
					return null;
				// The midpoint is taken as an offset from left, which keeps the sum within int
				// range.
				int mid = (right - left) / 2 + left;
				int result = tt.Comp (this [mid].AsString (name), val);
				if (result == 0)
					return this [mid];
				else if (result > 0)
					right = mid - 1;
				else
					left = mid + 1;
			}
		}
		
		/// <summary>
		/// Same search as FindFast, but returns the row index, or -1 when the value is absent.
		/// </summary>
		public int FindFastIndex(string name, string val)
		{
			if (this.Count == 0)
			  return -1;
			if (tt.Comp (this [0].AsString (name), val) > 0)
			  return -1;
			if (tt.Comp (this [Count - 1].AsString (name), val) < 0)
			  return -1;

			int left = 0;
			int right = Count - 1;

			while (true) {
				if (left > right)
					break;
				int mid = (right - left) / 2 + left;
				int result = tt.Comp (this [mid].AsString (name), val);
				if (result == 0)
					return mid;
				else if (result > 0)
					right = mid - 1;
				else
					left = mid + 1;
			}
			return -1;
		}
		

			/// <summary>
			/// Linear scan for the first row holding an item with this key, Type "Int32" and an
			/// equal int value. An item stored as Double is not matched. No match gives a new empty
			/// QRow.
			/// </summary>
			public QRow FindRow (string name, int val)
			{
				QRow	res = this.Find (qrow => qrow.Find (qitem => qitem.Type == intType && qitem.Key == name 
				                                    && qitem.Val is int && val == (int) qitem.Val) != null);
				if (res == null)
					res = new QRow ();
				return res;
			}

			
			/// <summary>
			/// Same as the int overload for items typed "Double", using exact equality of doubles.
			/// </summary>
			public QRow FindRow (string name, double val)
			{
				QRow	res = this.Find (qrow => qrow.Find (qitem => qitem.Type == "Double" && qitem.Key == name 
				                                    && qitem.Val is double && val == (double) qitem.Val) != null);
				if (res == null)
					res = new QRow ();
				return res;
			}


			/// <summary>
			/// Matches items typed "String" whose value is equal under tt.Comp.
			/// </summary>
			public QRow FindRow (string name, string val)
			{
				QRow	res = this.Find (qrow => qrow.Find (qitem => qitem.Type == strType && qitem.Key == name 
				                                    && qitem.Val is string && tt.Comp (val, (string) qitem.Val) == 0) != null);
				if (res == null)
					res = new QRow ();
				return res;
			}

			
			/// <summary>
			/// Matches on the key and on tt.ObjEqu of the value, without checking Type; Merge
			/// relies on this overload.
			/// </summary>
			public QRow FindRow (string name, object val)
			{
				QRow	res = this.Find (qrow => qrow.Find (qitem => qitem.Key == name 
				                                    && tt.ObjEqu (qitem.Val, val)) != null);
				if (res == null)
					res = new QRow ();
				return res;
			}

			/// <summary>
			/// Each element becomes one row: its text content under textTag first, then one item
			/// per attribute, keyed by local name. A null sequence gives an empty list.
			/// </summary>
			public static QData LoadFromXElements (IEnumerable <XElement> xelems, string textTag = "InnerText")
			{QData res = new QData();
				if (xelems == null)
				return res;
				
				foreach (XElement xe in xelems) {
					QRow qr = new QRow ();
					res.Add (qr);
					qr.Add (textTag, xe.Value);
					foreach (XAttribute xa in xe.Attributes())
						qr.Add (xa.Name.LocalName, xa.Value);
				}
				return res;
			}

		
		/// <summary>
		/// Loads every descendant with this element name from the path tt.XmlFilePath resolves from
		/// xmlFile and bMarcFolder. A null elemName returns an empty list without reading the file.
		/// </summary>
		public static QData LoadFromXFile(string xmlFile, string elemName, string textTag = "InnerText", bool bMarcFolder = true)
		{	QData res = new QData();
			if  (elemName == null)
				return res;
		    return LoadFromXElements(XDocument.Load(tt.XmlFilePath(xmlFile, bMarcFolder)).Descendants(elemName), textTag);
		}

		/// <summary>
		/// Builds only the thead and tbody content, without the table tag. Header names come from
		/// the first row's keys, so every row is expected to share its columns. An empty list gives
		/// "".
		/// </summary>
		public string ToHtmlTable()
		{
			if (this.IsEmpty())return "";
			
			StringBuilder buf = new StringBuilder();
			buf.Append("<thead><tr>");
			
			foreach(QItem qi in this[0])
				buf.AppendFormat("<th>{0}</th>", qi.Key);
			
			buf.Append("</tr></thead>");
			buf.Append("<tbody>");
			foreach(QRow qr in this)
				buf.Append(qr.ToHtmlTR());
			
			buf.Append("</tbody>");
			return buf.ToString();
		}

		public void SetType(string key, string stype)
		{
			if (this.IsEmpty())
				return;
			// The column index is found once in the first row and then applied by position to
			// every row, so all rows must share the same column order.
			SetType(this[0].FindIndex(x=>tt.Comp(x.Key, key) == 0), stype);
		}
		
		public void SetType(int index, string stype)
		{
			foreach(QRow qr in this)
				qr.SetType(index, stype);
		}

		public int iSum(string name)
		{int res = 0;
			foreach (QRow qr in this)
			  res += qr.AsInt(name);
			
			return res;
		}

		public double dSum(string name)
		{double res = 0;
			foreach (QRow qr in this)
			  res += qr.AsDouble(name);
			
			return res;
		}

		public void SaveWithId(string idCol = "ID")
		{
			foreach (QRow qr in this)
			  qr.SaveWithID(idCol);
		}
		
		/// <summary>
		/// Inserts an Int32 item at the front of each row; with the defaults, rows get 1, 2, 3 and
		/// so on.
		/// </summary>
		public QData Renumber(string col = "num", int from = 1)
		{
			foreach (QRow qr in this)
				qr.Insert (0, new QItem(col, from++, intType));
			return this;
		}
		
		/// <summary>
		/// Blanks any value equal, as a string, to the previous row's value, changing the items in
		/// place. For example, A, A, A, B, A becomes A, "", "", B, A. On data sorted by this
		/// column, this leaves one visible value per group.
		/// </summary>
		public QData Once(string name)
		{
			string val = "";
			
			foreach (QRow qr in this)
			{
				QItem qi = qr.AsItem(name);
				if (qi.Val.ToString() == val)
					qi.Val = "";
				else 
					val = qi.Val.ToString();
			}
			return this;
		}

		/// <summary>
		/// Builds an HTML-formatted script of one INSERT statement per row from
		/// QRow.GetInsertQuery, with lines separated by &lt;br /&gt;.
		/// </summary>
		public static string GetTableContentScript(string table, string colList = "", string identCol = "")
		{
		  List <string> fields = db.conn.GetTableColumns(table);
		  if (tt.IsOn(identCol))
		  	fields = new List<string>(fields.Where(x => x != identCol));
		  	
		  // The join keeps only columns also named in colList, in the table's own order, with
		  // names matched exactly. For example, columns A, B, C with colList "C,A" select A, C.
		  if (tt.IsOn(colList))
		  	fields = new List<string>(fields.Join(tt.ToList(colList, ","), col => col, ccol => ccol, (col,ccol)=>col));
		  // With no columns left, the query becomes SELECT top 0 * FROM table and returns no rows,
		  // so only the header line is produced.
		  if (fields.Count == 0)
		  	fields.Add("top 0 *");
		  
		  QData data = QData.Load("SELECT {0} FROM {1}", tt.ToStr(fields, ", "), table);
		  StringBuilder buf = new StringBuilder().AppendFormat("-- Скрипт для заполнения таблицы {0}<br />", table);
		  foreach(QRow qr in data)
		  	buf.AppendFormat("{0}<br />", qr.GetInsertQuery(table));
		  
		  return buf.ToString();
		}
		
		/// <summary>
		/// For each row of qd, looks here for a row with an equal key value. Unmatched rows are
		/// added as the same objects, not copies. Matched rows get qd's other items appended, with
		/// the key item skipped.
		/// </summary>
		public QData Merge(QData qd, string key)
		{
		  foreach(QRow qr in qd)
		  {
		   QRow res = this.FindRow(key, qr.AsObject(key));
		   if (res.IsEmpty())
		    this.Add(qr);
		   else 
		   	res.AddRange(qr.FindAll(x=>x.Key != key));
		  }
		  return this;
		}
		
		/// <summary>
		/// Each row is converted through QRow.ToObject&lt;T&gt;.
		/// </summary>
		public List <T> ToObjectList<T>()
		{List <T> res = new List<T>();
			foreach(QRow qr in this)
			  res.Add(qr.ToObject<T>());
			return res;
		}
		
		public List <Dictionary <string, string> > ToDictionary()
			{var res = this.ConvertAll(qr=>qr.ToDictionary());
			  return res;
			}
	}

}
