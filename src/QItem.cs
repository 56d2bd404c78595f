/*
 * Holds one named field: a Key, a value and a type name string such as "Int32", "String",
 * "Double", "DBNull" or "Date". Dates are kept as OLE Automation doubles, so much of the code
 * decides by key name whether a double is a date, a price or a plain number. It does this from a
 * lowercase-letter-plus-underscore prefix (i_, d_, p_, t_) or from substrings such as DATE, PRICE,
 * COST and TIME. Norm and the Convert methods change Val and Type together. ToStr, AsText, ToSql
 * and ToVal render the value, while IsNull, IsOff and GetVal decide when it counts as empty.
 */
using System;

namespace EvvoRix
{
	public class QItem
	{
		public string Key {get; set;}
		public object Val {get; set;}
		public string Type {get; set;}
		
		
		public string Value
		{get{return Key + "=" + Val.ToString();}}
		
		public QItem()
		{
		}
		
		/// <summary>
		/// With a null type, the name comes from val's runtime type, so val must then be non-null.
		/// </summary>
		public QItem(string key, object val, string type)
		{
		  Key = key; Val = val; Type = type == null ? val.GetType().Name : type;
		}
		
		public QItem(string key, object val)
		{
		  Key = key; Val = val; Type = val.GetType().Name;
		}
		/// <summary>
		/// Type is passed explicitly, so a clone keeps a name like "Date" instead of recomputing it
		/// from the value.
		/// </summary>
		public QItem Clone()
		{
			return new QItem(Key, Val, Type);
		}
		
		public bool IsEmpty()
		{
		  return Key == null;
		}
		
		public bool IsNull()
		{
		  if(IsEmpty())
		   return true;
		   
		 // Empty when there is no key; when the value is null, DBNull or a string tt.IsOff judges
		 // off; or when it is a zero double under a date key, since OADate 0 serves as the empty
		 // date.
		 if(Val == null || Val.GetType().Name == "DBNull" || (Val is String && tt.IsOff(Val.ToString()))		      
		    || Val is Double && IsDateKey() && (double)Val == 0)
		   return true;
		  
		  return false; 
		}
		
		// Приведение к строке
		public string ToStr()
		{string res = IsNull() ? "" : Val.ToString();
		 // Date and price handling go by key name plus a double value: a double under "StartDate"
		 // prints through tt.ToStrDate, one under "UnitPrice" through tt.ToStr.
		 if (IsDate())
		   res = tt.ToStrDate((double)Val);
		 if (IsPrice())
		   res = tt.ToStr((double)Val, true, true);
		   
		 return res;
		}

		// Это представление для вывода значения в область редактирования Editor
		public override string ToString()
		{string val = ToStr();
		 // String values are quoted: Key Name with Val Bob gives "Name"="Bob", while Qty with 5
		 // gives "Qty"=5.
		 if (Val is String)
		 	val = "\"" + val + "\"";
		 return "\"" + Key + "\"=" + val;
		}

		
		// Определить тип поля по имени
		public string SmartType()
		{
			// Only Double items are refined. "date" is checked first, so a key like "PriceDate" is
			// reported as Date.
			if (Type != "Double")
				return Type;
			if (Key.ToLower().IndexOf("date") >= 0 )
				return "Date";
			if (Key.ToLower().IndexOf("price") >= 0 || Key.ToLower().IndexOf("cost") >= 0 || Key.ToLower().IndexOf("money") >= 0)
				return "Money";
			return Type;
		}

		// Привести к числу
		public bool ConvertToDouble(string stype = "Double")
		{
			if (this.IsEmpty())
				return false;
			  
			if (this.Val is Double)
				return true;
			 
			// Any non-double value goes through its string form, and Type is then taken from the
			// result's runtime type.
			Val = tt.ToDouble(Convert.ToString(Val));
			
			Type = this.Val.GetType().Name;
			return true;
		}
		
		// Привести к целому
		public bool ConvertToInt()
		{
			if (this.IsEmpty())
				return false;
			  
			if (this.Val is int)
				return true;
			 
			if (this.Val is String)
				Val = tt.ToInt((string)Val, 0);
			else
				Val = (int)tt.ToDouble(Convert.ToString(Val));
			
			Type = "Int32";
			return true;
		}

		// Привести значение к дате (почему только к этому типу)
		public bool ConvertToDate()
		{
			if (this.IsEmpty())
				return false;
			  
			// A double is taken to already hold an OADate.
			if (this.Val is Double)
				return true;
			 
			if (this.Val is String)
			{
				// Only date-like keys are parsed as dates; other strings are read as a number.
				if (IsDateKey())
				{DateTime	dt = tt.ParseDate((string)Val);
					Val = dt.ToOADate();
				}
				else
					Val = tt.ToDouble((string) Val);
			}
			else 
			{DateTime	dt = Val is DateTime ? (DateTime)Val : DateTime.MinValue;
				// Values that are neither DateTime nor string become DateTime.MinValue, which is
				// stored as 0, the empty date.
				Val= dt.ToOADate();
			}
			
			Type = Val.GetType().Name;
			return true;
		}

		// Выдать SQL -- строку значения поля запроса
		public string ToSql()
		{	if (this.Type == "DBNull")
				return "null";
			// An item typed "Date" that holds an empty date is written as SQL null instead of a
			// date literal.
			if (this.Type == "Date" 
			   && tt.IsEmpty(DateTime.FromOADate((double) Val)))
				return "null";
			  
			return tt.ToSql(Val);
		}
			
		
		/// <summary>
		/// A typed key looks like "i_Qty": a lowercase letter, an underscore and at least one more
		/// character. "I_Qty" and "i_" are not typed.
		/// </summary>
		public bool IsTypedKey()
		{	return Key.Length > 2 && char.IsLower(Key[0]) && Key[1] == '_';
		}

		public string ToKey()
		{if (!IsTypedKey())
				return Key;
		  
		  return Key.Substring(2);
		}
		
		// Привести ключ и тип данных к соглашению об именах: yyy_fieldname
		public void Norm(bool bSmart = false)
		{	if (IsTypedKey())
			{char p = Key[0];
				// The prefix is stripped first. i gives Int32, with unparsable text becoming 0; d
				// gives a date as an OADate double; p gives a double. Any other letter only loses
				// the prefix and keeps Val and Type. For example, "i_Qty" holding "12" becomes
				// "Qty" holding 12.
				Key = Key.Substring(2);
				switch (p) {
					case 'i':
						this.Type = "Int32";
						this.Val = tt.ToInt(Val.ToString(), 0);
						break;
					
					case 'd':
						this.Type = "Double";
						this.Val = tt.ParseDate(Val.ToString()).ToOADate();
						break;
						
					case 'p':
						this.Type = "Double";
						this.Val = tt.ToDouble(Val.ToString());
						break;
				}
				
			}
			else if (bSmart && Type == "String")
			{	if (tt.IsOff(Val.ToString()))
					return;
				
				// Without a prefix, bSmart guesses from the key. DATE or BIRTHDAY parse a date,
				// PRICE or COST go through tt.ToPrice, and keys like "INT2" (INT followed by a
				// digit) become integers. Off strings return earlier, unchanged.
				string	upkey = Key.ToUpper();
				if (upkey.IndexOf("DATE") >= 0 || upkey == "BIRTHDAY")
				{
					this.Type = "Double";
					this.Val = tt.ParseDate(Val.ToString()).ToOADate();
				} else if (upkey.IndexOf("PRICE") >= 0 || upkey.IndexOf("COST") >= 0)
				{
					this.Type = "Double";
					this.Val = tt.ToPrice((string) Val);
				} else if (tt.Starts(upkey, "INT") && upkey.Length > 3 && char.IsDigit(upkey[3]))
				{
					ConvertToInt();
				}
			}
		}

		// Представление поля -- для использования в запросах
		public string ToVal()		
		{	if  (!IsTypedKey())
				return ToSql();

			// Unlike Norm, the key keeps its prefix and only the SQL text is derived from it; a
			// DBNull type gives null for every prefix.
			if (Type == "DBNull")
				return "null";
			switch (Key[0]) {
				case 'i':
					return tt.ToInt(Val.ToString(), 0).ToString();
				
				case 'd':
					return tt.ToSqlDate(Val.ToString(), true);
				
				case 'p':
					return tt.ToSqlDouble(Val.ToString());
				
				default:
					return ToSql();
					
			}
		}

		// Изменить тип значения поля
		public void SetType(string stype)
		{
		  // Only String items change type. The names "Date", "Double", "Money", "RusMoney" and
		  // names beginning "int" are handled; any other name leaves the item as it is.
		  if(Type == "String")
		  {
		    if (stype == "Date") {ConvertToDate(); return;}
		    if (stype == "Double" || stype == "Money" || stype == "RusMoney") {ConvertToDouble(); return;}
		    if (tt.Starts(stype, "int")) {ConvertToInt(); return;}
		  }
		}
		
		/// <summary>
		/// Prefixed doubles use the letter: d gives date text, t gives date and time, p gives two
		/// decimals with a point separator (12.5 becomes "12.50"). Other letters use plain ToString
		/// and skip the name checks below; zero or MinValue dates show as "".
		/// </summary>
		public string AsText()
		{	if (Val == null)
				return "";
			if (Val is double) {
				char dkey;
				if (this.IsTypedKey ()) {
					dkey = Key [0];
					switch (dkey) {
						case 'd': 
							DateTime dd = DateTime.FromOADate ((double)Val);
							if (dd == DateTime.MinValue || dd.ToOADate () == 0)
								return "";
							return tt.ToStr (dd);
				
						case 't':
							dd = DateTime.FromOADate ((double)Val);
							if (dd == DateTime.MinValue || dd.ToOADate () == 0)
								return "";
							return dd.ToString ();
				
						case 'p': 
							double dv = (double)Val;
							return dv.ToString ("F2", System.Globalization.CultureInfo.CreateSpecificCulture ("en-US"));
				
						default:
							return Val.ToString();
					}
				}
				
				string upkey = Key.ToUpper ();
				// TIME is checked before DATE, so a key such as "DateTime" is shown with its time
				// part.
				if (upkey.IndexOf ("TIME") >= 0) {
					DateTime dd = DateTime.FromOADate ((double)Val);
					if (dd == DateTime.MinValue || dd.ToOADate () == 0)
						return "";
					return dd.ToString ();
				
				} else if (upkey.IndexOf ("DATE") >= 0) {
					DateTime dd = DateTime.FromOADate ((double)Val);
					if (dd == DateTime.MinValue || dd.ToOADate () == 0)
						return "";
					return tt.ToStr (dd);
				} else if (upkey.IndexOf ("PRICE") >= 0 || upkey.IndexOf ("COST") >= 0) {
					double dp = (double)Val;
					return dp.ToString ("F2", System.Globalization.CultureInfo.CreateSpecificCulture ("en-US"));
				}
			}
			return Val.ToString();
		}

		/// <summary>
		/// Off when the key is off, or the value is null, DBNull, an off string, or zero as an int,
		/// double or date.
		/// </summary>
		public bool IsOff()
		{
			if (tt.IsOff(Key) || Val == null)
				return true;
			if (Val is System.DBNull)
				return true;
			if (Val is string && tt.IsOff(Val.ToString()))
				return true;
			if  (Val is int && (int)Val == 0)
				return true;
			if (Val is DateTime)
				if  ((DateTime)Val == DateTime.MinValue || ((DateTime)Val).ToOADate() == 0)
					return true;
			if  (Val is double && (double)Val == 0)
				return true;
			return false;
		}
		
		/// <summary>
		/// Applies the same value tests as IsOff to a bare value, without a key; true means the
		/// value counts as empty.
		/// </summary>
		public static bool IsValid (object val)
		{
			if (val == null)
				return true;
			if (val is System.DBNull)
				return true;
			if (val is string && tt.IsOff(val.ToString()))
				return true;
			if  (val is int && (int)val == 0)
				return true;
			if (val is DateTime)
				if  ((DateTime)val == DateTime.MinValue || ((DateTime)val).ToOADate() == 0)
					return true;
			if  (val is double && (double)val == 0)
				return true;
			return false;
		}
		
		public bool IsOn()
		{	return !IsOff();
		}
		
		/// <summary>
		/// Maps DBNull, off strings and zero doubles under date keys to null; other zeros are
		/// returned as they are.
		/// </summary>
		public object GetVal()
		{
			if (Val is System.DBNull)
				return null;
			if (Val is string && tt.IsOff(Val.ToString()))
				return null;
			if  (Val is double && (double)Val == 0 && IsDateKey())
				return null;
			
			return Val;
		}
		
		/// <summary>
		/// IsDate and IsPrice also require a double value, while IsDateKey and IsPriceKey look at
		/// the key only. DATE is a case-insensitive substring; BIRTHDAY is matched through tt.Equ.
		/// </summary>
		public bool IsDate()
		{
			return Val is double && (Key.ToUpper().IndexOf("DATE") >= 0 || tt.Equ(Key, "BIRTHDAY"));
		}

		public bool IsPrice()
		{
			return Val is double && (Key.ToUpper().IndexOf("PRICE") >= 0 || Key.ToUpper().IndexOf("COST") >= 0);
		}
		
		public bool IsDateKey()
		{
			return Key.ToUpper().IndexOf("DATE") >= 0 || tt.Equ(Key, "BIRTHDAY");
		}
		public bool IsPriceKey()
		{
			return Key.ToUpper().IndexOf("PRICE") >= 0 || Key.ToUpper().IndexOf("COST") >= 0;
		}
	}
}
