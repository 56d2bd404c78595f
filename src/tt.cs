using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Xml;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml.Linq;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvvoRix
{
	static public class tt
	{
		/// <summary>
		/// Signature of the ErrOut sink; AddErrorMessage calls it while holding errLock, so a
		/// handler must not log back into this class from another thread and wait on it.
		/// </summary>
		public delegate void ErrMsgFunc(string msg);
		public delegate string MPPropFunc(string name, string dVal = "", int staffId = -1);

		/// <summary>
		/// Shared error log, oldest entry first. It stays null until the first AddErrorMessage, and
		/// both readers return an empty string while it is null.
		/// </summary>
		static public List<ErrorBlock> aErr = null;
		static readonly object errLock = new object();

		public const string deny			= "Отказано в доступе.";
		public const string errop			= "Произошла ошибка во время выполнения операции!";
		public const string sessionOver	= "Сессия закончилась!";
		public const string okop			= "Операция выполнена!";

		public static ErrMsgFunc ErrOut { get; set; }
		public static MPPropFunc GetProp { get; set; }


		/// <summary>
		/// Each read creates a new GUID as 32 hex digits with no hyphens or braces.
		/// </summary>
		static public string GUID { get { return Guid.NewGuid().ToString( "N" ); } }

		//---------------------Error block-----------------
		static public string GetLastErrorMessage( bool bFull = true )
		{
			string strOut = "";

			if( aErr == null )
				return strOut;

			if( aErr.Count > 0 )
			{
				ErrorBlock eo = aErr[ aErr.Count - 1 ];
				strOut = eo.Message;

				if( bFull )
				{
					strOut = MT( eo.Method, strOut, ": " );
					strOut = MT( strOut, eo.Query, "\r\nQuery=" );
					strOut = MT( strOut, eo.Note, "\r\nNote=" );
				}
			}
			return strOut;
		}

		static public void Logout( string msg, string method = "", string note = "", string query = "" )
		{
			// Always records the current time; the DateTime string passed here has no effect on
			// the stored entry.
			AddErrorMessage( msg, method, note, query, DateTime.Now.ToString() );
		}

		static public void AddErrorMessage( string msg, string method = "", string note = "", string query = "", string strDate = "" )
		{
			lock( errLock )
			{
				if( aErr == null )
					aErr = new List<ErrorBlock>();

				aErr.Add( new ErrorBlock()
				{
					Method = method,
					Message = msg,
					Note = note,
					Query = query,
					dt = DateTime.Now
				} );

				// The log is trimmed in batches rather than one entry at a time: the 301st entry
				// triggers removal of the oldest 100, which leaves 201.
				if( aErr.Count > 300 )
					aErr.RemoveRange( 0, 100 );

				// The callback receives the full form from GetLastErrorMessage, which is the entry
				// that was just added.
				if( ErrOut != null )
					ErrOut( GetLastErrorMessage() );
			}
		}


		/// <summary>
		/// Lists the entries newest first, separated by an HTML line break, so the result is meant
		/// for a page and not a console.
		/// </summary>
		static public string ErrToString()
		{
			string strOut = "";

			if( aErr == null )
				return strOut;

			string delim = "-----------<br />";
			for( int i = aErr.Count - 1; i >= 0; i -- )
			{
				if( strOut.Length > 0 )
					strOut += delim;

				strOut += aErr[ i ].ToString();
			}
			return strOut;
		}

		static public void ErrOutConsole( string msg )
		{
			Console.WriteLine( msg );
		}

		//-----------------Converter block-----------------
		static public string ToStr( this List<int> list, string sep = ", " )
		{
			string strOut = "";

			foreach( var n in list )
			{
				string s = n.ToString();
				if( strOut.Length > 0 )
					strOut += sep;

				strOut += s;
			}
			return strOut;
		}

		/// <summary>
		/// Returns dVal, "0" by default, when the list is empty, so an empty list still gives a
		/// value in place of an empty string.
		/// </summary>
		static public string ToIn( this List<int> list, string sep = ", ", string dVal = "0" )
		{
			string str = ToStr( list, sep );
			if( str.IsOff() )
				str = dVal;

			return str;
		}

		static public string ToStr( this List<string> list, string sep = ", " )
		{
			string strOut = "";

			foreach( var n in list )
			{
				if( strOut.Length > 0 )
					strOut += sep;

				strOut += n.ToString();
			}
			return strOut;
		}

		/// <summary>
		/// Each item becomes a quoted N'...' literal. The StringBuilder Append overload inserts ",
		/// " only between items, so ["a", "b'c"] gives "N'a', N'b''c'". An empty item becomes null,
		/// and an empty list returns strDef.
		/// </summary>
		static public string ToIN( this List<string> list, string strDef = "" )
		{
			StringBuilder sb = new StringBuilder();
			foreach( var s in list )
				sb.Append( s.ToSql( true ), ", " );


			string strOut = sb.ToString();
			if( IsEmpty( strOut ) )
				return strDef;

			return strOut;
		}

		/// <summary>
		/// Looks for entries of the form name=value and returns the text after the first '=' of the
		/// first match, or "" when none matches.
		/// </summary>
		static public string PropValue( this List<string> list, string name )
		{
			string s = list.Find( x => x.StartsWith( name + "=" ) );
			if( string.IsNullOrEmpty( s ) )
				return "";

			return s.Substring( name.Length + 1 );
		}

		/// <summary>
		/// Only the leading run of digits is used: "12abc" gives 12, while "abc" or "-5" give
		/// defVal because the first character is not a digit. A digit run that overflows Int32
		/// makes Convert throw; the error is logged and defVal is returned.
		/// </summary>
		static public int ToInt( this string str, int defVal = 0 )
		{
			if( string.IsNullOrEmpty( str ) )
				return defVal;

			string s = str;
			for( int i = 0; i < str.Length; ++ i )
				if( !Char.IsDigit( s[i] ) )
				{
					if( i == 0 )
						return defVal;

					s = s.Substring( 0, i );
					break;
				}

			try
			{
				return Convert.ToInt32( s );
			}
			catch( Exception ex )
			{
				Logout( ex.Message );
				return defVal;
			}
		}

		static public int ToInteger( this string str )
		{
			int res = 0;
			// A failed TryParse leaves res at 0, so any text that is not a whole integer gives 0.
			int.TryParse( str, out res );
			return res;
		}

		/// <summary>
		/// Comparison is done on the lowercased text. Any word not in either set, for example
		/// "maybe", returns defVal and not false.
		/// </summary>
		static public bool ToBool( this string str, bool defVal = false )
		{
			if( string.IsNullOrEmpty( str ) )
				return defVal;

			string s = str.ToLower();
			if( s == "true" || s == "yes" || s == "on" || s == "1" || s == "да" )
				return true;

			if( s == "false" || s == "no" || s == "off" || s == "0" || s == "нет" )
				return false;

			return defVal;
		}

		static public bool ToBool( this int val )
		{
			return ( val != 0 );
		}

		static public int ToInt( this bool b ) { return Convert.ToInt32( b ); }

		static public string toStr( this bool b )
		{
			return ( b ? "true" : "false" );
		}

		static public string toJStr( this bool b )
		{
			// False maps to an empty string, not "0".
			return ( b ? "1" : "" );
		}

		static public char ToChar( this string str, char defVal = ' ' )
		{
			if( !string.IsNullOrEmpty( str ) )
				return str[ 0 ];

			return defVal;
		}

		static public int DefVal( this int i, int dv )
		{
			// Treats zero and negatives as unset: 0.DefVal(10) gives 10, while 5.DefVal(10) gives
			// 5.
			return ( i <= 0 ? dv : i );
		}

		/// <summary>
		/// Chooses the literal form by runtime type name. Null and DBNull give null, strings are
		/// quoted through ToSql(string), doubles use the en-US "G" format with zero kept as "0",
		/// dates become OLE Automation numbers, and any other type uses its own ToString.
		/// </summary>
		static public string ToSql( object obj )
		{
			if( obj == null )
				return "null";

			Type t = obj.GetType();
			if( t.Name == "DBNull" )
				return "null";

			if( t.Name == "String" )
				return ( (string) obj ).ToSql();

			if( t.Name == "Double" )
				return ( (double)obj ).ToStr(false, true);

			if( t.Name == "DateTime" )
				return ( (DateTime)obj ).ToSql();

			return obj.ToString();
		}

		/// <summary>
		/// Writes the date as an OLE Automation day count with a fraction for the time, so noon on
		/// any day ends in .5. An empty date gives null, or today's number when bToday is set.
		/// Dates that cannot be converted also give null.
		/// </summary>
		static public string ToSql( this DateTime dt, bool bToday = false )
		{
			try
			{
				if( dt.IsEmpty() )
					return ( bToday ? DateTime.Today.ToOADate().ToStr( false, true ) : "null" );

				return dt.ToOADate().ToStr( false, true );
			}
			catch( Exception )
			{
				return "null";
			}
		}

	public static string ToStr( this double d, bool bPrice = false, bool bZero = true )
	{
		if( d == 0.0 && !bZero )
			return "";

		// F2 always shows two decimals, so 3.5 gives "3.50"; G gives the shortest form, "3.5". The
		// en-US culture keeps a dot as the decimal mark on every machine.
		string F = bPrice ? "F2" : "G";
		return d.ToString( F, CultureInfo.CreateSpecificCulture( "en-US" ) );
	}

	static public string ToRusPrice( this double d )
	{
		// Works only on the F2 text: 12.5 gives "12.50", and replacing the dot gives "12 руб. 50
		// коп.".
		return d.ToStr( true ).Replace( ".", " руб. " ) + " коп.";
	}

		static public string ToStr( this DateTime dt )
		{
			try
			{
				// MinValue, along with any date whose OLE Automation value is not positive, is
				// shown as an empty string. If the conversion throws, the result is also empty.
				if( dt != DateTime.MinValue && dt.ToOADate() > 0.0 )
				{
					return dt.ToShortDateString();
				}
			}
			catch( Exception ) { return ""; }
			return "";
		}

		/// <summary>
		/// Zero gives an empty string unless bZero is set.
		/// </summary>
		static public string ToStr( this int num, bool bZero = false )
		{
			if( num == 0 && !bZero )
				return "";

			return num.ToString();
		}

		static public double ToDouble( this string str )
		{
			double res;
			// Tries the comma form first and then the dot form, with no thousands separator, so the
			// current culture's decimal separator is taken either way. If both fail, the result is 0.
			if( double.TryParse( str.Replace( '.', ',' ), NumberStyles.Float, null, out res) )
				return res;

			double.TryParse(str.Replace(',', '.'), NumberStyles.Float, null, out res);
			return res;
		}

		static public float ToFloat( this string str )
		{
			float res;
			if( float.TryParse( str.Replace( '.', ',' ), NumberStyles.Float, null, out res ) )
				return res;

			float.TryParse( str.Replace( ',', '.' ), NumberStyles.Float, null, out res );
			return res;
		}

		/// <summary>
		/// seps is a set of single characters, not one separator, so "\r\n" splits on CR and on LF
		/// separately. With an empty seps, the whole string is returned as a one-item list.
		/// Trimming happens after splitting, so with both flags set, an item that is only spaces
		/// stays as an empty string.
		/// </summary>
		static public List<string> ToList( this string str, string seps = "", bool removeEmptyEntries = false, bool trim = false )
		{
			List<string> list = null;
			if( seps.Length == 0 )
			{
				list = new List<string>();
				list.Add( str );
			}
			else
				list = new List<string>( str.Split( seps.ToCharArray(), removeEmptyEntries ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None ) );

			if( trim )
				list = list.ConvertAll( x => x.Trim() );

			return list;
		}

		/// <summary>
		/// Splits on the whole sep string and skips the empty pieces between adjacent separators,
		/// but it always adds the final piece. Tracing "a,,b," with "," gives ["a", "b", ""].
		/// </summary>
		static public List<string> ToList1( this string str, string sep )
		{
			List<string> ret = new List<string>();

			int off = 0;
			while( true )
			{
				int i = str.IndexOf( sep, off );
				if( i < 0 )
				{
					ret.Add( str.Substring( off ) );
					break;
				}

				if( off != i )
					ret.Add( str.Substring( off, i - off ) );

				off = i + sep.Length;
			}
			return ret;
		}

		static public List<string> Norm( this List<string> list )
		{
			return list.ConvertAll( x => x.Trim() ).FindAll( x => x.IsOn() );
		}

		static public List<int> ToIntList( this string str, string sep = "," )
		{
			// Items are trimmed and empty items are dropped before conversion, and each item goes
			// through ToInt, so "1, 2,,x3" gives [1, 2, 0].
			return ToList( str, sep, true, true ).ConvertAll( x => x.ToInt() );
		}


		static public string Append( this string str, string s2, string sep )
		{
			return MT( str, s2, sep );
		}

		/// <summary>
		/// Puts sep between the two strings only when both are non-empty; otherwise it returns the
		/// one that is non-empty, or "".
		/// </summary>
		static public string MT( this string s1, string s2, string sep )
		{
			if( string.IsNullOrEmpty( s1 ) && string.IsNullOrEmpty( s2 ) )
			{
				return "";
			}

			if( !string.IsNullOrEmpty( s1 ) && !string.IsNullOrEmpty( s2 ) )
			{
				return s1 + sep + s2;
			}

			if( !string.IsNullOrEmpty( s1 ) )
			{
				return s1;
			}

			return s2;
		}

		/// <summary>
		/// Wraps s in pref and suff only when s is non-empty, so optional fragments disappear
		/// completely.
		/// </summary>
		static public string CT( this string s, string pref, string suff = "" )
		{
			if( !string.IsNullOrEmpty( s ) )
				return pref + s + suff;

			return "";
		}

		/// <summary>
		/// Only the "Ymd" format is recognized, and it produces yyyy.MM.dd. Any other format name
		/// gives "".
		/// </summary>
		static public string GetDate( DateTime dt, string dataFormat )
		{
			if( dataFormat == "Ymd" )
			{
				return $"{dt:yyyy}.{dt:MM}.{dt:dd}";
			}

			return "";
		}

		static public string GetMarcDate()
		{
			return GetMarcDate( DateTime.Now );
		}

		static public string GetMarcDate( DateTime dt )
		{
			// Produces 14 digits for date and time, a dot, and one tenths-of-second digit.
			// GetDateFrom005 reads back this exact layout.
			return $"{dt:yyyy}{dt:MM}{dt:dd}{dt:HH}{dt:mm}{dt:ss}.{dt:%f}";
		}

		static public DateTime Empty( this DateTime dt )
		{
			return DateTime.MinValue;
		}

		static public bool IsEmpty( this DateTime dt )
		{
			// MinValue already has zero ticks, so both tests catch the same value.
			return ( ( dt == DateTime.MinValue ) || ( dt.Ticks == 0 ) );
		}

		static public DateTime Clone( this DateTime dt )
		{
			return dt.AddTicks( 0 );
		}

		static public string EncodeXmlData( this string str )
		{
			// The ampersand is replaced first so that the entities added afterwards are not
			// escaped again.
			return str.Replace( "&", "&amp;" ).Replace( "<", "&lt;" ).Replace( ">", "&gt;" );
		}

		static public string XmlEncode( this string str )
		{
			return str.Replace( "&", "&amp;" ).Replace( "<", "&lt;" ).Replace( ">", "&gt;" ).Replace( "\"", "&quot;" ).Replace( "'", "&apos;" );
		}

		static public string EncodeHtmlData( this string str )
		{
			return str.Replace( "&", "&amp;" ).Replace( "<", "&lt;" ).Replace( ">", "&gt;" ).Replace( "'", "&apos;" ).Replace( "\"", "&quot;" ).Replace( "\\", "&#092;" );
		}

		static public string DecodeHtmlData( this string str )
		{
			// &amp; is decoded last so that "&amp;lt;" becomes "&lt;" and not "<".
			return str.Replace( "&lt;", "<" ).Replace( "&gt;", ">" ).Replace( "&apos;", "'" ).Replace( "&quot;", "\"" ).Replace( "&#092;", "\\" ).Replace( "&amp;", "&" );
		}

		static public string Div1( this string str, string delim, bool bTrim = false, bool bSeps = false )
		{
			string s1 = "";
			string s2 = "";

			Div( str, out s1, out s2, delim, bTrim, bSeps );
			return s1;
		}

		static public string Div2( this string str, string delim, bool bTrim = false, bool bSeps = false )
		{
			string s1 = "";
			string s2 = "";

			Div( str, out s1, out s2, delim, bTrim, bSeps );
			return s2;
		}

		/// <summary>
		/// Splits at the first delimiter. With bSeps and a delimiter longer than one character,
		/// delim is treated as a set of characters: the split happens at the first of them, and any
		/// more of them are stripped from the front of s2, so "a, b" with ", " gives "a" and "b".
		/// Without a delimiter in src, everything goes to s1.
		/// </summary>
		static public void Div( this string src, out string s1, out string s2, string delim, bool bTrim = false, bool bSeps = false )
		{
			s1 = "";
			s2 = "";

			if( bTrim )
				src = src.Trim();

			if( string.IsNullOrEmpty( src ) )
				return;

			if( string.IsNullOrEmpty( delim ) )
			{
				s1 = src;
				return;
			}

			int i = ( bSeps && delim.Length > 1 ) ? src.IndexOfAny( delim.ToCharArray() ) : src.IndexOf( delim );
			if( i < 0 )
				s1 = src;
			else
			{
				s1 = src.Substring( 0, i );
				s2 = bSeps ? src.Substring( i + 1 ).TrimStart( delim.ToCharArray() ) : src.Substring( i + delim.Length );
			}

			if( bTrim )
			{
				s1 = s1.Trim();
				s2 = s2.Trim();
			}
		}

		/// <summary>
		/// Same split as the out-parameter Div, except that with bSeps only one separator character
		/// is skipped and no TrimStart is done, so "a, b" with ", " gives the value " b" unless
		/// bTrim is set.
		/// </summary>
		static public KeyValue Div( this string src, string delim, bool bTrim = false, bool bSeps = false )
		{
			KeyValue kv = new KeyValue();

			if( bTrim )
				src = src.Trim();

			if( string.IsNullOrEmpty( src ) )
				return kv;

			if( string.IsNullOrEmpty( delim ) )
			{
				kv.Key = src;
				return kv;
			}

			int delimLen = ( bSeps ) ? 1 : delim.Length;
			int i = ( bSeps && delim.Length > 1 ) ? src.IndexOfAny( delim.ToCharArray() ) : src.IndexOf( delim );
			if( i < 0 )
			{
				kv.Key = src;
				return kv;
			}

			kv.Key = src.Substring( 0, i );
			kv.Value = src.Substring( i + delimLen );
			if( bTrim )
			{
				kv.Key = kv.Key.Trim();
				kv.Value = kv.Value.Trim();
			}
			return kv;
		}

		static public string ToSql( this int src, int nullIf = 0 )
		{
			if( src == nullIf )
			{
				return "null";
			}

			return src.ToString();
		}

		static public string ToSql( this string src, bool quotes = true, bool emptyIsNull = true )
		{
			// The single & evaluates both sides, which makes no difference here because the calls
			// have no side effects.
			if( string.IsNullOrEmpty( src ) & emptyIsNull )
			{
				return "null";
			}

			// Doubling single quotes keeps the text inside one literal, and the N prefix makes it
			// a Unicode string literal.
			string str = src.Replace( "'", "''" );
			if( !quotes )
			{
				return str;
			}

			return $"N'{str}'";
		}

		/// <summary>
		/// Escapes LIKE wildcards using bracket syntax. "[" is handled first so that the brackets
		/// added for "_" and "%" are not escaped again: "50%_x" gives "50[%][_]x".
		/// </summary>
		static public string ToLike( this string src, bool quotes )
		{
			string str = src.Replace( "'", "''" );
			str = str.Replace( "[", "[[]" );
			str = str.Replace( "_", "[_]" );
			str = str.Replace( "%", "[%]" );
			if( !quotes )
			{
				return str;
			}

			return $"N'{str}'";
		}

		/// <summary>
		/// Builds a prefix pattern, where "ab" gives N'ab%'. A leading '*' turns it into a contains
		/// pattern, so "*ab" gives N'%ab%', and bInclude adds that '*'. The '*' is swapped for '%'
		/// only after escaping, so it is not escaped. Empty input matches everything.
		/// </summary>
		static public string ForLike( this string src, bool bInclude = false )
		{
			if( string.IsNullOrEmpty( src ) )
				return "N'%'";

			if( bInclude && src[ 0 ] != '*' )
				src = "*" + src;

			string str = src.ToLike( false );
			if( str[ 0 ] == '*' )
				str = "%" + str.Substring( 1 );

			return $"N'{str}%'";
		}

		static public string Left( this string src, int len )
		{
			// A len of zero or less returns the whole string, not an empty one.
			if( len <= 0 || src.Length <= len )
			{
				return src;
			}

			return src.Substring( 0, len );
		}

		static public string Mid( this string src, int off, int len, string def = "" )
		{
			// A range that runs past the end is not shortened; the whole call returns def instead.
			if( string.IsNullOrEmpty( src ) || off < 0 || len < 0 || len + off > src.Length )
			{
				return def;
			}

			return src.Substring( off, len );
		}

		static public string ToStrDate( this double d )
		{
			// Zero is treated as no date and gives ""; any other value is read as an OLE
			// Automation date.
			return d == 0 ? "" : DateTime.FromOADate( d ).ToShortDateString();
		}

		static public bool IsEmpty( this string str )
		{
			return string.IsNullOrEmpty( str );
		}

		static public bool IsOn( this string str )
		{
			return !string.IsNullOrEmpty( str );
		}

		static public bool IsOff( this string str )
		{
			return string.IsNullOrEmpty( str );
		}

		/// <summary>
		/// Comp, Starts and Equ all ignore case under the current culture, so their results can
		/// depend on the machine's locale.
		/// </summary>
		static public int Comp( this string str, string str2 )
		{
			return string.Compare( str, str2, true, CultureInfo.CurrentCulture );
		}

		static public bool Starts( this string str, string str2 )
		{
			return str.StartsWith( str2, true, CultureInfo.CurrentCulture );
		}

		static public bool Equ( this string str, string str2 )
		{
			return ( string.Compare( str, str2, true, CultureInfo.CurrentCulture ) == 0 );
		}

		static public string LoadVFile( string fileName, string subFolder = "" )
		{
			// Reads <base>\<subFolder>\<fileName>.ini and returns "" when the file is not there.
			string textFilePath = AppDomain.CurrentDomain.BaseDirectory;
			if( subFolder.Length > 0 )
				textFilePath += subFolder + "\\";

			textFilePath += fileName + ".ini";

			if( File.Exists( textFilePath ) )
				return File.ReadAllText( textFilePath );

			return "";
		}

		static public string MembersToString( object obj )
		{
			string s = "";
			// Collects only public instance fields, joined by commas with no spaces.
			FieldInfo[] fs = obj.GetType().GetFields();
			foreach( FieldInfo fi in fs )
			{
				s = tt.Append( s, fi.Name, "," );
			}

			return s;
		}

		static public string MembersToString<T>()
		{
			string s = "";
			FieldInfo[] fs = typeof( T ).GetFields();
			foreach( FieldInfo fi in fs )
			{
				s = tt.Append( s, fi.Name, "," );
			}

			return s;
		}

		static public string PropertiesToString( object obj )
		{
			string s = "";
			PropertyInfo[] pis = obj.GetType().GetProperties();
			foreach( PropertyInfo pi in pis )
			{
				s = tt.Append( s, pi.Name, "," );
			}

			return s;
		}

		static public string PropertiesToString( Type type )
		{
			string s = "";
			PropertyInfo[] pis = type.GetProperties();
			foreach( PropertyInfo pi in pis )
			{
				s = tt.Append( s, pi.Name, "," );
			}

			return s;
		}

		static public NameValueCollection PropertiesToCollection( object obj )
		{
			NameValueCollection nvc = new NameValueCollection();
			// A string input is stored under the single key "str" instead of being reflected over.
			if( obj is string )
			{
				nvc.Add( "str", obj.ToString() );
				return nvc;
			}

			PropertyInfo[] pis = obj.GetType().GetProperties();
			foreach( PropertyInfo pi in pis )
			{
				// Convert.ToString turns a null property value into an empty string.
				nvc.Add( pi.Name, Convert.ToString( pi.GetValue( obj ) ) );
			}

			return nvc;
		}

		/// <summary>
		/// Only public fields of type string, int or DateTime are reset, to "", 0 and zero ticks
		/// respectively. Fields of any other type keep their values.
		/// </summary>
		static public void ClearMembers( object obj )
		{
			var fis = obj.GetType().GetFields();

			foreach( var fi in fis )
			{
				object n = null;
				switch( fi.FieldType.Name )
				{
					case "String":
						n = "";
						break;

					case "Int32":
						n = 0;
						break;

					case "DateTime":
						n = new DateTime( 0 );
						break;
				}

				if( n != null )
					fi.SetValue( obj, n );
			}
		}

		static public void ClearProperties( object obj )
		{
			var pis = obj.GetType().GetProperties();

			foreach( var pi in pis )
			{
				object n = null;
				switch( pi.PropertyType.Name )
				{
					case "String":
						n = "";
						break;

					case "Int32":
						n = 0;
						break;

					case "DateTime":
						n = DateTime.MinValue;
						break;
				}

				// Read-only properties are skipped, and only string, int and DateTime properties
				// are reset.
				if( n != null && pi.CanWrite )
					pi.SetValue( obj, n );
			}
		}

		/// <summary>
		/// Parses with the current culture; null, empty or unparseable text gives MinValue.
		/// </summary>
		static public DateTime ParseDate( string str )
		{
			DateTime dt = DateTime.MinValue;

			if( !string.IsNullOrEmpty( str ) )
			{
				if( DateTime.TryParse( str, out dt ) )
					return dt;
			}

			return dt;
		}

		static public DateTime GetDateFrom005( this string str )
		{
			if( string.IsNullOrEmpty( str ) || str.Length < 4 )
				return DateTime.MinValue;

			try
			{
				// Reads the MARC 005 layout from GetMarcDate. Missing month and day default to 1
				// and missing time parts to 0. The tenths digit at offset 15 becomes
				// milliseconds times 100.
				return new DateTime( Mid( str, 0, 4, "1900" ).ToInt( 0 ), Mid( str, 4, 2, "1" ).ToInt( 0 ), Mid( str, 6, 2, "1" ).ToInt( 0 ), Mid( str, 8, 2, "0" ).ToInt( 0 ), Mid( str, 10, 2, "0" ).ToInt( 0 ), Mid( str, 12, 2, "0" ).ToInt( 0 ), Mid( str, 15, 1, "0" ).ToInt( 0 ) * 100 );
			}
			catch( Exception ex )
			{
				// Out-of-range parts, such as month 13, make the DateTime constructor throw. The
				// error is logged and MinValue is returned.
				Logout( ex.Message );
			}

			return DateTime.MinValue;
		}

		/// <summary>
		/// Reads the first run of digits anywhere in the string and ignores signs: "abc12def" gives
		/// 12 and "x-5" gives 5. With no digits, the result is 0.
		/// </summary>
		static public int TakeInt( this string str )
		{
			if( str == null )
				return 0;

			int i = str.IndexOfAny( "0123456789".ToCharArray() );
			if( i < 0 )
				return 0;

			return str.Substring( i ).ToInt();
		}

		static public string StringOf( object obj )
		{
			if( obj == null )
				return "";

			return obj.ToString();
		}

		/// <summary>
		/// With raise set, moves the date to 23:59:59 on the same day, which is useful as an
		/// inclusive upper bound. Otherwise it returns midnight.
		/// </summary>
		static public DateTime Raise( this DateTime dt, bool raise = true )
		{
			DateTime dt1 = dt.Date;
			if( raise )
				dt1 = dt1.AddSeconds( 24 * 60 * 60 - 1 );

			return dt1;
		}

		/// <summary>
		/// Empty strings are skipped entirely, and delim is added only when something was written
		/// before.
		/// </summary>
		static public StringBuilder Append( this StringBuilder sb, string str, string delim )
		{
			if( string.IsNullOrEmpty( str ) )
				return sb;

			if( sb.Length > 0 )
				sb.Append( delim );

			return sb.Append( str );
		}

		/// <summary>
		/// An empty string counts as a number because the loop never runs.
		/// </summary>
		static public bool IsNumber( this string str )
		{
			for( int i = 0; i < str.Length; i++ )
			{
				if( Char.IsDigit( str[ i ] ) )
					continue;

				return false;
			}
			return true;
		}

		/// <summary>
		/// Hashes the bytes of Encoding.Default, so the hash of non-ASCII text depends on that
		/// encoding. The result is 32 uppercase hex digits.
		/// </summary>
		static public string ToMD5( this string str )
		{
			string hashString;
			using( MD5 md5Hash = MD5.Create() )
			{
				byte[] data = md5Hash.ComputeHash( Encoding.Default.GetBytes( str ) );
				StringBuilder sBuilder = new StringBuilder();

				for( int i = 0; i < data.Length; i++ )
					sBuilder.Append( data[ i ].ToString( "X2" ) );

				hashString = sBuilder.ToString();
			}

			return hashString;
		}

		public static string GetMD5( byte[] buf )
		{
			string md5Str = "";
			using( MD5 md5Hash = MD5.Create() )
			{
				byte[] data = md5Hash.ComputeHash( buf );
				StringBuilder sBuilder = new StringBuilder();
				for( int i = 0; i < data.Length; i++ )
					sBuilder.Append( data[ i ].ToString( "X2" ) );

				md5Str = sBuilder.ToString();
			}
			return md5Str;
		}

		/// <summary>
		/// Only the exact value "on" produces the HTML checked attribute; any other value, or a
		/// missing key, gives "".
		/// </summary>
		static public string Check( this Dictionary<string, string> dict, string key )
		{
			if( dict == null || string.IsNullOrEmpty( key ) )
				return "";

			string s = null;
			dict.TryGetValue( key, out s );
			if( string.IsNullOrEmpty( s ) || s != "on" )
				return "";

			return "checked=\"checked\"";
		}

		static public string Check( this QRow qrow, string key )
		{
			if( qrow == null || string.IsNullOrEmpty( key ) )
				return "";

			if( qrow[ key ] != "on" )
				return "";

			return "checked=\"checked\"";
		}

		static public string Val( this Dictionary<string, string> dict, string key )
		{
			if( dict == null || string.IsNullOrEmpty( key ) )
				return "";

			string s = null;
			dict.TryGetValue( key, out s );
			if( string.IsNullOrEmpty( s ) )
				return "";

			return s;
		}

		static public string Val( this QRow qrow, string key )
		{
			if( qrow == null || string.IsNullOrEmpty( key ) )
				return "";

			return qrow[ key ];
		}

		/// <summary>
		/// A null dictionary or key gives a boxed 0, and a missing key gives null. iGet, sGet and
		/// dGet turn both cases into their own defaults.
		/// </summary>
		static public object GetObject( this Dictionary<string, object> dict, string key )
		{
			if( dict == null || string.IsNullOrEmpty( key ) )
				return 0;

			object o = null;
			if( dict.TryGetValue( key, out o ) )
				return o;

			return null;
		}

		/// <summary>
		/// Three-way result: 1 for true, 0 for false or a null dictionary or key, and -1 when the
		/// key is missing or its value is not a bool.
		/// </summary>
		static public int bGet( this Dictionary<string, object> dict, string key )
		{
			if( dict == null || string.IsNullOrEmpty( key ) )
				return 0;

			object o = null;
			if( !dict.TryGetValue( key, out o ) || !( o is bool ) )
				return -1;

			return ( (bool)o ? 1 : 0 );
		}

		static public int iGet( this Dictionary<string, object> dict, string key )
		{
			object o = tt.GetObject( dict, key );
			if( o == null || !( o is int ) )
				return 0;

			return (int)o;
		}

		static public string sGet( this Dictionary<string, object> dict, string key )
		{
			object o = tt.GetObject( dict, key );
			if( o == null || !( o is string ) )
				return "";

			return (string)o;
		}

		static public double dGet( this Dictionary<string, object> dict, string key )
		{
			object o = tt.GetObject( dict, key );
			if( o == null || !( o is double ) )
				return 0;

			return (double)o;
		}

		/// <summary>
		/// A plain text search for the first &lt;node&gt;...&lt;/node&gt; pair. A start tag with
		/// attributes is not found, empty content returns "", and entities are not decoded.
		/// </summary>
		static public string XmlGetNodeValue( string xml, string node )
		{
			string nodeStart = "<" + node + ">";
			int i = xml.IndexOf( nodeStart );
			if( i < 0 )
				return "";

			i += nodeStart.Length;

			string nodeEnd = "</" + node + ">";
			int j = xml.IndexOf( nodeEnd, i );
			if( j <= i )
				return "";

			return xml.Substring( i, j - i );
		}

		static public string GetFileContentType( string fileextension )
		{
			if( fileextension.ToLower() == "pdf" )
				return "application/pdf";

			try
			{
				// OpenSubKey returns null for an unregistered extension, so the GetValue call
				// throws and the catch returns application/octet-stream.
				using( RegistryKey key = Registry.ClassesRoot.OpenSubKey( "." + fileextension ) )
					return key.GetValue( "Content Type", "application/octet-stream" ).ToString();
			}
			catch
			{
				return "application/octet-stream";
			}
		}


		static public string ToSqlPrice( this string str, bool bZero = false )
		{
			string nullIf = bZero ? "0.00" : "null";

			double d = tt.ToDouble( str );
			if( d == 0 && !bZero )
				return nullIf;

			string s = d.ToString( "F2", CultureInfo.CreateSpecificCulture( "en-US" ) );
			return s;
		}

		static public string ToSqlDate( this string str, bool bToday = true )
		{
			// Unparseable text becomes MinValue, which ToSql turns into today's date by default or
			// null when bToday is false.
			return ToSql( ParseDate( str ), bToday );
		}

		static public string ToSqlDouble( this string str )
		{
			return str.ToDouble().ToStr();
		}

		static public string XmlFilePath( string fname, bool bMarcFolder = true )
		{
			string path = AppDomain.CurrentDomain.BaseDirectory;
			string str = "";
			if( bMarcFolder )
			{
				// The marc21 or rusmarc subfolder, chosen by mf.MARC21, is tried first, then the
				// xml folder itself.
				string marcfolder = mf.MARC21 ? "marc21" : "rusmarc";
				str = string.Format( "{0}xml\\{2}\\{1}", path, fname, marcfolder );
				if( File.Exists( str ) )
					return str;
			}

			str = string.Format( "{0}xml\\{1}", path, fname );
			if( File.Exists( str ) )
				return str;

			// The last path is returned even when the file does not exist there, with any
			// bin\Debug\ or bin\Release\ segment removed.
			str = str.Replace( "bin\\Debug\\", "" );
			str = str.Replace( "bin\\Release\\", "" );
			return str;
		}

		static public string GetAppPath()
		{
			string path = AppDomain.CurrentDomain.BaseDirectory;
			return path;
		}

		static public string LoadScript( string fileName )
		{
			List<string> alist = new List<string>();
			if( !LoadScript( fileName, ref alist ) )
				return "";

			return alist.ToStr( "\r\n" );
		}

		/// <summary>
		/// Reads the file line by line and replaces each "--#import &lt;path&gt;" line with the
		/// lines of that file. A relative path is resolved against the including file's folder; a
		/// path with ':' as its second character is used as given. A failed import stops the whole
		/// load with false, and lines already collected stay in alist.
		/// </summary>
		static public bool LoadScript( string fileName, ref List<string> alist )
		{
			string baseDir = Path.GetDirectoryName( fileName );
			// A bare file name has no directory part, so it is rejected before any reading.
			if( string.IsNullOrEmpty( baseDir ) )
				return false;

			baseDir += "\\";

			try
			{
				using( StreamReader sr = new StreamReader( fileName ) )
				{
					string line;
					while( ( line = sr.ReadLine() ) != null )
					{
						if( line.StartsWith( "--#import " ) )
						{
							string s = line.Div2( " " ).Trim();
							if( s.Length < 2 || s[ 1 ] != ':' )
								s = baseDir + s;

							bool res = LoadScript( s, ref alist );
							if( !res )
								return res;

							continue;
						}

						alist.Add( line );
					}
				}
			}
			catch( Exception ex )
			{
				Logout( ex.Message );
				return false;
			}
			return true;
		}

		static public XmlNode GetNode( this XmlDocument doc, string name )
		{
			// Searches the whole document and returns the first element with that tag at any
			// depth.
			XmlNodeList list = doc.GetElementsByTagName( name );
			if( list.Count == 0 )
				return null;

			return list[ 0 ];
		}

		static public string Attr( this XElement xe, string attrName, string defaultValue = "" )
		{
			var attr = xe.Attribute( attrName );
			if( attr == null )
				return defaultValue;

			return attr.Value;
		}

		static public string Elem( this XElement xe, string elemName )
		{
			var elem = xe.Element( elemName );
			if( elem == null )
				return "";

			return elem.Value;
		}

		static public string qt( this string str )
		{
			return "\"" + str + "\"";
		}

		/// <summary>
		/// Returns the first argument that is neither null nor empty, or "".
		/// </summary>
		static public string FirstOf( params string[] args )
		{
			foreach( var s in args )
				if( !string.IsNullOrEmpty( s ) )
					return s;

			return "";
		}

		/// <summary>
		/// The ellipsis counts toward len: "abcdefgh" cut to 5 gives "ab...". A len below 3 leaves
		/// the string unchanged.
		/// </summary>
		static public string Cut( this string str, int len, bool bEllipsis = true )
		{
			if( bEllipsis )
			{
				if( str.Length <= len || len < 3 )
					return str;

				return str.Substring( 0, len - 3 ) + "...";
			}

			if( str.Length <= len )
				return str;

			return str.Substring( 0, len );
		}

		/// <summary>
		/// Tracing "1 234,50 rub": the space between digits is dropped, and every other non-digit
		/// becomes '.', which gives "1234.50....". Splitting on '.' with empty items removed leaves
		/// ["1234", "50"], so the result is 1234.5. Only the first two digit groups are used.
		/// </summary>
		static public double ToPrice( this string str )
		{
			string s = "";

			// A space between digits separates thousands and is dropped.
			for( int i = 0; i < str.Length; ++i )
				if( !( Char.IsWhiteSpace( str[ i ] ) && i > 0 && i + 1 < str.Length && Char.IsDigit( str[ i - 1 ] ) && Char.IsDigit( str[ i + 1 ] ) ) )
					s += ( Char.IsDigit( str[ i ] ) ? str[ i ].ToString() : "." );

			List<string> list = s.ToList( ".", true );
			if( list.Count() == 0 )
				return 0;

			if( list.Count() == 1 )
				list.Add( "0" );

			return ( list[ 0 ] + "." + list[ 1 ] ).ToDouble();
		}

		static public string CutBranch( this string str )
		{
			// Cuts from the last underscore: "abc_2" gives "abc". A leading underscore, or no
			// underscore at all, leaves the string unchanged.
			int i = str.LastIndexOf( '_' );
			return i > 0 ? str.Substring( 0, i ) : str;
		}

		static public bool IsSubtagCode( this char c )
		{
			// Accepts digits and lowercase ASCII letters only; uppercase letters are rejected.
			return ( Char.IsDigit( c ) || c >= 'a' && c <= 'z' );
		}

		static public bool In( this string str, params string[] args )
		{
			foreach( var ca in args )
				if( Comp( str, ca ) == 0 )
					return true;

			return false;
		}

		static public bool In( this int val, params int[] args )
		{
			foreach( var ca in args )
				if( ca == val )
					return true;

			return false;
		}

		static public string qq( this string str )
		{
			return str.Replace( "'", "\"" );
		}

		/// <summary>
		/// typeName is compared with lowercased runtime type names such as "int32", and "int" is
		/// also accepted. Supported conversions are string to int, double or boolean, int to string
		/// or double, and double to string or int, where the cast truncates, so 3.9 becomes 3. Any
		/// other pair returns obj unchanged.
		/// </summary>
		static public object ChangeType( object obj, string typeName )
		{
			if( obj == null )
				return null;

			typeName = typeName.ToLower();

			string infoType = obj.GetType().Name.ToLower();
			if( infoType == typeName )
				return obj;

			if( infoType == "string" )
			{
				if( typeName == "int32" || typeName == "int" )
					return ( (string)obj ).ToInt();

				if( typeName == "double" )
					return ( (string)obj ).ToDouble();

				if( typeName == "boolean" )
					return ( (string)obj ).ToBool();
			}

			if( infoType == "int32" )
			{
				if( typeName == "string" )
					return ( (int)obj ).ToString();

				if( typeName == "double" )
					return (double)( (int)obj );
			}

			if( infoType == "double" )
			{
				if( typeName == "string" )
					return ( (double)obj ).ToString();

				if( typeName == "int32" || typeName == "int" )
					return (int)( (double)obj );
			}

			return obj;
		}

		static public string ur( this string str )
		{
			return str + mf.URT( ".marc21", ".rusmarc" );
		}

		/// <summary>
		/// Values must have the same runtime type name. Strings are compared ignoring case, and
		/// types other than string, double and int always give false.
		/// </summary>
		static public bool ObjEqu( object o1, object o2 )
		{
			if( o1.GetType().Name != o2.GetType().Name )
				return false;

			if( o1 is string )
				return ( (string)o1 ).Equ( (string)o2 );

			if( o1 is double )
				return ( (double)o1 == (double)o2 );

			if( o1 is int )
				return ( (int)o1 == (int)o2 );

			return false;
		}

		static public string ToNumStr( this int src )
		{
			return src.ToString();
		}

		static public string YN( this bool b )
		{
			return ( b ? "Y" : "N" );
		}

		static public string GetAppDirectory()
		{
			return AppDomain.CurrentDomain.BaseDirectory.Replace( "bin\\Debug\\", "\\" ).Replace( "bin\\Release\\", "\\" );
		}

		static public string NormFolder( this string url )
		{
			// Adds a trailing directory separator when it is missing; empty input stays "".
			if( url.IsOff() )
				return "";

			var lastChar = url.Last();
			return ( ( lastChar == Path.DirectorySeparatorChar ) ? url : url + Path.DirectorySeparatorChar );
		}

		static public string NormUrl( this string url )
		{
			if( url.IsOff() )
				return "";

			var lastChar = url.Last();
			return ( ( lastChar == '/' ) ? url : url + '/' );
		}

		static public string check( this bool b ) => b ? "checked" : "";
		static public string disable( this bool b ) => b ? "disabled" : "";
		static public string select( this bool b ) => b ? "selected" : "";

		/// <summary>
		/// Splits on CR and LF, trims each line, and removes everything from the last "// " on the
		/// line. Lines that end up empty, or that are just "//", are dropped. "a // b // c" keeps
		/// "a // b".
		/// </summary>
		static public string JSMinify( this string str )
		{
			return str.ToList( "\r\n", true, true ).ConvertAll( x =>
				{
					int i = x.LastIndexOf( "// " );
					if( i >= 0 )
						x = x.Substring( 0, i ).Trim();

					return x;
				} ).FindAll( x => x.IsOn() && x != "//" ).ToStr( "\r\n" );
		}

		/// <summary>
		/// Null members are left out of the JSON by default, and indenting is optional.
		/// </summary>
		static public string JsonSerialize( object obj, bool bFormat = false, bool bNulValueIgnore = true )
		{
			return JsonConvert.SerializeObject( obj, bFormat ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None, new JsonSerializerSettings
			{
				NullValueHandling = bNulValueIgnore ? NullValueHandling.Ignore : NullValueHandling.Include
			} );
		}

		static public T JsonDeSerialize<T>( string str )
		{
			return JsonConvert.DeserializeObject<T>( str );
		}

		static public JObject GetJObject( string str )
		{
			return JObject.Parse( str );
		}

		public static string ToBase64( this string str )
		{
			var buf = Encoding.UTF8.GetBytes( str );
			return Convert.ToBase64String( buf );
		}

		public static string FromBase64( this string base64 )
		{
			byte[] bytes = Convert.FromBase64String( base64 );
			return Encoding.UTF8.GetString( bytes );
		}

		public static string ToHexString( this string str )
		{
			var sb = new StringBuilder();

			// Encodes UTF-16 little-endian bytes, giving four hex digits per character: "A"
			// becomes "4100". FromHexString reverses this.
			var bytes = Encoding.Unicode.GetBytes( str );
			foreach( var t in bytes )
				sb.Append( t.ToString( "X2" ) );

			return sb.ToString();
		}

		public static string FromHexString( this string hexString )
		{
			// Reads two hex digits per byte; with an odd-length input, the last digit is ignored.
			var bytes = new byte[ hexString.Length / 2 ];
			for( var i = 0; i < bytes.Length; i++ )
				bytes[ i ] = Convert.ToByte( hexString.Substring( i * 2, 2 ), 16 );

			return Encoding.Unicode.GetString( bytes );
		}

		/// <summary>
		/// Keeps the text before the last sep: "a/b/c" with "/" gives "a/b". A sep at the very
		/// start gives "", and no sep returns the string unchanged.
		/// </summary>
		static public string DropTail( this string str, string sep, bool bTrim = true )
		{
			int i = str.LastIndexOf( sep );
			if( i < 0 )
				return str;

			if( i == 0 )
				return "";

			var s = str.Substring( 0, i );
			if( !bTrim )
				return s;

			return s.Trim();
		}

		/// <summary>
		/// Returns the text after the last sep, so "a/b/c" gives "c". No sep gives "".
		/// </summary>
		static public string GetTail( this string str, string sep, bool bTrim = true )
		{
			int i = str.LastIndexOf( sep );
			if( i < 0 )
				return "";

			var s = str.Substring( i + sep.Length );
			if( !bTrim )
				return s;

			return s.Trim();
		}

		static public string RemoveComment( this string str, string from = "/*", string to = "*/" )
		{
			int off = 0;
			string rs = "";
			while( true )
			{
				int ia = str.IndexOf( from, off );
				if( ia < 0 )
				{
					rs += str.Substring( off );
					break;
				}

				rs += str.Substring( off, ia - off );

				int ib = str.IndexOf( to, ia + from.Length );
				if( ib < 0 )
				{
					rs += str.Substring( ia );
					break;
				}

				off = ib + to.Length;
			}

			return rs;
		}

		static public List<DateTime> GetDateRange( object obj = null )
		{
			// Anything that is not a List<DateTime> gives a new list holding today twice.
			if( obj == null || !( obj is List<DateTime> dr ) )
			{
				return new List<DateTime>() { DateTime.Today, DateTime.Today };
			}

			// The passed list is padded in place up to two items with today. The check appears
			// twice so that an empty list receives two dates.
			if( dr.Count < 2 )
				dr.Add( DateTime.Today );

			if( dr.Count < 2 )
				dr.Add( DateTime.Today );

			return dr;
		}

		static public string ff( this string str, params object[] args )
		{
			// With no arguments the text is returned unchanged, so braces in it are not parsed as
			// format items.
			if( args == null || args.Length == 0 )
				return str;

			return string.Format( str, args );
		}
	}
}
