/*
 * Holds a query as a flat list of QCond tokens: conditions, brackets, and AND, OR or AND NOT.
 * SqlCond joins each token's SQL in list order, so the list must already read as valid infix text.
 * Append keeps it that way by putting AND between adjacent conditions. Split breaks a list at its
 * top-level bind into a QBiQuery of left part, bind and right part. Sort columns are kept apart in
 * OrderBy and rendered by sqlOrderBy.
 */
using System.Collections.Generic;

using System.Text;


namespace EvvoRix
{
	// Направление сортировки, имя выводится в ORDER BY
	public enum qdir {asc, desc}

	public class QQuery : List <QCond>
    	{	public string Table {get; set;}
    		/// <summary>
    		/// Sort columns in the order they were added; the first entry is the primary key of the
    		/// sort.
    		/// </summary>
    		public List <KeyValuePair<string, qdir>> OrderBy {get; set;}
    		
    		public QQuery()
    		{
    		Table = "";
    		OrderBy = new List<KeyValuePair<string, qdir>> ();
    		}

    		public QQuery(List <QCond> qc) : this()
    		{	AddRange (qc);
    		}
    		
    		public static QQuery Set(string name, qop oper, object val)
    		{ 
    			return new QQuery().Append(name, oper, val);
    		}

    		public static QQuery Set(string name, object val, qop oper = qop.eq)
    		{ 
    			return new QQuery().Append(name, oper, val);
    		}

    		
    		public QQuery Append(string name, qop oper, object val)
    		{ 
    			return Append(new QCond(name, oper, val));
    		}

    		public QQuery Append(string name, object val, qop oper = qop.eq)
    		{ 
    			return Append(name, oper, val);
    		}
    		
    		public QQuery Append(qbind qb)
    		{Add(new QCond(qb)); return this;
    		}
    		
    		/// <summary>
    		/// Empty conditions are dropped, and so are conditions whose SQL is "" (a value
    		/// operation with a null value). An AND goes in after a preceding condition or closing
    		/// bracket, so appending A then B stores A, AND, B. Bind tokens added through
    		/// Append(qbind) get no automatic AND.
    		/// </summary>
    		public QQuery Append(QCond qc)
    		{
    			if (qc.IsEmpty() || qc.SqlCond() == "")
    				return this;
    			if (Count > 0) 
	    			if (this[Count-1].bCond || this[Count-1].bind == qbind.be)
	   					Append(qbind.and);
    			
    			Add(qc);
    			return this;
    		}
    		
    		// Добавить сортировку
    		public QQuery AppendOrderBy(string name, qdir dir = qdir.asc)
    		{
    			OrderBy.Add (new KeyValuePair<string,qdir> (name, dir));
    			return this;
    		}
    		
    		// Разделить запрос на состовляющие вместе с операцией связывания, если условие не элементарное
    		public QBiQuery Split()
    		{	if (Count < 3)
				return null;
		    	// The result is null unless the list splits into left part, bind and right part
		    	// with at least three tokens. A leading condition must be followed by AND, OR or
		    	// AND NOT; it becomes the left part, and everything after the bind becomes the
		    	// right part.
		    	QBiQuery res = new QBiQuery();
				if (this[0].bCond) {
					if (!this[1].bBind)
						return null;
					res.qq1.Add(this[0]);
					res.bind = this[1].bind;
					res.qq2.AddRange(this.GetRange(2, Count-2));
					return res;
				}
				
				// For a leading bracket, depth is tracked to find its match. For ( A AND B ) OR C,
				// the match is at index 4, the left part is A AND B, the bind is OR and the right
				// part is C. A match before index 4 encloses fewer than three tokens and gives
				// null.
				if (this[0].bind == qbind.bb) {

					int			i;
					int deep = 1;
					for (i = 1; i < Count; i++) {
						if (this[i].bind == qbind.bb)
							deep++; else {
							if (this[i].bind == qbind.be) {
								deep--;
								if (deep == 0) {

									if (i < 4)
										return null;
									// When the matching bracket is the last token, the whole list
									// is one group, so the outer brackets are stripped and the
									// inside is split instead.
									if (i + 1 == Count)
										return new QQuery(GetRange(1, Count-2)).Split();

									if (i + 2 >= Count)
										return null;
									if (!this[i + 1].bBind)
										return null;
									res.qq1.AddRange(GetRange(1, i - 1));
									res.bind = this[i + 1].bind;
									res.qq2.AddRange(GetRange(i + 2, Count - i - 2));
									return res;
								}
							}
						}
					}
				}
				return null;
			}
			
    		public string SqlCond(string pref = "")
    		{ 	// Конструирование условия запроса от заданного блока только для элеменатрных услови
				// бинарных операций, предполагающих два условия в левой и правой частях запроса
            	if (Count == 0)
                	return "";
				// The table prefix is passed to every token; a condition with its own Table uses
				// that one instead.
				string tpref = string.IsNullOrEmpty(Table) ? "" : Table + ".";
				StringBuilder buf = new StringBuilder();
				this.ForEach(qc=>{buf.Append(qc.SqlCond(tpref));}); 
				// A non-empty pref, such as WHERE, gets a separating space.
				if (tt.IsOn(pref)) pref += " "; 
	            return pref + buf.ToString();
    		}
			
    		/// <summary>
    		/// Produces text such as "ORDER BY Name asc, Code desc", with the direction taken from
    		/// the enum name; gives "" when there are no sort columns.
    		/// </summary>
    		public string sqlOrderBy()
    		{	if (OrderBy.Count == 0)
    				return "";
    			StringBuilder	buf = new StringBuilder();
    			foreach (var p in OrderBy) {
    				if (buf.Length > 0)
    					buf.Append (", ");
    				buf.AppendFormat ("{0} {1}", p.Key, p.Value.ToString ());

    			}
    			return "ORDER BY " + buf.ToString();
    		}
    	
			/// <summary>
			/// Wraps only lists of more than two tokens. The closing bracket goes through
			/// Append(qbind), so no AND is inserted before it.
			/// </summary>
			public QQuery ToBracket()
			{if (Count <= 2)
					return this;
				Insert(0, new QCond(qbind.bb));
				Append(qbind.be);
				return this;
			}
		}

	/// <summary>
	/// Holds the result of Split: left part, bind and right part.
	/// </summary>
	public class QBiQuery
	{
		public QQuery qq1 {get; set;}
		public qbind bind {get; set;}
		public QQuery qq2 {get; set;}
		
		public QBiQuery()
		{
			qq1 = new QQuery();
			qq2 = new QQuery();
		}
	}
}
