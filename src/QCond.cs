namespace EvvoRix
{
	// Коды операций условия, в порядке массива QCond.sqlOp
	public enum qop {eq, gt, ge, lt, le, ne, starts, ends, contains, notnull, isnull, notstarts, notends, notcontains}

	// Коды связывания условий, в порядке массива QCond.sqlBind
	public enum qbind {none, bb, be, and, or, andnot}

	public class QCond
	{
		public string Name {get; set;}
		public qop Oper {get; set;}
		public object Val {get; set;}
		public qbind bind {get; set;}
		
		public string Table {get; set;}
		
		public string strVal
		{
			get{
			  // Сериализация значения в представление для SQL
			  if (Val is System.DateTime)
			    return tt.ToStr(((System.DateTime)Val).ToOADate(), false, true);
			  if (Val is int)
			  	return tt.ToSql((int)Val, 0);
			  if (Val is double)
			    return tt.ToStr((double)Val, false, true);
			  return tt.ToSql(Val?.ToString(), false, true);
			}
		}
		
		public bool bBind
		{// Значение операции позволяют использовать в качестве операции связывания условий запроса
			// Relies on the order of qbind: only and, or and andnot count as joining operations.
			// The bracket codes bb and be come before and, so they do not.
			get {return bind >= qbind.and;}
		}
		
		public bool bCond
		{// Запись представляет условие
			// A record is either a condition or a binding token, never both. Any bind other than
			// none makes it a token.
			get {return bind == qbind.none;}
		}
		
		public string sqlVal
		{
			get{if (Val is string)
				return tt.ToSql(Val.ToString(), true, true);
				return strVal;
			}
		}
		
		// Элементарное условие запроса
		public QCond(string name, object val, qop op = qop.eq)
		{
		  Name = name; Oper = op; Val = val;
		  Table = "";
		  // Operations whose sqlOp template has no '&' (notnull, isnull) take no value, so any
		  // value passed in is dropped. The index relies on qop and sqlOp being in the same order.
		  if (sqlOp[(int)op].IndexOf('&') < 0) // Операции без значения
		  	Val = null;
		}
		
		
		public bool IsEmpty()
		{	return string.IsNullOrEmpty(Name) && bind == qbind.none;
		}
		
		public QCond(string name, qop op, object val = null)
		{
			Name = name; Oper = op; Val = val;
			Table = "";
			if (sqlOp[(int)op].IndexOf('&') < 0) // Операции без значения
				Val = null;
		}
		
		public QCond(string name, string op, object val)
		{
			Name = name; Oper = GetOper(op); Val = val;
			Table = "";
			if (sqlOp[(int)Oper].IndexOf('&') < 0) // Операции без значения
		  		Val = null;
		}
		
		public QCond(qbind qb)
		{
			bind = qb;
			Table = "";
			// An empty Name with bind none makes IsEmpty true, which is what Empty returns.
			Name = "";
		}
		
		// Выдать четнокод операции по имени
		public static qop GetOper (string op)
		{int k = System.Array.IndexOf (System.Enum.GetNames (typeof(qop)), op);
			if (k < 0)
				throw new System.Exception ("QCond.GetOper Несуществующий код операции");
			
			return (qop)k;
		}
		
		// Выдать код операции связывания условий
		public static qbind GetBind (string bd)
		{int k = System.Array.IndexOf (System.Enum.GetNames (typeof(qbind)), bd);
			if (k < 0)
				throw new System.Exception ("QCond.GetBind: Несуществующая операции связывания условий поиска");
			
			return (qbind)k;
		}

		public QCond SetTable(string table)
		{Table = table; return this;}

		
		// Преобразовать запрос в случае полнотекного поиска
		public QCond ConvToDict()
		{	 if (tt.Starts(Name, "IDX"))
			{	this.Table = Name;
				// Names starting with IDX become the table, and the column becomes TERM.
				Name = "TERM";
			}
			return this;
		}
		
		public string SqlCond(string pref = "")
		{
			// A condition that needs a value but has none produces an empty string, so it drops
			// out instead of emitting "= " with nothing after it.
			if (Val == null && bind == qbind.none && sqlOp[(int)Oper].IndexOf('&') >= 0)
				return "";
			if (!string.IsNullOrEmpty(Table))
				pref = Table + ".";
			if  (bCond)
				return string.Format("{0}{1} {2}", pref, Name, QCond.sqlOp[(int)Oper].Replace("&val", sqlVal).Replace("&strval", strVal));
			else
				return string.Format(" {0} ", QCond.sqlBind[(int)bind]);
		}

		// Пустой блок запроса
		public static QCond Empty
		{get {return new QCond(qbind.none);}}
		
		// Это массивы формирования SQL-запроса
		// !!! Свойства кода операции в перечислении qop и в массиве sqlOp должны соответствовать
		// Здесь Знак & обозначает место вставки значения критерия SQL-запроса
		public static string[] sqlOp = new string[]
		{
			"= &val",
			"> &val",
			">= &val",
			"< &val",
			"<= &val",
			"<> &val",
			"LIKE N'&strval%'",
			"LIKE N'%&strval'",
			"LIKE N'%&strval%'",
			"IS NOT NULL",
			"IS NULL",
			"NOT LIKE N'&strval%'",
			"NOT LIKE N'%&strval'",
			"NOT LIKE N'%&strval%'",
		};
		
		public static string[] sqlBind = new string[]
		{
			"",
			"(",
			")",
			"AND",
			"OR",
			"AND NOT"
		};
	}
}
