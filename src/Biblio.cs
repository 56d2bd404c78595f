/*
 * Builds bibliographic descriptions of a MarcRecord as strings, with optional bold markers and a
 * line-break string, for both RUSMARC and MARC21 records. The constructor fixes the document type,
 * and GetBiblio uses it to pick a path: records with linked 423 items, a volume with its upper
 * record, a multi-volume set with its volumes, a periodical, or a single-level record. Each path
 * appends areas in a fixed order (title and responsibility, edition, specific data, publication,
 * physical description, series, notes, standard numbers), mostly separated by msep, and then
 * passes the text through AdjustBiblioText. Linked records are described by new Biblio instances,
 * which get the caller's formatting only when Init is called on them. The instance fields full,
 * bold, bh, bt, br, aAuth and firstAuth are shared state: DefAuths and CountAuthors refill the
 * author fields, and later methods read them.
 */
using System ;
using System . Collections . Generic ;
using System . Linq ;

namespace EvvoRix
	{
	/// <summary>
	/// Библиографическое описание записи
	/// </summary>
	public class Biblio
		{
		/// <summary>
		/// Separator placed between areas of the description. OblStandartNomer also uses it between
		/// repeated identifiers.
		/// </summary>
		public const string msep = ". - ";
		/// <summary>
		/// Three-space indent put in front of compressed descriptions and periodical
		/// specifications, and between the heading and the body of a 423 description.
		/// </summary>
		public const string sp3 = "   ";
		public const string s_semc = " ; ";
		public const string s_colon = " : ";
		bool full ; // печать полного библ. описания
		bool bold ; // выделять жирным заголовок библ. описания
		string bh ; // строка, "открывающая" выделение жирным
		string bt ; // строка, "закрывающая" выделение жирным
		string br ; // строка, обозначающая перевод строки
		string firstAuth ; // первый автор в виде строки
		string docType ; // внутренний тип документа для библ. описания
		/// <summary>
		/// Backing list for aAuth. It is null until the first read or assignment.
		/// </summary>
		List<string> aauth ;

		bool ShowFullAuthName ; // показывать полное имя автора
		bool PutCommaAfterFamily ; // запятая после фамилии, если параметр Ind2 = 1
		bool RespCollAuth ; // компактное оформление коллективных авторов
		bool TitleCollAuth ; // заголовок коллективного автора
		/// <summary>
		/// Author list shared by the area builders. DefAuths or CountAuthors replaces or clears its
		/// contents, so its count depends on which of them ran last.
		/// </summary>
		public List<string> aAuth
			{
			get
				{
				// Lazy fill on the first read. DefAuths assigns a new list through the setter
				// before it reads aAuth again, so the getter does not recurse.
				if ( aauth == null )
					DefAuths ();
				return aauth ;
				}

			set
				{
				aauth = value ;
				}
			}

		public MarcRecord Rec { get; set; }
		/// <summary>
		/// Resets the output markup and re-reads the two author display settings on every call.
		/// Nested instances that skip Init keep the defaults the constructor passed.
		/// </summary>
		public void Init ( bool full = true , bool bold = true , string bh = "<b>" , string bt = "</b>" , string br = "<br />" )
			{
			this . full = full ;
			this . bold = bold ;
			this . bh = bh ;
			this . bt = bt ;
			this . br = br ;
			// With bold off the markers become empty strings, so every later bh + x + bt
			// concatenation leaves the text unchanged.
			if ( ! bold )
				{
				this . bh = "" ;
				this . bt = "" ;
				}

			// ShowFullAuthName falls back to "yes" and PutCommaAfterFamily to "no" when
			// BiblioParams has no value for them.
			ShowFullAuthName = tt . ToBool ( tt.GetProp ("BiblioParams.ShowFullAuthName" , "yes" ) , false ) ;
			PutCommaAfterFamily = tt . ToBool ( tt.GetProp ("BiblioParams.PutCommaAfterFamily" , "no" ) , false ) ;
			RespCollAuth = false;
			}

		/// <summary>
		/// These three property initializers run once, when the instance is built. Unlike the
		/// settings read in Init, they are not refreshed by a later Init call.
		/// </summary>
		private bool RespShortAuthors { get; set; } = tt . ToBool ( tt.GetProp ("BiblioParams.RespShortAuthors" , "False" ) , false ) ;
		private bool NewGost { get; set; } = tt . ToBool ( tt.GetProp ("BiblioParams.NewGOST" , "" ) , false ) ;
		private bool bIOSpace { get; set; } = tt . ToBool ( tt.GetProp ("BiblioParams.IOSpace" , "" ) , false ) ;

		/// <summary>
		/// Создание и настройка объекта генератора библ. описаний для заданной записи
		/// </summary>
		/// <param name="rec">Запись, для которой создаётся генератор</param>
		public Biblio ( MarcRecord rec )
			{
			// Init does not touch Rec, so it can run first. DefDocType reads Rec and must come
			// after the assignment.
			Init ( true , true , "<b>" , "</b>" , "<br />" ) ;
			Rec = rec ;
			DefDocType ( ) ;
			}

		/// <summary>
		/// Chooses the description layout from docType after applying the formatting. The default
		/// br here is "&lt;br&gt;", while the constructor uses "&lt;br /&gt;". Example: docType "v"
		/// goes to the multi-volume layout, and "0", "a" or "p" fall through to the single-level
		/// one.
		/// </summary>
		public string GetBiblio ( bool full = true , bool bold = true , string bh = "<b>" , string bt = "</b>" , string br = "<br>" )
			{
			/// <summary>
			///библиографическое описание для полной записи
			/// </summary>
			Init ( full , bold , bh , bt , br ) ;
			// The 423 layout is taken only for RUSMARC records of type "m" that have a 423 tag.
			// Other "m" records fall through to the single-level layout.
			if ( mf . RUSMARC && docType == "m" && ! Rec . GetTag ( "423" ) . IsEmpty ( ) )
				{
				return GetBiblio423 ( ) ;
				}

			if ( docType == "n" )
				return GetMultilevelBiblioForVol ( ) ;
			if ( docType == "v" )
				return GetMultilevelBiblioForMultiVol ( ) ;
			if ( docType == "s" )
				return GetMultiLevelBiblioForPeriodicals ( ) ;
			return GetSingleLevelBiblio ( ) ;
			}

		/// <summary>
		/// Bold is passed as false, so Init blanks bh and bt. The Replace calls still remove
		/// "&lt;b&gt;" and "&lt;/b&gt;", which nested instances built without Init can add from
		/// their constructor defaults. Both break forms are turned into spaces, including the
		/// literal "&lt;br&gt;" that GetArticle inserts.
		/// </summary>
		public string GetBiblioLight ( )
			{
			/// <summary>
			/// библиографическое описание для полной записи без наворотов
			/// </summary>
			return GetBiblio ( true , false , "" , "" , "" ) . Replace ( "<b>" , "" ) . Replace ( "</b>" , "" ) . Replace ( "<br>" , " " ) . Replace ( "<br />" , " " ) ;
			}

		/// <summary>
		/// Returns one author string for a personal or corporate tag, or "" for any other tag code
		/// or an empty corporate $a. The code is looked up as a substring of the space-separated
		/// list, not as a list element.
		/// </summary>
		public string SelectAuthor ( MarcTag mt , bool bFullName = false )
			{
			/// <summary>
			/// Выборка одного автора
			/// </summary>
			/// <param name="mt">Запись одного автора</param>
			/// <param name="bFullName">Вывод полного имени</param>
			/// <returns>Строка с описанием автора</returns>
			if ( mf . URT ( "100 700 600" , "700 701 702 600" ) . IndexOf ( mt . Code ) >= 0 )
				return GetAuthor ( mt , bFullName , false , false ) ;

			// Corporate heading. When $a holds no guillemets or double quotes, $b follows after ".
			// ". Otherwise it follows after ", ". Example: a "«Заря»", b "Цех 1" gives "«Заря»,
			// Цех 1".
			if ( mf . URT ( "110 710 111 711" , "710 711 712" ) . IndexOf ( mt . Code ) >= 0 )
				{
				string val = mt . GetSubTag ( "a" ) ;
				string val1 = val ;
				if ( tt . IsOn ( val ) )
					{
					bool ff = val . IndexOfAny ( @"«»""".ToCharArray ( ) ) < 0 ;
					val = mt . GetSubTag ( "b" ) ;
					if ( tt . IsOn ( val ) )
						val1 += ff ? ". " + val : ", " + val ;

					// Qualifier subfields, such as number, date and place, are put together in one
					// pair of parentheses separated by " ; ".
					string tags = mf . URT ( "ndc" , "cdfe" ) ;
					List<string> sVals = mt . GetSubTags ( tags ) ;
					if ( sVals . Count > 0 )
						val1 = val1 + " (" + tt . ToStr ( sVals , s_semc ) + ")" ;
					return val1 ;
					}
				}

			return "" ;
			}

		/// <summary>
		/// Collects author strings for the given tags in the order Rec.GetTags returns them, and
		/// skips tags that produce no text. An empty or off tag list falls back to the format's
		/// personal and corporate tags.
		/// </summary>
		public List<string> SelectAllAuthors ( string tags = "" , bool bFullName = false )
			{
			/// <summary>
			/// Формирование общего списка авторов для заданного набора тегов
			/// </summary>
			/// <param name="tags">Набор тегов</param>
			/// <param name="bFullName">Вывод полного имени</param>
			/// <returns>Список авторов</returns>
			List<string> aAuths = new List<string> ( ) ;
			// The default list covers both personal and corporate headings, so the result can mix
			// the two kinds.
			if ( tt . IsOff ( tags ) ) tags = mf . URT ( "100 700 110 111 710 711" , "700 701 702 710 711 712" ) ;
			List<MarcTag> mts = Rec . GetTags ( tags ) ;
			foreach ( MarcTag mt in mts )
				{ string aStr = SelectAuthor ( mt , bFullName ) ;
				if ( tt . IsOn ( aStr ) ) aAuths . Add ( aStr ) ; }
			return aAuths ;
			}

		/// <summary>
		/// Fills aAuth and firstAuth from the record without name inversion. Personal authors are
		/// tried first. Corporate headings are used only when no personal author gives any text.
		/// </summary>
		public void DefAuths ( )
			{
			/// <summary>
			/// Формирование структур авторов: aAuth и firstAuth
			/// </summary>
			aAuth = new List<string> ( ) ;
			firstAuth = GetFirstAuthor ( ShowFullAuthName ) ;
			string tags = mf . URT ( "100 700" , "700 701" ) ;
			List<MarcTag> val = Rec . GetTags ( tags	) ;

			foreach ( MarcTag mt in val )
				{
				// In MARC21, personal headings that carry $e are skipped. RUSMARC takes every
				// 700/701.
				if ( !mf . MARC21 || String . IsNullOrEmpty ( mt . GetSubTag ( "e" ) ) )
					{ string eStr = GetAuthor ( mt , ShowFullAuthName ) ;
					if ( ! String . IsNullOrEmpty ( eStr ) )
						aAuth . Add ( eStr ) ; }
				}
			if ( aAuth . Count > 0 )
				return ;

			// RUSMARC takes 710 and 711 together. MARC21 takes 110/710 and reads 111/711 only when
			// neither of those exists.
			if ( mf . RUSMARC )
				val = Rec . GetTags ( "710 711" ) ;
			else
				{
				val = Rec . GetTags ( "110 710" ) ;
				if ( val . Count == 0 )
					val = Rec . GetTags ( "111 711" ) ;
				}

			foreach ( MarcTag mt in val )
				{
				string eStr = mt . GetSubTag ( "a" ) ;
				string eStr1 = eStr ;
				if ( ! String . IsNullOrEmpty ( eStr ) )
					{ bool ff = eStr . IndexOfAny ( @"«»""".ToCharArray ( ) ) < 0 ;
					eStr = mt . GetSubTag ( "b" ) ;
					if ( ! String . IsNullOrEmpty ( eStr ) )
						eStr1 += ff ? ". " + eStr : ", " + eStr ;

					string tags1 = mf . URT ( "ndc" , "cdfe" ) ;
					List<string> sVals = mt . GetSubTags ( tags1 ) ;
					if ( sVals . Count > 0 )
						eStr1 = eStr1 + " (" + tt . ToStr ( sVals , s_semc ) + ")" ;
					aAuth . Add ( eStr1 ) ;
					}
				}

			// In MARC21 a uniform title in 130$a becomes the heading only when no first author was
			// found.
			if ( mf . MARC21 )
				{ string val1 = Rec . GetSubTag ( "130a" ) ;
				if ( ! String . IsNullOrEmpty ( val1 ) && String . IsNullOrEmpty ( firstAuth ) )
					firstAuth = val1 ; }
			}

		/// <summary>
		/// Rebuilds the author list on each call, so it reflects Rec at the time of the call. The
		/// authors are joined with ", ".
		/// </summary>
		public string GetAuthors ( )
			{
			/// <summary>
			/// Получение списка авторов в виде строки
			/// </summary>
			/// <returns></returns>
			DefAuths ( ) ;
			return tt . ToStr ( aAuth , ", " ) ;
			}

		/// <summary>
		/// Picks the main heading tag: personal first, then corporate, then, in MARC21, a 111
		/// conference. Bracketed qualifiers are added only to personal headings.
		/// </summary>
		public string GetFirstAuthor ( bool full = true , bool invert = false )
			{
			/// <summary>
			/// Полное описание первого автора:
			///          фамилия    и.о.   (д.с.) (рол) Rusmarc
			///          фамилия, и.о.   (д.с.) (рол) Marc21
			///          для коллективного автора
			///          Заголовок корпоративного автора.(подчинен.единицы).местонах.(дата) Marc21  110
			///          Заголовок конференций.номер тома. местонахождение (год)      111
			///          Заголовок корпоративного автора. подчиненные единицы (местонахождение; дата)    710
			/// </summary>
			/// <param name="full"></param>
			/// <param name="invert"></param>
			MarcTag mt = Rec . GetTag ( mf . URT ( "100" , "700" ) ) ;
			// IsEmpty is checked first, so a present personal tag always wins over a corporate
			// one.
			if ( mt . IsEmpty ( ) )
				{
				mt = Rec . GetTag ( mf . URT ( "110" , "710" ) ) ;
				if ( mf . MARC21 && mt . Count == 0 )
					mt = Rec . GetTag ( "111" ) ; // конференция автор(только в англоязычном формате)
				}
			string res = GetAuthor ( mt , full , invert , true ) ;
			if ( String . IsNullOrEmpty ( res ) )
				return res ;

			// && binds tighter than ||, so this reads as MARC21 110/111 or RUSMARC 710. These
			// headings keep the qualifiers GetAuthor already added and get no role.
			if ( mf . MARC21 && mt . Code . In ( "110" , "111" ) || mf . RUSMARC && mt . Code == "710" )
				return res ; // у коллективных авторов роль не выводится

			string tags = mf . URT ( "bcdu" , "cdfep" ) ;
			// Personal qualifiers: MARC21 b, c, d, u and RUSMARC c, d, f, e, p, separated by "; "
			// and placed inside " (...)" after the name.
			res = res + mt . GetSubTags ( tags , "; " , 1 ) . CT ( " (" , ")" ) ;
			return res ;
			}

		/// <summary>
		/// Formats one heading. Corporate tags (MARC21 110/111, RUSMARC 710) return early in their
		/// own layout. Personal tags are built from $a with an optional comma, the name forms, an
		/// optional fuller name, and an optional inversion.
		/// </summary>
		public string GetAuthor ( MarcTag mt = null , bool fullName = false , bool invert = false , bool bComma = false )
			{
			/// <summary>
			/// Формирует запись первого автора из поля 100 (или 700 для Русмарка) первый автор в виде строки: Фамилия, И.О.
			///  или первый автор как автор коллектива для MARC21 110 или 710 для Русмарка
			/// </summary> 
			/// <param name="mt">Тег автора</param>
			/// <param name="fullName">Вывод полного имени</param>
			/// <param name="invert">Инвертирование имени</param>
			/// <param name="bComma">Запятая после фамилии</param>
			/// <returns>Запись первого автора</returns>
			string sComma = ! invert & bComma ? GetComma ( mt ) : "" ;
			string ff = "" ;
			if ( mt == null )
				mt = Rec . GetTag ( mf . URT ( "100" , "700" ) ) ;
			if ( mt == null )
				return ff ;

			if ( mf . MARC21 && mt . Code == "110" )
				return mt . GetSubTag ( 'a' ) . Append ( mt . GetSubTags ( "b" , ". " , 1 ) , ". " ) + mt . GetSubTags ( "ndc" , "; " , 1 ) . CT ( " (" , ")" ) ;
			if ( mf . MARC21 && mt . Code == "111" )
				return mt . GetSubTag ( 'a' ) + mt . GetSubTags ( "ndc" , "; " , 1 ) . CT ( " (" , ")" ) ;

			if ( mf . RUSMARC && mt . Code == "710" )
				return mt . GetSubTag ( 'a' ) . Append ( mt . GetSubTags ( "bh" , ". " , 1 ) , ". " ) + mt . GetSubTags ( "cdfe" , "; " , 1 ) . CT ( " (" , ")" ) ;

			ff = mt . GetSubTag ( "a" ) ;
			// RUSMARC appends the comma right after the surname. MARC21 splits $a at a space and
			// puts ", " between the two parts, but only when something follows the space.
			if ( tt . IsOn ( sComma ) )
				{
				if ( mf . RUSMARC )
					ff += sComma ;
				else
					{
					KeyValue parts = ff . Div ( " " ) ;
					if ( tt . IsOn ( parts . Value ) )
						ff = parts . Key + ", " + parts . Value ;
					}
				}

			if ( String . IsNullOrEmpty ( ff ) )
				return ff ;

			if ( mf . RUSMARC )
				{
				List<string> forms = mt . GetSubTag ( 'b' ) . Append ( mt . GetSubTag ( 'g' ) , "|" ) . ToList ( "|" , false , true ) ;
				// Appends the first element again so that index 1 exists even when only one name
				// form is present. With b="И.О." only, both fullName=false and fullName=true pick
				// "И.О.". This assumes ToList returns at least one item, or forms[0] throws.
				forms . Add ( forms [ 0 ] ) ;
				ff = ff . Append ( forms [ tt . ToInt ( fullName ) ] , " " ) ;
				// For RUSMARC subject headings in 600, $f (dates) is appended after the name.
				if ( mf . RUSMARC && mt . Code == "600" )
					ff = ff . Append ( mt . GetSubTag ( 'f' ) , " " ) ;
				}
			else if ( fullName )
				{
				// In MARC21, the fuller form of the name in $q is added only when fullName is
				// requested.
				string val = mt . GetSubTag ( "q" ) ;
				if ( val . Length > 0 )
					ff = ff . Append ( val , " " ) ;
				}

			// Inversion comes last, so it works on the complete name string, including any comma
			// added above.
			if ( invert )
				ff = InvertAuthorName ( ff ) ;
			return ff ;
			}

		/// <summary>
		/// Reorders "Surname I. O." into initials first. The string is split on periods, commas and
		/// spaces, and only two- or three-part results with a surname longer than one character are
		/// rearranged.
		/// </summary>
		public string InvertAuthorName ( string s )
			{
			/// <summary>
			/// Инвертирование имени автора из формата Фамилия И.О. в И.О. Фамилия
			/// </summary>
			/// <param name="s">Исходная строка</param>
			/// <returns>Инвертированная строка</returns>
			string res = "" ;
			// Keeps a space between the initials when the text after the first space already
			// contains ". ". Otherwise the IOSpace setting decides.
			string IOSep = s . Div2 ( " " ) . IndexOf ( ". " ) > 0 ? " " : "" ;
			if ( tt . IsOff ( IOSep ) )
				IOSep = bIOSpace ? " " : "" ;
			List<string> au = tt . ToList ( s , "., " , true ) ;

			// ------ формат И. О. Фамилия
			if ( RespShortAuthors )
				{
				// With RespShortAuthors on, each forename is cut to its first letter. Example:
				// parts Иванов, Иван, Петрович give "И." + separator + "П. Иванов".
				if ( au . Count == 2 && au [ 0 ] . Length > 1 && au [ 1 ] . Length >= 1 )
					res = au [ 1 ] [ 0 ] . ToString ( ) + @". " + au [ 0 ] ;
				else if ( au . Count == 3 && au [ 0 ] . Length > 1 && au [ 1 ] . Length >= 1 && au [ 2 ] . Length >= 1 )
					res = au [ 1 ] [ 0 ] . ToString ( ) + @"." + IOSep + au [ 2 ] [ 0 ] . ToString ( ) + @". " + au [ 0 ] ;
				}
			else if ( au . Count == 2 && au [ 0 ] . Length > 1 && au [ 1 ] . Length == 1 )
				res = au [ 1 ] + @". " + au [ 0 ] ;
			else if ( au . Count == 3 && au [ 0 ] . Length > 1 && au [ 1 ] . Length == 1 && au [ 2 ] . Length == 1 )
				res = au [ 1 ] + @"." + IOSep + au [ 2 ] + @". " + au [ 0 ] ;
			// Any other shape, such as four parts or full forenames, is returned unchanged.
			if ( res . Length == 0 )
				res = s ;
			return res ;
			}

		/// <summary>
		/// Sets docType from 901$t. When that is empty it uses BibLevel "a" or "b", and otherwise
		/// "0", so docType is never left empty.
		/// </summary>
		public void DefDocType ( )
			{
			string ff = Rec . GetSubTag ( "901t" ) ;
			if ( string . IsNullOrEmpty ( ff ) )
				{ string bl = Rec . BibLevel ;
				if ( bl == "a" || bl == "b" )
					ff = bl ;
				else
					ff = "0" ; }
			docType = ff ;
			}

		/// <summary>
		/// True when docType shares any single character with str, for example "p" against "pd".
		/// </summary>
		public bool IsDocType ( string str ) => docType . IndexOfAny ( str . ToCharArray ( ) ) >= 0 ;
		/// <summary>
		/// Writes the heading and then the body after br. In RUSMARC, a header built from 029 (type
		/// "p") or 509 (type "0" with record type e or f) replaces the author heading.
		/// </summary>
		public string GetSingleLevelBiblio ( )
			{
			string top = GetTitle ( ) ;
			bool bBold = bold ;
			string res = "" ;
			if ( mf . RUSMARC )
				{
				if ( docType == "p" )
					{
					bool bParallel = ! String . IsNullOrEmpty ( Rec . GetSubTag ( "039a" ) ) ;
					bool bFirst = false ;
					// Each 029 tag with Ind1 "1" is laid out by Ind2. Values 0 and 3 give $c then
					// $b. Value 1 puts $c in front of every $b and separates them with "; ". Value
					// 2 gives a range from the first two $b values.
					foreach ( MarcTag mt in Rec . GetTags ( "029" ) )
						{
						string str = "" ;
						if ( mt . Ind1 == "1" )
							{
							if ( mt . Ind2 == "0" )
								{
								str = mt . GetSubTag ( "c" ) ;
								str = str . MT ( mt . GetSubTag ( "b" ) , " " ) ;
								}
							else if ( mt . Ind2 == "1" )
								{
								List<string> bb = mt . GetSubTags ( "b" ) ;
								string t = "" ;
								string c = mt . GetSubTag ( "c" ) + " " ;
								for ( int i = 0 ; i < bb . Count ; i++ )
									t = t . MT ( c + bb [ i ] , "; " ) ;
								str = str . MT ( t , " " ) ;
								}
							else if ( mt . Ind2 == "2" )
								{
								List<string> bb = mt . GetSubTags ( "b" ) ;
								if ( bb . Count >= 2 )
									{
									string c = mt . GetSubTag ( "c" ) + " " ;
									// Example: c "RU", b values "123" and "125" give "RU 123 - RU
									// 125". With fewer than two $b values the range is left out.
									string ccc = c + bb [ 0 ] + " - " + c + bb [ 1 ] ;
									str = str . MT ( ccc , " " ) ;
									}
								}
							else if ( mt . Ind2 == "3" )
								{
								str = mt . GetSubTag ( "c" ) ;
								str = str . MT ( mt . GetSubTag ( "b" ) , " " ) ;
								}
							if ( bParallel )
								str = str . MT ( mt . GetSubTag ( "a" ) , " " ) ;
							str = str . MT ( mt . GetSubTag ( "d" ) , ", " ) ;
							// bFirst is set after the first tag even when that tag gave no text.
							// Every later non-empty entry is wrapped in parentheses.
							if ( ! String . IsNullOrEmpty ( str ) & bFirst )
								str = "(" + str + ")" ;
							bFirst = true ;
							res = res . MT ( str , " " ) ;
							}
						}
					}

				if ( docType == "0" )
					{
					if ( Rec . RecType == "e" || Rec . RecType == "f" )
						{
						MarcTag mt509 = Rec . GetTag ( "509" ) ;
						res = GetHeaderFromTag509 ( mt509 ) ;
						}
					}

				// A non-empty header gets the bold markers and clears bBold, so the body built
				// below does not bold the title a second time.
				if ( String . IsNullOrEmpty ( res ) == false )
					{
					if ( bBold )
						res = bh + res + bt ;

					bBold = false ;
					top = res ;
					}
				}
			// The field takes bBold before the body is built, so when a header from 029 or 509 has
			// already taken the bold, the title stays plain.
			bold = bBold ;
			top = top . MT ( GetBibInfo ( full , bBold ) , br ) ;
			return top ;
			}

		/// <summary>
		/// RUSMARC only; other formats get "". The heading and this record's title area come first,
		/// then each 423 record's title area after ". ", then, with full set, the remaining areas.
		/// </summary>
		public string GetBiblio423 ( bool bTitle = true )
			{
			string ff = "" ;
			if ( mf . RUSMARC )
				{
				if ( bTitle )
					ff = GetTitle ( ) ;
				// br followed by sp3 puts this record's title area on a new, indented line under
				// the heading.
				ff = ff . MT ( OblZaglAndSvedObOtv ( ) , br + sp3 ) ;
				foreach ( MarcTag mt in Rec . GetTags ( "423" ) )
					{Biblio m = new Biblio ( mt . LinkTagToRec ( ) ) ;
					// Bold is turned off on the linked instance so that its titles are not wrapped
					// in bold markers.
					m . bold = false ;
					ff = ff . MT ( m . OblZaglAndSvedObOtv ( ) , ". " ) ;
					}
				if ( full )
					{
					ff = ff + OblPubl ( ) . CT ( msep , "" ) ;
					ff = ff + OblFizKharact ( ) . CT ( msep , "" ) ;
					ff = ff + OblSeria ( ) . CT ( msep , "" ) ;
					ff = ff + OblPrim ( ) . CT ( msep , "" ) ;
					ff = ff + OblStandartNomer ( ) . CT ( msep , "" ) ;
					ff = ff + ParseTag203 ( ) . CT ( msep , "" ) ;
					}
				ff = AdjustBiblioText ( ff ) ;
				}
			return ff ;
			}

		/// <summary>
		/// Describes a volume as upper part, br, lower part. With a RUSMARC 463 tag, this record's
		/// full description is the upper part and the linked 463 record gives the compressed lower
		/// part. Otherwise the upper record from 461 (or, in MARC21, one built from 773) is
		/// described in full and this record gives the compressed lower part.
		/// </summary>
		public string GetMultilevelBiblioForVol ( )
			{
			string single = "" ;
			string compressed = "" ;
			MarcRecord linkrec = new MarcRecord ( ) ;
			if ( mf . RUSMARC )
				{
				MarcTag repRec = Rec . GetTag ( "463" ) ;
				if ( ! repRec . IsEmpty ( ) )
					{
					single = GetSingleLevelBiblio ( ) ;
					linkrec = repRec . LinkTagToRec ( ) ;
					Biblio m = new Biblio ( linkrec ) ;
					// The linked instance copies the caller's formatting. Without this call it
					// would keep the constructor's defaults.
					m . Init ( full , bold , bh , bt , br ) ;
					compressed = m . GetCompressedBiblio ( ) ;
					}
				else
					{
					linkrec = GetHighDoc ( "461" ) ;
					if ( ! linkrec . IsEmpty ( ) )
						{
						Biblio m = new Biblio ( linkrec ) ;
						m . Init ( full , bold , bh , bt , br ) ;
						single = m . GetSingleLevelBiblio ( ) ;
						}

					compressed = GetCompressedBiblio ( ) ;
					}
				}
			else
				{
				linkrec = GetHighDoc ( "461" ) ;
				if ( linkrec . IsEmpty ( ) )
					linkrec = GetRecFrom773 ( ) ;
				if ( ! linkrec . IsEmpty ( ) )
					{
					Biblio m = new Biblio ( linkrec ) ;
					m . Init ( full , bold , bh , bt , br ) ;
					single = m . GetSingleLevelBiblio ( ) ;
					}

				compressed = GetCompressedBiblio ( ) ;
				}

			return single . MT ( compressed , br ) ;
			}

		/// <summary>
		/// The set's own description comes first, then one compressed description per lower record,
		/// each after br. The lower instances are not given this instance's formatting.
		/// </summary>
		public string GetMultilevelBiblioForMultiVol ( )
			{
			string res = GetSingleLevelBiblio ( ) ;
			List<MarcRecord> lowDocs = Rec . GetLowDocs ( ) ;
			for ( int i = 0 ; i < lowDocs . Count ; i++ )
				{
				Biblio m = new Biblio ( lowDocs [ i ] ) ;
				string val = m . GetCompressedBiblio ( ) ;
				res = res . MT ( val , br ) ;
				}

			return res ;
			}

		/// <summary>
		/// RUSMARC periodical: the upper 461 record's full description, then br, then this issue's
		/// specification. MARC21 uses the single-level layout.
		/// </summary>
		public string GetMultiLevelBiblioForPeriodicals ( )
			{
			string res = "" ;
			if ( mf . RUSMARC )
				{
				string str = "" ;
				MarcRecord docRec = GetHighDoc ( "461" ) ;
				if ( ! docRec . IsEmpty ( ) )
					{
					Biblio m = new Biblio ( docRec ) ;
					m . Init ( full , bold , bh , bt , br ) ;
					str = m . GetSingleLevelBiblio ( ) ;
					}
				string spec = GetSpecificationForPeriodicals ( ) ;
				res = str . MT ( spec , br ) ;
				}
			else
				res = GetSingleLevelBiblio ( ) ;
			return res ;
			}

		public string OblPubl ( )
			{
			return GetPubl ( true ) ;
			}
		/// <summary>
		/// Extent, then other physical details after " : ", dimensions after " ; ", and
		/// accompanying material after " + ". MARC21 reads 300 a/b/c/e and RUSMARC reads 215
		/// a/c/d/e.
		/// </summary>
		public string OblFizKharact ( )
			{
			return Rec . GetSubTag ( mf . URT ( "300a" , "215a" ) ) . MT ( Rec . GetSubTag ( mf . URT ( "300b" , "215c" ) ) , s_colon ) . MT ( Rec . GetSubTag ( mf . URT ( "300c" , "215d" ) ) , s_semc ) . MT ( Rec . GetSubTag ( mf . URT ( "300e" , "215e" ) ) , " + " ) ;
			}

		/// <summary>
		/// Each series tag (MARC21 440, RUSMARC 225) becomes one parenthesized entry, and entries
		/// are separated by spaces. The text is $a, then parallel titles from $d after "=", then
		/// the subfields listed in rc in the order they occur in the tag.
		/// </summary>
		public string OblSeria ( )
			{
			string res = "" ;
			string s ;
			string rc = "efnhpivx";
			foreach ( MarcTag mt in Rec . GetTags ( mf . URT ( "440" , "225" ) ) )
				{
				s = mt . GetSubTag ( "a" ) ;
				s = s . MT ( mt . GetSubTags ( "d" , "=" ) , "=" ) ;
				string val;
				string sSeporator;
				for ( int i = 0 ; i < mt . Count ; i++ )
					{
					MarcSubtag sub = mt . GetAt ( i ) ;
					string id = sub . Code ;
					val = sub . Val ;
					// $a and $d are not in rc, so the loop does not add them a second time.
					if ( rc . IndexOf ( id ) >= 0 )
						{
                        // Series subfields get separators by code. Before any title text, only $x
                        // gets a prefix ("ISSN "). Once text exists, $x is introduced by ", ISSN
                        // ".
                        sSeporator = GetSerialSeparator ( id , tt . IsOn ( s ) ) ;
                        s += val . CT ( sSeporator , "" ) ;
                        }

					}

				res = res . MT ( s . CT ( "(" , ")" ) , " " ) ;
				}

			// MARC21 490 series use a fixed order: $a, ", ISSN " $x, " ; " $v, ", " $n, ". " $p.
			// The order of subfields in the tag does not matter here.
			if ( mf . MARC21 )
				{
				string ser = "" ;
				foreach ( MarcTag mt in Rec . GetTags ( "490" ) )
					{
					s = mt . GetSubTag ( "a" ) ;
					s += mt . GetSubTag ( "x" ) . CT ( ", ISSN " , "" ) ;
					s += mt . GetSubTag ( "v" ) . CT ( s_semc , "" ) ;
					s += mt . GetSubTag ( "n" ) . CT ( ", " , "" ) ;
					s += mt . GetSubTag ( "p" ) . CT ( ". " , "" ) ;
					ser = ser . MT ( s . CT ( "(" , ")" ) , " " ) ;
					}
				res = res . MT ( ser , " " ) ;
				}
			return res ;
			}

		/// <summary>
		/// Edition statement followed by the additional edition statement after " ; ".
		/// </summary>
		public string OblIzdanie ( )
			{
			return Rec . GetSubTag ( mf . URT ( "250a" , "205a" ) ) . MT ( Rec . GetSubTag ( mf . URT ( "250b" , "205b" ) ) , s_semc ) ;
			}

		/// <summary>
		/// Builds the material-specific area in this order: cartographic data for record types e
		/// and f, music data, RUSMARC 239a (or 229a when 239a is empty) for types "p" and "d", and
		/// finally numbering from 362/207 $a and $z joined by ", ".
		/// </summary>
		public string OblSpecSved ( )
			{
			string ff = "" ;
			if ( Rec . RecType == "e" || Rec . RecType == "f" )
				ff = Rec . GetSubTags ( mf . URT ( "255abcdefg" , "206a" ) , ";" ) ;

			// Printed music (record types c and d) takes the musical presentation area, as does
			// every MARC21 record that has a 254.
			if ( Rec . RecType == "c" || Rec . RecType == "d" || mf . MARC21 )
				ff = ff . Append ( Rec . GetSubTags ( mf . URT ( "254a" , "208ad" ) , mf . URT ( ";" , "=" ) ) , msep ) ;

			if ( docType == "p" || docType == "d" )
				{
				if ( mf . RUSMARC )
					{
					string aaStr = Rec . GetSubTags ( "239a" , s_semc ) ;
					if ( tt . IsOff ( aaStr ) )
						aaStr = Rec . GetSubTags ( "229a" , s_semc ) ;
					ff = ff . Append ( aaStr , msep ) ;
					}
				}

			MarcTag tg362 = Rec . GetTag ( mf . URT ( "362" , "207" ) ) ;
			ff = ff . Append ( tg362 . GetSubTag ( 'a' ) . Append ( tg362 . GetSubTag ( 'z' ) , ", " ) , msep ) ;
			return ff ;
			}

		/// <summary>
		/// Refreshes the authors, then returns the first author as the heading. The heading ends
		/// with a period and is bolded when bold is on. It is "" when there are four or more
		/// authors, because the title then leads the description.
		/// </summary>
		public string GetTitle ( )
			{
			/// <summary>
			/// Первый автор в виде заголовка описания
			/// </summary>
			/// <returns>Первый автор</returns>
			DefAuths ( ) ;
			if ( aAuth . Count >= 4 && RespCollAuth == false )
				return "" ;

			string res = firstAuth . Trim ( ) ;
			// Example: "Иванов И.И" becomes "Иванов И.И.", and a name already ending in "." is
			// left as it is. The final Replace folds any doubled period into one.
			if ( tt . IsOn ( res ) && ! res . EndsWith ( "." ) )
				res = res + "." ;
			if ( bold && ! String . IsNullOrEmpty ( res ) )
				res = res . CT ( bh , bt ) ;

			return res . Replace ( ".." , "." ) ;
			}
		/// <summary>
		/// Формирование заголовка по тегу 509
		/// </summary>
		/// <param name="mt">Тег 509</param>
		/// <returns></returns>
		public string GetHeaderFromTag509 ( MarcTag mt )
			{
			var s = mt . GetSubTag ( "a" ) ;
			return s;
			}
		/// <summary>
		/// CountAuthors runs first so that aAuth and firstAuth reflect the non-inverted authors
		/// before the analytic or monograph body reads them.
		/// </summary>
		public string GetBibInfo ( bool full , bool bold )
			{
			CountAuthors ( full ) ;

			if ( IsAnalit ( ) )
				return GetArticle ( full ) ;

			return GetMono ( full ) ;
			}

		#region Основные функции библиографического описания

		/// <summary>
		/// Joins the title subfields named by mf.TagTitle with " ; ". For a RUSMARC serial (type
		/// "s"), the linked 461 record's 200$a titles are put in front, separated by ". ".
		/// </summary>
		public string GetHeading ( )
			{
			/// <summary>
			/// Формирование заголовка 200(245)
			/// </summary>
			string str = Rec . GetSubTags ( mf . TagTitle , s_semc ) ;
			if ( mf . RUSMARC && docType == "s" )
				str = Rec . GetAllLinkedSubTags ( "461200a" ) . ToStr ( ". " ) . MT ( str , " " ) ;

			return str ;
			}

		/// <summary>
		/// Builds the title and statement-of-responsibility area. It reads aAuth and firstAuth as
		/// they stand when it is called, and then recomputes them through GetAuthorsForSvedObOtv
		/// near the end.
		/// </summary>
		public string OblZaglAndSvedObOtv ( bool? respAuth = null )
			{
			/// <summary>
			/// Формирование области заглавия и сведений об ответственности
			/// </summary>
			if (respAuth == null)
				respAuth = tt . ToBool ( tt . GetProp ( "BiblioParams.RespAuth" , "yes" ) , false ) ;
			string ff = GetHeading ( ) ;
			if ( String . IsNullOrEmpty ( ff ) )
				return ff ;
			// While bold is on, the title is bolded when it stands in as the heading: with more
			// than three authors, or with no authors at all.
			if ( bold && ( aAuth . Count > 3 || ( aAuth . Count == 0 && String . IsNullOrEmpty ( firstAuth ) ) ) )
				ff = bh + ff + bt ;
			if ( full && ! NewGost )
				{
				string s1 = Rec . GetSubTag ( mf . URT ( "245h" , "200b" ) ) ;
				// The general material designation is bracketed unless it already contains "[",
				// and follows the title after one space.
				if ( s1 . IndexOf ( '[' ) < 0 )
					s1 = s1 . CT ( "[" , "]" ) ;
				ff = ff . MT ( s1 , " " ) ;
				}

			string bb ;
			if ( mf . MARC21 )
				{ bb = Rec . GetSubTag ( "245o" ) ;
				if ( String . IsNullOrEmpty ( bb ) )
					{
					foreach ( MarcTag mt in Rec . GetTags ( "246" ) )
						if ( mt . Ind2 == "1" )
							{ string val = mt . GetSubTag ( 'a' ) ;
							if ( ! String . IsNullOrEmpty ( val ) )
								{
								if ( ! String . IsNullOrEmpty ( bb ) )
									bb += " = " ;
								bb += val ;
								}
							}
					}
				}
			else
				bb = Rec . GetSubTags ( "200d" , " = " ) ;
			// bb is cleared after it is used as the parallel title. Otherwise, when full is false,
			// the same text would be appended again below as the responsibility statement.
			if ( ! String . IsNullOrEmpty ( bb ) )
				{
				ff = ff + " = " + bb ;
				bb = "" ;
				}

			// Other title information, added only in full mode, each part after " : ".
			if ( full )
				ff += Rec . GetSubTags ( mf . URT ( "245b" , "200e" ) , s_colon ) . CT ( s_colon ) ;

			if ( docType == "p" )
				{
				// For type "p", the 013 and 084 subfields follow the title after ": ".
				ff = ff . Append ( Rec . GetTag ( "013" ) . GetSubTags ( "cab" , " " , 1 ) , ": " ) ;
				ff = ff . Append ( Rec . GetTag ( "084" ) . GetSubTags ( "2a" , " " , 1 ) , ": " ) ;
				}
			if ( mf . MARC21 )
				ff += Rec . GetSubTag ( "245k" ) . CT ( s_colon ) ;

			ff = ff . Append ( GetParts ( ) , ". " ) ;


			if ( full )
				{
				// Responsibility statement from 245$c or 200$f. RUSMARC adds 200$g after " ; ".
				bb = Rec . GetSubTags ( mf . URT ( "245c" , "200f" ) , s_semc ) ;
				if ( mf . RUSMARC )
					bb = bb + Rec . GetSubTags ( "200g" , s_semc ) . CT ( s_semc ) ;
				}

			string aStr = "" ;
			if ( respAuth == true && full )
				aStr = GetAuthorsForSvedObOtv ( ) ;
			// Authors come first, then the statements from the record after "; ", and the whole
			// group is added after " / ".
			bb = aStr . MT ( bb , "; " ) ;

			ff += bb . CT ( " / " ) ;
			return ff ;
			}

		/// <summary>
		/// Notes are driven by a comma-separated list of subfield codes, taken from
		/// BiblioParams.AreaOfNotes or from its ".marc21" or ".rusmarc" form. When neither is set,
		/// the area is "". Values of one code are joined with "; ", and separate codes are joined
		/// with msep.
		/// </summary>
		public string OblPrim ( )
			{
			/// <summary>
			/// Формирование области примечаний
			/// </summary>
			string s = tt.GetProp("BiblioParams.AreaOfNotes", "");
			if (tt.IsOff(s))
				s = tt.GetProp("BiblioParams.AreaOfNotes"+ mf.URT (".marc21" , ".rusmarc"), "");
			if (tt.IsOff(s))
				return "";


			List<string> ss = s.ToList("," , true , true);
			string res = "";
			for ( int i = 0 ; i < ss.Count() ; i++ )
				{ List<string> ll = Rec . GetAllSubTags ( ss [ i ] ) ;
				if ( ll . Count > 0 )
					{ // Формирование url-унифицированного указателя ресурса.

					// Each 856$u value is shown with a "URL: " prefix.
					if ( ss [ i ] . Equals ( "856u" ) )
						ll = ll . ConvertAll ( x => "URL: " + x ) . ToList ( ) ;
					}

				res = res . MT ( ll . ToStr ( "; " ) , msep ) ; }

			// RUSMARC always adds these subfields after the configured notes, separated by msep.
			if ( mf . RUSMARC )
				{ var ff = Rec . GetAllSubTags ( "0109 0119 0139 0159 0169 0179" ) ;
				res = res . MT ( ff . ToStr ( msep ) , msep ) ;
				}

			return res ;
			}

		/// <summary>
		/// Получение значений для цены документа из каталога или по заданому инвентарному номеру, в случае удачного нахождения либо значение цены, либо пустая строка
		/// </summary>
		/// <returns>Строка со значением цены либо пустая строка. </returns>
		public string GetCatPrice ( string pr = "" )
			{
			int showCatPrice = tt . ToInt ( tt.GetProp("BiblioParams.ShowPrice", "") , 0 ) ;
			string res = "" ;
			string catPrice = pr ;

			// выход, если цену отображать не надо
			if ( showCatPrice == 0 )
				return res ;

			if ( showCatPrice == 1 || showCatPrice == 2 )
				if ( tt . IsEmpty ( catPrice ) == false )
					return catPrice ;

			// для покупной литературы цена обычно проставлена в MARC-записи
			if ( showCatPrice == 1 || showCatPrice == 2 )
				{
				// Only the first value is used, for example the first 020$c in MARC21 or the first
				// of 010$d/011$d in RUSMARC.
				List<string> subFields = Rec . GetAllSubTags ( mf . URT ( "020c" , "010d 011d" ) ) ;
				if ( subFields . Count != 0 )
					res = subFields [ 0 ] ;

				// Mode 1 stops here even when nothing was found. Mode 2 goes on to the table only
				// when the record has no price.
				if ( showCatPrice == 1 || ( tt . IsEmpty ( res ) == false ) ) // если цена в записи найдена - выходим
					return res ;
				}

			// Without a positive DocId no query is run, and the result stays "" or keeps the value
			// from the record.
			if ( showCatPrice == 2 || showCatPrice == 3 )
				if ( Rec . DocId > 0 )
					{
					string sqlStr = string . Format ( "SELECT T876c FROM INV WHERE DOC_ID={0} AND T876c IS NOT NULL AND T876c <> ''" , Rec . DocId ) ;
					res = db . conn . GetString ( sqlStr ) ;
					}

			return res ;
			}

		/// <summary>
		/// Builds the standard number area in this order: ISBN, ISSN, publisher numbers, the
		/// RUSMARC 017 identifiers, the music and report numbers for each format, and the price
		/// last after " : ". Each group is built separately and then appended to the text collected
		/// so far.
		/// </summary>
		public string OblStandartNomer ( )
			{
			/// <summary>
			/// Формирование области "Стандартный номер(SN) и цена"
			/// </summary>
			string err = "(ошибоч." + ")";
			string otmenen = "(отмен.)";
			string nodata = "Н.д.";
			string price = GetCatPrice ( "" ) ;
			string bStr = "";
			List<string> sVal1 = new List<string> ( );
			List<string> sVal2 = new List<string> ( );
			List<string> aVals = new List<string> ( );

			string sS1 = "";
			if ( mf . MARC21 )
				{
				// MARC21 020: valid numbers from $a come first, then the numbers from $z, labelled
				// with err.
				foreach ( MarcTag marcTag in this . Rec . GetTags ( "020" ) )
					{
					List<string> strs = marcTag . GetSubTags ( "z" ) ;
					if ( strs . Count > 0 )
						{
						for ( int i = 0 ; i < strs . Count ; i++ )
							sVal1 . Add ( "ISBN " + strs [ i ] + err ) ;
						}

					string sS0 = marcTag . GetSubTag ( 'a' ) ;
					if ( tt . IsEmpty ( sS0 ) == false )
						aVals . Add ( "ISBN " + sS0 ) ;
					}

				if ( aVals . Count > 0 )
					sS1 = tt . ToStr ( aVals , msep ) ;
				if ( sVal1 . Count > 0 )
					{
					string s = tt . ToStr ( sVal1 , msep ) ;
					sS1 = tt . MT ( sS1 , s , msep ) ;
					}
				}
			else
				{
				foreach ( MarcTag marcTag in this . Rec . GetTags ( "010" ) )
					{
					List<string> strs = marcTag . GetSubTags ( "z" ) ;
					if ( strs . Count > 0 )
						{
						for ( int i = 0 ; i < strs . Count ; i++ )
							sVal1 . Add ( "ISBN " + strs [ i ] + err ) ;
						}

					string sS0 = marcTag . GetSubTag ( 'a' ) ;
					if ( tt . IsEmpty ( sS0 ) == false )
						{
						// RUSMARC 010$b is placed in parentheses after the number. Example: a
						// "978-5-00-000000-0" with b "в пер." gives "ISBN 978-5-00-000000-0 (в
						// пер.)".
						string sStr2 = marcTag . GetSubTag ( 'b' ) ;
						if ( tt . IsEmpty ( sStr2 ) == false )
							sS0 = sS0 + " (" + sStr2 + ")" ;
						aVals . Add ( "ISBN " + sS0 ) ;
						}
					}

				if ( aVals . Count > 0 )
					sS1 = tt . ToStr ( aVals , msep ) ;
				if ( sVal1 . Count > 0 )
					{
					string s = tt . ToStr ( sVal1 , msep ) ;
					sS1 = tt . Append ( sS1 , s , msep ) ;
					}
				}

			bStr = tt . MT ( bStr , sS1 , msep ) ;
			sVal2 . Clear ( ) ;
			sVal1 . Clear ( ) ;
			aVals . Clear ( ) ;

			string sS3;
			string sS4;
			if ( mf . MARC21 )
				{
				sS1 = "";
				// MARC21 022: $y is labelled with err and $z with otmenen, and the order is valid
				// numbers, then $y, then $z.
				foreach ( MarcTag marcTag in this . Rec . GetTags ( "022" ) )
					{
					List<string> strs = marcTag . GetSubTags ( "y" ) ;
					if ( strs . Count > 0 )
						{
						for ( int i = 0 ; i < strs . Count ; i++ )
							sVal2 . Add ( "ISSN " + strs [ i ] + err ) ;
						}

					strs = marcTag . GetSubTags ( "z" ) ;
					if ( strs . Count > 0 )
						{
						for ( int i = 0 ; i < strs . Count ; i++ )
							sVal1 . Add ( "ISSN " + strs [ i ] + otmenen ) ;
						}

					string sS0 = marcTag . GetSubTag ( 'a' ) ;
					if ( tt . IsEmpty ( sS0 ) == false )
						aVals . Add ( "ISSN " + sS0 ) ;
					}

				if ( aVals . Count > 0 )
					sS1 = tt . ToStr ( aVals , msep ) ;
				if ( sVal2 . Count > 0 )
					{
					sS3 = tt . ToStr ( sVal2 , msep ) ;
					sS1 = tt . Append ( sS1 , sS3 , msep ) ;
					}

				if ( sVal1 . Count > 0 )
					{
					sS4 = tt . ToStr ( sVal1 , msep ) ;
					sS1 = tt . MT ( sS1 , sS4 , msep ) ;
					}
				}
			else
				{
				sS1 = "";
				// RUSMARC 011 uses the labels the other way round: $y gets otmenen and $z gets
				// err.
				foreach ( MarcTag marcTag in this . Rec . GetTags ( "011" ) )
					{
					List<string> strs = marcTag . GetSubTags ( "y" ) ;
					if ( strs . Count > 0 )
						{
						for ( int i = 0 ; i < strs . Count ; i++ )
							sVal2 . Add ( "ISSN " + strs [ i ] + otmenen ) ;
						}

					strs . Clear ( ) ;
					strs = marcTag . GetSubTags ( "z" ) ;
					if ( strs . Count > 0 )
						{
						for ( int i = 0 ; i < strs . Count ; i++ )
							sVal1 . Add ( "ISSN " + strs [ i ] + err ) ;
						}

					string sS0 = marcTag . GetSubTag ( 'a' ) ;
					if ( tt . IsEmpty ( sS0 ) == false )
						aVals . Add ( "ISSN " + sS0 ) ;
					}

				if ( aVals . Count > 0 )
					sS1 = tt . ToStr ( aVals , msep ) ;
				if ( sVal2 . Count > 0 )
					{
					sS3 = tt . ToStr ( sVal2 , msep ) ;
					sS1 = tt . MT ( sS1 , sS3 , msep ) ;
					}

				if ( sVal1 . Count > 0 )
					{
					sS4 = tt . ToStr ( sVal1 , msep ) ;
					sS1 = tt . MT ( sS1 , sS4 , msep ) ;
					}
				}

			bStr = bStr . MT ( sS1 , msep ) ;
			sS1 = "";
			if ( mf . MARC21 )
				{
				foreach ( MarcTag marcTag in this . Rec . GetTags ( "028" ) )
					{
					string sS0 = marcTag . GetSubTag ( 'a' ) ;
					// A number whose first indicator is "2" gets the nodata prefix.
					if ( ! sS0 . IsEmpty ( ) && marcTag . Ind1 == "2" )
						sS0 = nodata + " " + sS0 ;
					sS1 = sS1 . MT ( sS0 , msep ) ;
					}
				}
			else
				{
				foreach ( MarcTag marcTag in this . Rec . GetTags ( "071" ) )
					{
					string sS0 = marcTag . GetSubTag ( 'a' ) ;
					if ( ! sS0 . IsEmpty ( ) && marcTag . Ind1 == "2" )
						sS0 = nodata + " " + sS0 ;
					sS1 = sS1 . MT ( sS0 , msep ) ;
					}
				}

			bStr = bStr . MT ( sS1 , msep ) ;
			if ( mf . RUSMARC )
				{
				foreach ( MarcTag marcTag in this . Rec . GetTags ( "017" ) )
					{
					string sS0 = marcTag . GetSubTag ( 'a' ) ;
					if ( tt . IsOn ( sS0 ) )
						{
						// The source code in $2 comes before the 017 identifier, separated by a
						// space.
						sS0 = tt . Append ( marcTag . GetSubTag ( "2" ) , sS0 , " " ) ;
						bStr = tt . Append ( bStr , sS0 , msep ) ;
						}
					}
				}

			if ( mf . MARC21 )
				{
				sS3 = bStr;
				bStr = "";
				foreach ( MarcTag marcTag in this . Rec . GetTags ( "024" ) )
					{
					sS4 = marcTag . GetSubTag ( 'a' ) ;
					// 024 tags with an empty $a are skipped, except those with Ind1 "2". Those
					// fall back to $z and then carry the err label.
					if ( tt . IsOff ( sS4 ) && marcTag . Ind1 != "2" )
						continue;
					if ( marcTag . Ind1 == "2" )
						{
						bool bErr = false;
						if (tt.IsEmpty (sS4))
							{
							sS4 = marcTag.GetSubTag ('z');
							if (!tt.IsEmpty (sS4))
								bErr = true;
							}

						sS4 = sS4.CT ("ISMN ");
						// Qualifier $b in parentheses, followed by $c (terms) after " : ".
						string b = marcTag.GetSubTag ('b').CT ("(", ")").MT (marcTag.GetSubTag ('c'), s_colon);

						sS4 = sS4.MT (b , s_colon);
						if (bErr)
							sS4 += err;
						}
					else if (marcTag.Ind1 == "7")
						sS4 = marcTag.GetSubTag ("2").Append (sS4 , " ");

					bStr = bStr.MT (sS4 , msep);

					}
				bStr = sS3.MT (bStr , msep);

				sS3 = bStr;
				bStr = "";
				foreach ( MarcTag marcTag in this . Rec . GetTags ( "027" ) )
					{
					bool bErr = false;
					sS4 = marcTag.GetSubTag ('a');
					if (tt.IsEmpty (sS4))
						{
						sS4 = marcTag.GetSubTag ('z');
						if (!tt.IsEmpty (sS4))
							bErr = true;
						}

					sS4 = sS4.CT ("STRN ");
					string sStr2 = marcTag.GetSubTag ('b').CT ("(", ")").MT (marcTag.GetSubTag ('c'), s_colon);
					sS4 = sS4.MT (sStr2 , s_colon);
					if (bErr)
						sS4 += err;
					bStr = bStr.MT (sS4 , msep);
					}
				bStr = sS3.MT (bStr , msep);
				}

			if (mf.RUSMARC)
				{
				sS3 = bStr;
				bStr = "";
				foreach (MarcTag marcTag in this.Rec.GetTags ("013"))
					{
					bool bErr = false;
					sS4 = marcTag.GetSubTag ('a');
					if (tt.IsEmpty (sS4))
						{
						sS4 = marcTag.GetSubTag ('z');
						if (!tt.IsEmpty (sS4))
							bErr = true;
						}

					sS4 = sS4.CT ("ISMN ");
					string sStr2 = marcTag.GetSubTag ('b').CT ("(", ")").MT (marcTag.GetSubTag ('d'), s_colon);
					sS4 = sS4.MT (sStr2 , s_colon);
					if (bErr)
						sS4 += err;
					bStr = bStr.MT (sS4 , msep);
					}
				bStr = sS3.MT (bStr , msep);
				}

			if (mf.MARC21)
				{
				sS3 = bStr;
				bStr = "";
				foreach (MarcTag marcTag in Rec.GetTags ( "013" ))
					{
					// MARC21 013 is used only when Ind1 is "0". The value is labelled ISRC, with
					// $d in parentheses and $c after " : ".
					if (marcTag.Ind1 == "0")
						{
						bool bErr = false;
						sS4 = marcTag.GetSubTag ('a');
						if (tt.IsEmpty (sS4))
							{
							sS4 = marcTag.GetSubTag ('z');
							if (!tt.IsEmpty (sS4))
								bErr = true;
							}

						sS4 = sS4.CT ("ISRC ");
						string val = marcTag.GetSubTag ('d').CT ("(", ")").MT (marcTag.GetSubTag ('c'), s_colon);
						sS4 = sS4.MT (val , s_colon);

						if (bErr)
							sS4 += err;
						bStr = bStr.MT (sS4 , msep);
						}
					}
				bStr = sS3.MT (bStr , msep);
				}

			if (mf.RUSMARC)
				{
				sS3 = bStr;
				bStr = "";
				foreach (MarcTag marcTag in this.Rec.GetTags ("015"))
					{
					bool bErr = false;
					sS4 = marcTag.GetSubTag ('a');
					if (tt.IsEmpty (sS4))
						{
						sS4 = marcTag.GetSubTag ('z');
						if (!tt.IsEmpty (sS4))
							bErr = true;
						}

					sS4 = sS4.CT ("ISRN ");
					string val = marcTag.GetSubTag ('b').CT ("(", ")").MT (marcTag.GetSubTag ('d'), s_colon);
					// RUSMARC 015 and 016 also add $9 after ", " behind the qualifier and terms.
					val = val.MT (marcTag.GetSubTag ('9'), ", ");

					sS4 = sS4.MT (val , s_colon);
					if (bErr)
						sS4 += err;
					bStr = bStr.MT (sS4 , msep);
					}
				bStr = sS3.MT (bStr , msep);

				sS3 = bStr;
				bStr = "";
				foreach (MarcTag marcTag in this.Rec.GetTags ("016"))
					{
					bool bErr = false;
					sS4 = marcTag.GetSubTag ('a');
					if (tt.IsEmpty (sS4))
						{
						sS4 = marcTag.GetSubTag ('z');
						if (!tt.IsEmpty (sS4))
							bErr = true;
						}

					sS4 = sS4.CT ("ISRC ");
					string b = marcTag.GetSubTag ('b').CT ("(", ")").MT (marcTag.GetSubTag ('d'), s_colon);
					b = b.MT (marcTag.GetSubTag ('9'), ", ");

					sS4 = sS4.MT (b , s_colon);
					if (bErr)
						sS4 += err;
					bStr = bStr.MT (sS4 , msep);
					}
				bStr = sS3.MT (bStr , msep);
				}

			// The price always comes last, after " : ".
			bStr = bStr.MT (price , s_colon);
			return bStr;

			}

		#endregion

		#region Библиографическое описание для раздела Включения

		/// <summary>
		/// Returns the upper record for a linked document. In RUSMARC the record linked through the
		/// given tag is used, and it is replaced by its own upper record when the linked record has
		/// a 0010 value and that upper record is not empty. Without the tag, or in MARC21,
		/// Rec.GetHighDoc is used.
		/// </summary>
		public MarcRecord GetHighDoc ( string tag = "461" )
			{
			/// <summary>
			/// Структура развертывания записи документа для основной записи, входящей во множественную запись
			/// </summary>
			/// <param name="tag">Код тега содержащий ссылку на запись документа</param>        
			if ( mf . RUSMARC )
				{
				MarcTag mt = Rec . GetTag ( tag ) ;
				if ( ! mt . IsEmpty ( ) )
					{
					MarcRecord r = mt . LinkTagToRec ( ) ;

					//проверка на существование записи по выбранному тегу например часть многотомного
					if ( !tt . IsEmpty ( r . GetSubTag ( "0010" ) ) )
						{
						MarcRecord rr = r.GetHighDoc ();
						if (!rr.IsEmpty ())
							r = rr;
						}
					return r;
					}

				return Rec.GetHighDoc ();
				}

			return Rec.GetHighDoc ();
			}

		/// <summary>
		/// Short description of a part. It starts with the volume designation followed by " : ",
		/// then the title, parallel titles, other title information and parts. With full set it
		/// adds responsibility, edition, publication, physical description, series, notes and
		/// numbers. It ends indented by sp3 and passed through AdjustBiblioText.
		/// </summary>
		public string GetCompressedBiblio ( )
			{
			///<summary>
			/// описание вложенного документа
			/// </summary>
			string res = "" ;
			string sStr = "" ;
			if ( mf . RUSMARC )
				{
				List<string> ss2 = Rec . GetAllLinkedSubTags ( "461200v" ) ;
				if ( ss2 . Count > 0 )
					sStr = ss2 [ 0 ] ;
				if ( tt . IsEmpty ( sStr ) )
					sStr = Rec . GetSubTag ( "200v" ) ;

				// The volume designation is dropped when it equals the record's own 200$a,
				// ignoring case, so the same text is not printed twice.
				if ( String . Compare ( Rec . GetSubTag ( "200a" ) , sStr , true ) == 0 )
					sStr = "" ;
				}
			else
				{
				sStr = Rec . GetSubTag ( "773g" ) ;
				if ( tt . IsOn ( sStr ) )
					{
					string rec = Rec . GetSubTag ( "245a" ) ;
					if ( tt . Equ ( sStr , rec ) )
						sStr = "" ;
					}
				}

			if ( tt . IsEmpty ( sStr ) == false )
				sStr = sStr + " : " ;
			res = res + sStr ;
			if ( mf . RUSMARC )
				{
				// A RUSMARC record with 423 tags is described by GetBiblio423 without its author
				// heading. Bold is switched off only for that call and then restored.
				if ( ! Rec . GetTag ( "423" ) . IsEmpty ( ) )
					{
					bool bb = bold;
					bold = false ;
					res = res + GetBiblio423 ( false ) ;
					bold = bb;
					return res;
					}
				}

			res += Rec . GetSubTags ( mf . TagTitle , "; " ) ;
			if ( mf . RUSMARC )
				res = res . Append ( Rec . GetSubTags ( "200d" , " = " ) , " = " ) ;
			else
				{
				// Only the first 246 tag is read, and its titles are used only when its Ind2 is
				// "1".
				MarcTag mt = Rec . GetTag ( "246" ) ;
				if ( mt . Ind2 == "1" )
					res = res . Append ( mt . GetSubTags ( "a" , " = " ) , " = " ) ;
				}
			res = res + Rec . GetSubTags ( mf . URT ( "245b" , "200e" ) , " : " ) . CT ( " : " , "" ) ;

			string parts = GetParts ( ) ;
			res = res . Append ( parts , ". " ) ;

			if ( full )
				{
				res = res + Rec . GetSubTag ( mf . URT ( "245c" , "200f" ) ) . CT ( " / " , "" ) ;
				res = res + OblIzdanie ( ) . CT ( msep , "" ) ;
				res = res . Append ( GetPubl ( ) , msep ) ;

				res = res + OblFizKharact ( ) . CT ( msep , "" ) ;
				res = res + OblSeria ( ) . CT ( msep , "" ) ;
				res = res + OblPrim ( ) . CT ( msep , "" ) ;
				res = res + OblStandartNomer ( ) . CT ( msep , "" ) ;
				}

			// The technical part from 029 goes in front of everything else, including the volume
			// designation.
			string sStr1 = GetNormTehnPart ( ) ;
			if ( tt . IsEmpty ( sStr1 ) == false )
				res = sStr1 . MT ( res , ". " ) ;

			res = sp3 + res ;
			res = res + ParseTag203 ( ) . CT ( msep , "" ) ;
			res = AdjustBiblioText ( res ) ;
			return res ;
			}

		/// <summary>
		/// Adds a final period and folds repeated periods. Example: "&lt;b&gt;Иванов.&lt;/b&gt;"
		/// becomes "&lt;b&gt;Иванов&lt;/b&gt;.". A real ellipsis is swapped out first and restored
		/// at the end, because the ".." replacement would otherwise shrink "..." to "..".
		/// </summary>
		public string AdjustBiblioText ( string val )
			{
			val = val + "." ;
			val = val . Replace ( "..." , "\n\n\n|||" ) ;
			val = val . Replace ( "." + bt + "." , bt + "." ) ;
			val = val . Replace ( ".." , "." ) ;
			val = val . Replace ( ". ." , ". " ) ;
			val = val . Replace ( "\n\n\n|||" , "..." ) ;
			return val ;
			}

		/// <summary>
		/// Builds a MARC21 record from the 773 subfields: t as the title, a as the author, d as the
		/// publication, z as ISBN, x as ISSN, h as extent, b as edition, n as a note and k as the
		/// series. The record stays empty when there is no 773 or no $t, and callers test for that
		/// with IsEmpty.
		/// </summary>
		public MarcRecord GetRecFrom773 ( )
			{
			// формирование записи источника по полю 773 при отсутствии связей
			MarcRecord res = new MarcRecord ( ) ;
			MarcTag tg773 = Rec . GetTag ( "773" ) ;
			if ( tg773 . IsEmpty ( ) )
				return res ;
			string sStr = tg773 . GetSubTag ( 't' ) ;
			if ( tt . IsEmpty ( sStr ) )
				return res ;
			res . SetSubTag ( "245a" , sStr ) ;
			res . SetSubTag ( "100a" , tg773 . GetSubTag ( 'a' ) ) ;
			res . SetSubTag ( "260a" , tg773 . GetSubTag ( 'd' ) ) ;
			res . SetSubTag ( "020a" , tg773 . GetSubTag ( 'z' ) ) ;
			res . SetSubTag ( "022a" , tg773 . GetSubTag ( 'x' ) ) ;
			res . SetSubTag ( "300a" , tg773 . GetSubTag ( 'h' ) ) ;
			res . SetSubTag ( "250a" , tg773 . GetSubTag ( 'b' ) ) ;
			res . SetSubTag ( "500a" , tg773 . GetSubTag ( 'n' ) ) ;
			res . SetSubTag ( "440a" , tg773 . GetSubTag ( 'k' ) ) ;
			return res ;
			}

		/// <summary>
		/// Specification of a periodical issue. It has the 200 $e/$h/$i details and, when a 461
		/// link exists, the upper record's volume with this record's 200$a (dropped when the two
		/// are equal). Then come publication and notes, the sp3 indent, and AdjustBiblioText.
		/// </summary>
		public string GetSpecificationForPeriodicals ( )
			{
			// описание характеристик периодического издания для вложенной записи
			string res = "" ;
			MarcTag mt = Rec . GetTag ( "200" ) ;
			string ff = mt . GetSubTags ( "e" ) . ToStr ( s_colon ) ;
			ff = ff . Append ( mt . GetSubTag ( "h" ) , ". " ) ;
			ff = ff . Append ( mt . GetSubTags ( "i" ) . ToStr ( ". " ) , " : " ) ;
			if ( ! Rec . GetTag ( "461" ) . IsEmpty ( ) )
				{
				string ll = "" ;
				List<string> ss = Rec . GetAllLinkedSubTags ( "461200v" ) ;
				if ( ss . Count > 0 )
					ll = ss [ 0 ] ;
				string sStr1 = Rec . GetSubTag ( "200a" ) ;
				if ( tt . Comp ( sStr1 , ll ) == 0 )
					sStr1 = "" ;
				res = ll . MT ( sStr1 , " : " ) ;
				res = res . Append ( ff , " : " ) ;
				}
			else
				res = mt . GetSubTag ( "a" ) . Append ( ff , " : " ) ;
			res = res . MT ( GetPubl ( ) , msep ) ;
			res = res . MT ( OblPrim ( ) , msep ) ;
			res = sp3 + res ;
			res = AdjustBiblioText ( res ) ;
			return res ;
			}

		/// <summary>
		/// Separator placed in front of a series subfield. Before any series text exists, only "x"
		/// gets a prefix ("ISSN "). After that, e gets " : ", f " / ", n, h, p and i ". ", v " ; ",
		/// x ", ISSN ", and any other code a single space.
		/// </summary>
		public string GetSerialSeparator ( string subtag , bool bOn )
			{
			/// <summary>
			/// Формирование разделителей для серии
			/// </summary>
			/// <param name="subtag">код подполя, для которого определяется разделитель</param>
			/// <param name="bOn">признак необходимости формирования разделителя подполя</param>
			/// <returns>разделитель для подполя</returns>
			if (!bOn)
				{ if (tt.Equ (subtag , "x"))
					return "ISSN ";
				return "";
				}

			string result = " ";
			switch (subtag)
				{
				case "e":
					result = s_colon;
					break;
				case "f":
					result = " / ";
					break;
				case "n":
					result = ". ";
					break;
				case "h":
					result = ". " ;
					break;
				case "p":
					result = ". ";
					break;
				case "i":
					result = ". " ;
					break;
				case "v":
					result = s_semc;
					break;
				case "x":
					result = ", ISSN ";
					break;
				}
			return result ;
			}

		/// <summary>
		/// Builds the publication area from every 260 or 210 tag: places joined with " ; ", then
		/// each publisher after " : ", each date after ", ", and then the manufacturer subfields in
		/// parentheses. With full set to false nothing is added, and the result is "".
		/// </summary>
		public string GetPubl ( bool full = true )
			{
			/// <summary>
			/// полная функция формирования данных о публикации для описания экземпляра
			/// </summary>
			string res = "";
			bool bFirst = false ;
			string tag = mf . URT ( "260" , "210" ) ;
			foreach ( MarcTag mt in Rec . GetTags ( tag ) )
				{
				if ( full )
					{
					List<string> vals = mt . GetSubTags ( "a" ) ;
					foreach ( string val in vals )
						{
						// bFirst is true when each later tag starts, so that tag's first place
						// follows " ; ". Example: 210 Москва : Наука, 2001 followed by 210 СПб
						// gives "Москва : Наука, 2001 ; СПб".
						if ( bFirst )
							res += s_semc;
						res += val;
						bFirst = true ;
						}

					vals = mt . GetSubTags ( mf . URT ( "b" , "c" ) ) ;
					foreach ( string val in vals )
						{
						res += s_colon;
						res += val;
						bFirst = true ;
						}

					vals = mt . GetSubTags ( mf . URT ( "c" , "d" ) ) ;
					foreach ( string val in vals )
						{
						res += ", ";
						res += val;
						bFirst = true ;
						}
					}

				bFirst = false ;
				if ( full )
					{
					// The manufacturer subfields are MARC21 e, f, g and RUSMARC e, g, h. All
					// values of the first code come first, then the second code, then the third,
					// joined with " : ".
					string ss = mf . MARC21 ? "efg" : "egh";
					List<string> vals = mt . GetSubTags ( ss [ 0 ] . ToString ( ) ) ;
					vals . AddRange ( mt . GetSubTags ( ss [ 1 ] . ToString ( ) ) ) ;
					vals . AddRange ( mt . GetSubTags ( ss [ 2 ] . ToString ( ) ) ) ;
					string val = tt . ToStr ( vals , s_colon ) ;
					res = res + val . CT ( " (" , ")" ) ;
					}

				bFirst = true ;
				}

			// Strips a leading separator, with its spaces, left when the first publication tag has
			// no place but does have a publisher or date: " : Nauka, 2001" becomes "Nauka, 2001".
			res = res . TrimStart ( ) ;
			if ( res . IndexOfAny ( ",;:" . ToCharArray ( ) ) == 0 )
				{
				res = res . Substring ( 1 ) ;

				res = res . Trim ( ) ;
				}
			return res ;
			}

		/// <summary>
		/// RUSMARC technical part taken from 029 tags, with the same layout as the 029 header in
		/// GetSingleLevelBiblio. It is "" for MARC21 and for any docType without "p".
		/// </summary>
		public string GetNormTehnPart ( )
			{
			/// <summary>
			/// описание технического формата  -  Специфическая область. Параметры носителя, зональные параметры (частные описания в каталоге ИРБИС)
			/// </summary>
			string res = "" ;
			if ( mf . MARC21 )
				return res ;

			if ( IsDocType ( "p" ) )
				{
				bool bParallel = ! String . IsNullOrEmpty ( Rec . GetSubTag ( "039a" ) ) ;
				bool bFirst = false ;
				foreach ( MarcTag mt in Rec . GetTags ( "029" ) )
					{
					string str = "" ;
					if ( mt . Ind1 == "1" )
						{
						if ( mt . Ind2 == "0" )
							{
							str = mt . GetSubTag ( "c" ) ;
							str = str . MT ( mt . GetSubTag ( "b" ) , " " ) ;
							}
						else if ( mt . Ind2 == "1" )
							{
							List<string> ss = mt . GetSubTags ( "b" ) ;
							string s = "" ;
							string par = mt . GetSubTag ( "c" ) + " " ;
							for ( int i = 0 ; i < ss . Count ; i++ )
								s = s . MT ( par + ss [ i ] , "; " ) ;
							str = str . MT ( s , " " ) ;
							}
						else if ( mt . Ind2 == "2" )
							{
							List<string> ss = mt . GetSubTags ( "b" ) ;
							if ( ss . Count >= 2 )
								{
								string par = mt . GetSubTag ( "c" ) + " " ;
								string parFull = par + ss [ 0 ] + " - " + par + ss [ 1 ] ;
								str = str . MT ( parFull , " " ) ;
								}
							}
						else if ( mt . Ind2 == "3" )
							{
							str = mt . GetSubTag ( "c" ) ;
							str = str . MT ( mt . GetSubTag ( "b" ) , " " ) ;
							}
						if ( bParallel )
							str = str . MT ( mt . GetSubTag ( "a" ) , " " ) ;
						str = str . MT ( mt . GetSubTag ( "d" ) , ", " ) ;
						if ( ! String . IsNullOrEmpty ( str ) & bFirst )
							str = "(" + str + ")" ;
						bFirst = true ;
						res = res . MT ( str , " " ) ;
						}
					}
				}
			return res ;
			}

		/// <summary>
		/// Refills aAuth and firstAuth like DefAuths, with optional inversion. It returns true only
		/// when personal authors were found. When it falls back to corporate headings, only the
		/// first corporate tag is looked at.
		/// </summary>
		public bool CountAuthors ( bool full = true , bool inverse = false )
			{
			// Reading aAuth here fills it through DefAuths if it was still null, and the list is
			// then cleared.
			aAuth . Clear ( ) ;

			firstAuth = GetFirstAuthor ( ShowFullAuthName , inverse ) ;
			List<MarcTag> l ;
			string tags = mf . URT ( "100 700" , "700 701" ) ;
			l = Rec . GetTags ( tags ) ;
			foreach ( MarcTag mt in l )
				{
				if ( !mf . MARC21 || tt . IsEmpty ( mt . GetSubTag ( 'e' ) ) )
					{
					string val = GetAuthor ( mt , ShowFullAuthName , inverse ) ;
					if ( ! tt . IsEmpty ( val ) )
						aAuth . Add ( val ) ;
					}
				}
			if ( aAuth . Count != 0 )
				return true ;
			if ( mf . RUSMARC )
				l = Rec . GetTags ( "710 711" ) ;
			else
				{
				l = Rec . GetTags ( "110 710" ) ;
				if ( l . Count == 0 )
					l = Rec . GetTags ( "111 711" ) ;
				}

			int j = 0;
			bool f;
			foreach ( MarcTag mt in l )
				{
				string val = mt . GetSubTag ( 'a' ) ;
				string val1 = val ;
				if ( ! tt . IsEmpty ( val ) )
					{
					f = val . IndexOfAny ( @"«»""".ToCharArray ( ) ) < 0 ;
					val = mt . GetSubTag ( 'b' ) ;
					if ( ! tt . IsEmpty ( val ) )
						val1 += f ? ". " + val : ", " + val ;
					// RUSMARC 710 adds $h after ". " behind the subordinate unit.
					if ( mf . RUSMARC && mt . Code == "710" )
						{
						val = mt . GetSubTag ( 'h' ) ;
						if ( tt . IsOn ( val ) )
							val1 = val1 + ". " + val ;
						}

					List<string> exBuf = new List<string> ( ) ;
					string tags1 = mf . URT ( "ndc" , "cdfe" ) ;
					for ( int k = 0 ; k < tags1 . Length ; k++ )
						{
						val = mt . GetSubTag ( tags1 [ k ] ) ;
						if ( ! tt . IsEmpty ( val ) )
							exBuf . Add ( val ) ;
						}

					if ( exBuf . Count > 0 )
						val1 = val1 + " (" + tt . ToStr ( exBuf , "; " ) + ")" ;
					aAuth . Add ( val1 ) ;
					}

				// This is true only for the first corporate tag, even when its $a was empty. That
				// tag becomes firstAuth in full mode. With RespCollAuth false, which Init always
				// sets, aAuth is emptied and the loop ends. Example: "Институт. Отдел (Москва)"
				// becomes firstAuth and aAuth is left empty.
				if ( j++ == 0 )
					{
					if ( full || TitleCollAuth )
						firstAuth = tt . ToStr ( aAuth , ", " ) ;
					if ( RespCollAuth == false )
						{
						aAuth . Clear ( ) ;
						break;
						}
					}
				}

			if ( mf . MARC21 )
				{
				string val = Rec . GetSubTag ( "130a" ) ;
				if ( ! tt . IsEmpty ( val ) && tt . IsEmpty ( firstAuth ) )
					firstAuth = val ;
				}

			return false;
			}

		/// <summary>
		/// Analytic when docType occurs inside "abce" or BibLevel is "a" or "b".
		/// </summary>
		public bool IsAnalit ( )
			{
			/// <summary>
			///component уровень аналитический
			/// </summary>        
			return "abce" . IndexOf ( docType ) >= 0 || !( "ab" . IndexOf ( Rec . BibLevel ) < 0 ) ;
			}

		/// <summary>
		/// Describes each lower record of Rec. The instance for each one is built fresh and keeps
		/// the constructor's formatting. A "bold" in prms bolds the authors, and "annotation"
		/// appends the abstract after "&lt;br&gt;".
		/// </summary>
		public List<string> GetArticleArray ( string prms = "" )
			{
			/// <summary>
			/// Получение массива строк описания документов, входящих в структуру аналитических записей
			/// </summary>
			List<string> res = new List<string> ( ) ;
			bool bBold = prms . IndexOf ( "bold" ) >= 0 ;
			bool bAnnot = prms . IndexOf ( "annotation" ) >= 0 ;
			foreach ( MarcRecord r in Rec . GetLowDocs ( ) )
				{
				Biblio m = new Biblio ( r ) ;
				string bib = m . GetPeriodicalArticleBiblio ( bBold ) ;
				if ( bAnnot )
					bib = bib . MT ( m . GetAnnot ( ) , "<br>" ) ;
				res . Add ( bib ) ;
				}

			return res ;
			}

		/// <summary>
		/// Monograph body. The title area comes first, then edition. If both are empty the method
		/// returns "" at once. With full set, specific data, publication, physical description,
		/// series, notes, numbers, reviews and 203 content follow.
		/// </summary>
		public string GetMono ( bool full )
			{
			this . full = full ;
			string res = OblZaglAndSvedObOtv ( ) . CT ( sp3 , "" ) ;
			if ( full )
				{
				res = res + OblIzdanie ( ) . CT ( msep , "" ) ;
				}

			if ( tt . IsEmpty ( res ) )
				return res ;
			if ( full )
				{
				res += OblSpecSved ( ) . CT ( msep , "" ) ;
				res += OblPubl ( ) . CT ( msep , "" ) ;
				}

			if ( full )
				{
				res += OblFizKharact ( ) . CT ( msep , "" ) ;
				res += OblSeria ( ) . CT ( msep , "" ) ;
				res += OblPrim ( ) . CT ( msep , "" ) ;
				res += OblStandartNomer ( ) . CT ( msep , "" ) ;
				res += BookReview ( ) . CT ( msep , "" ) ;
				res += ParseTag203 ( ) . CT ( msep , "" ) ;
				}

			res = AdjustBiblioText ( res ) ;
			return res ;
			}

		/// <summary>
		/// Article body: title area, then content type from ParseTag203, then the source document
		/// after "&lt;br&gt;", then edition, notes, numbers, physical description and reviews.
		/// </summary>
		public string GetArticle ( bool full )
			{
			this . full = full ;
			string res = OblZaglAndSvedObOtv ( ) . CT ( sp3 , "" ) ;
			if ( tt . IsEmpty ( res ) )
				return res ;

			res += ParseTag203 ( ) . CT ( msep , "" ) ;
			res += OblIdentifDocument ( ) . CT ( "<br>" , "" ) ;
			res += OblIzdanie ( ) . CT ( msep , "" ) ;
			res += OblPrim ( ) . CT ( msep , "" ) ;
			res += OblStandartNomer ( ) . CT ( msep , "" ) ;
			res += OblFizKharact ( ) . CT ( msep , "" ) ;
			res += BookReview ( ) . CT ( msep , "" ) ;
			res = AdjustBiblioText ( res ) ;
			return res ;
			}

		/// <summary>
		/// Describes the source that contains this record. MARC21 uses each 773, with entries
		/// joined by " ; ". RUSMARC type "a" uses the 463 record, type "b" uses the 461 upper
		/// record together with each 463, and type "c" gives the 461 title and volume followed by
		/// the 463 title and volume. The result is prefixed with "// ".
		/// </summary>
		public string OblIdentifDocument ( )
			{
			/// <summary>
			/// Область сведений об идентифицирующем документе (источнике)
			/// </summary>
			string res = "" ;
			if ( mf . MARC21 )
				{
				foreach ( MarcTag mt in Rec . GetTags ( "773" ) )
					{
					string s = mt . GetSubTag ( 'a' ) ;
					if ( ! tt . IsEmpty ( s ) )
						{
						s += "." ;
						s = s . Replace ( ".." , "." ) ;
						}
					s = s . MT ( mt . GetSubTag ( 't' ) , "  " ) ;
					s = s . MT ( mt . GetSubTag ( 'd' ) , msep ) ;
					s = s . MT ( mt . GetSubTags ( "g" , s_semc ) , msep ) ;
					string ser = mt . GetSubTag ( 'k' ) . CT ( "(" , ")" ) ;
					s = s . MT ( ser , msep ) ;
					res = res . MT ( s , s_semc ) ;
					}
				}
			else if ( docType == "a" )
				{
				MarcRecord linkRec = Rec . LinkTagToRec ( "463" ) ;
				if ( ! linkRec . IsEmpty ( ) )
					{
					Biblio m = new Biblio ( linkRec ) ;
					string s = m . GetBiblioForIdentifDocument_a ( ) ;
					res = res . MT ( s , msep ) ;
					}
				}
			else if ( docType == "b" )
				{
				MarcRecord highRec = Rec . LinkTagToRec ( "461" ) ;
				Biblio mh = new Biblio ( highRec ) ;
				if ( ! highRec . IsEmpty ( ) )
					{
					mh . bold = false ;
					// The upper record's author, title, edition, specific data and publication
					// come before the 463 items. Its series, notes and numbers are added after
					// them.
					res = res . MT ( mh . Authors ( ShowFullAuthName , false ) , msep ) ;
					res = res . MT ( mh . OblZaglAndSvedObOtv ( ) , msep ) ;
					res += mh . OblIzdanie ( ) . CT ( msep , "" ) ;
					res += mh . OblSpecSved ( ) . CT ( msep , "" ) ;
					res = res . MT ( mh . OblPubl ( ) , msep ) ;
					}
				foreach ( MarcTag mt in Rec . GetTags ( "463" ) )
					{
					MarcRecord linkRec = mt . LinkTagToRec ( ) ;
					if ( ! linkRec . IsEmpty ( ) )
						{
						Biblio m = new Biblio ( linkRec ) ;
						m . bold = false ;
						res = res . MT ( m . Authors ( ShowFullAuthName , false ) , msep ) ;
						res = res . MT ( m . OblZaglAndSvedObOtv ( ) , msep ) ;
						res += m . OblIzdanie ( ) . CT ( msep , "" ) ;
						res += m . OblSpecSved ( ) . CT ( msep , "" ) ;
						res = res . MT ( m . OblPubl ( ) , msep ) ;
						res += linkRec . GetSubTag ( "200v" ) . CT ( msep , "" ) ;
						}
					}
				if ( ! highRec . IsEmpty ( ) )
					{
					res = res . MT ( mh . OblSeria ( ) , msep ) ;
					res = res . MT ( mh . OblPrim ( ) , msep ) ;
					res = res . MT ( mh . OblStandartNomer ( ) , msep ) ;
					}
				}
			else if ( docType == "c" )
				{
				MarcRecord linkRec = Rec . LinkTagToRec ( "461" ) ;
				if ( ! linkRec . IsEmpty ( ) )
					{
					res = linkRec . GetSubTags ( "200a" , s_semc ) ;
					res += linkRec . GetSubTag ( "200d" ) . CT ( " = " , "" ) ;
					res += linkRec . GetSubTags ( "200e" , s_colon ) . CT ( s_colon , "" ) ;
					Biblio m = new Biblio ( linkRec ) ;
					string publ = m . OblPubl ( ) ;
					res = res . MT ( publ , msep ) ;
					res += linkRec . GetSubTag ( "200v" ) . CT ( msep , "" ) ;
					}
				linkRec = Rec . LinkTagToRec ( "463" ) ;
				if ( ! linkRec . IsEmpty ( ) )
					{
					res = res . MT ( linkRec . GetSubTag ( "200a" ) , msep ) ;
					res = res . MT ( linkRec . GetSubTag ( "200v" ) , msep ) ;
					}
				}

			res = res . CT ( "// " , "" ) ;
			return res ;
			}

		/// <summary>
		/// Turns bold off on this instance for good and writes a nearly full description: authors,
		/// title area, edition, specific data, publication, volume, series, notes, numbers and 203
		/// content.
		/// </summary>
		private string GetBiblioForIdentifDocument_a ( )
			{
			string res = "" ;
			bold = false ;
			res = Authors ( ShowFullAuthName , false ) ;
			res = res . MT ( OblZaglAndSvedObOtv ( ) , " " ) ;
			res += OblIzdanie ( ) . CT ( msep , "" ) ;
			res += OblSpecSved ( ) . CT ( msep , "" ) ;
			res = res . MT ( OblPubl ( ) , msep ) ;
			res += Rec . GetSubTag ( "200v" ) . CT ( msep , "" ) ;
			res += OblSeria ( ) . CT ( msep , "" ) ;
			res += OblPrim ( ) . CT ( msep , "" ) ;
			res += OblStandartNomer ( ) . CT ( msep , "" ) ;
			res += ParseTag203 ( ) . CT ( msep , "" ) ;
			res = AdjustBiblioText ( res ) ;
			return res ;
			}

		/// <summary>
		/// Personal authors joined with ", ". Any heading with $e is skipped in both formats, which
		/// differs from DefAuths, where only MARC21 skips them.
		/// </summary>
		public string Authors ( bool fullName , bool invert )
			{
			/// <summary>
			/// Список индивидуальных авторов без указания роли в виде строки
			/// </summary>
			List<string> res = new List<string> ( ) ;
			string tags = mf . URT ( "100 700" , "700 701" ) ;
			foreach ( MarcTag mt in Rec . GetTags ( tags ) )
				{
				if ( tt . IsEmpty ( mt . GetSubTag ( 'e' ) ) )
					{
					string val = GetAuthor ( mt , fullName , invert , false ) ;
					if ( ! tt . IsEmpty ( val ) )
						res . Add ( val ) ;
					}
				}
			return tt . ToStr ( res , ", " ) ;
			}

		/// <summary>
		/// Article line: the authors (shortened as for the responsibility statement) with a
		/// trailing period and optional bold, then the title area without authors, then pages after
		/// msep.
		/// </summary>
		private string GetPeriodicalArticleBiblio ( bool bold )
			{
			string ss = GetAuthorsForSvedObOtv ( );
			ss = ss . CT ( "" , "." ) ;
			if ( bold )
				ss = ss . CT ( bh , bt ) ;
			ss = ss . MT ( OblZaglAndSvedObOtv ( false ) , "  " ) ;
			ss = ss . MT ( GetPages ( ) , msep ) ;
			ss = ss . CT ( "" , "." ) ;
			return ss . Replace ( ".." , "." ) ;
			}

		public string GetAnnot ( )
			{
			/// <summary>
			/// аннотация документа
			/// </summary>        
			return Rec . GetSubTags ( mf . URT ( "520a" , "330a" ) , " " ) ;
			}
		/// <summary>
		/// Inverted author list for the responsibility statement. Under NewGost up to three
		/// personal authors, or one corporate author, are kept, and the list is cut only when it
		/// has more than the limit plus one. Example: five personal authors become three plus the
		/// "and others" suffix, while four are all kept. The older rule keeps only the first author
		/// once there are four or more.
		/// </summary>
		public string GetAuthorsForSvedObOtv ( )
			{
			/// <summary>
			/// описание автора(ов) для раздела об ответственности
			/// </summary>
			bool fStat = CountAuthors ( ShowFullAuthName , true ) ;
			bool bCorr = false ;
			if ( NewGost )
				{
				int i = fStat ? 3 : 1 ;
				if ( aAuth . Count () > i + 1 )
					{
					aAuth . RemoveRange ( i , aAuth . Count () - i ) ;
					bCorr = true ;
					}
				}
			else if ( aAuth . Count >= 4 )
				{
				aAuth . RemoveRange ( 1 , aAuth . Count - 1 ) ;
				bCorr = true ;
				}

			return aAuth . ToStr ( ", " ) + ( bCorr ? I_Dr ( ) : "" ) ;
			}
		/// <summary>
		/// The "and others" suffix is in Russian when the language code in 041a/101a is empty, off
		/// or "RUS", and in Latin otherwise.
		/// </summary>
		public string I_Dr ( )
			{
			/// <summary>
			/// пояснения [et al.] - и другие
			/// </summary>
			string s = Rec . GetSubTag ( mf . URT ( "041a" , "101a" ) ) ;
			if ( tt . IsOff ( s ) || tt . Equ ( s , "RUS" ) )
				return " [и др.]" ;

			return " [et al.]" ;
			}

		/// <summary>
		/// Pages: RUSMARC takes the first 200$v of the linked 463 record, and MARC21 takes 773$g.
		/// </summary>
		public string GetPages ( )
			{
			/// <summary>
			/// страницы входящие(частные описания в Marc-записи). 
			/// </summary>
			string res = "";
			if ( mf . RUSMARC )
				{
				List<string> ss = Rec . GetAllLinkedSubTags ( "463200v" ) ;
				if ( ss . Count > 0 )
					res = ss [ 0 ] ;
				}
			else
				res = Rec . GetSubTag ( "773g" ) ;
			return res ;
			}

		/// <summary>
		/// Returns "," only when all of these hold: the setting is on, the indicator is "1", $a has
		/// no comma after its first character, a RUSMARC tag has $b or $g, and a MARC21 $a has text
		/// after its first space.
		/// </summary>
		public string GetComma ( MarcTag mt )
			{
			/// <summary>
			/// Возвращение запятой, если разрешено в конфигуре и установлен второй индикатор fIndicator=1
			/// Для Rusmarc второй индикатор, для маркта - первый.
			/// </summary>        
			if ( ! PutCommaAfterFamily )
				return "" ;
			if ( ( mf . RUSMARC ? mt . Ind2 : mt . Ind1 ) != "1" )
				return "" ;
			if ( mt . GetSubTag ( 'a' ) . IndexOf ( ',' ) > 0 )
				return "" ;
			if ( mf . RUSMARC && mt . GetSubTags ( "bg" ) . Count () == 0 )
				return "" ;
			if ( mf . MARC21 && tt . IsOff ( mt . GetSubTag ( 'a' ) . Div2 ( " " , true ) ) )
				return "" ;
			return "," ;
			}
		/// <summary>
		/// Works like the MARC21 comma rule, but on a string passed in: the text before the first
		/// space gets ", " after it when something follows. The same setting, indicator and
		/// existing-comma checks apply.
		/// </summary>
		public string PutAuthorComma ( string val , MarcTag mt )
			{
			/// <summary>
			/// Возвращение запятой, если разрешено в конфигуре и установлен второй индикатор fIndicator=1
			/// Для Rusmarc второй индикатор, для мар - первый.
			/// </summary>
			/// <param name="val"></param>
			/// <param name="mt"></param>
			/// <returns></returns>
			string sRes = val;
			if ( ! PutCommaAfterFamily )
				return sRes ;
			if ( ( mf . RUSMARC ? mt . Ind2 : mt . Ind1 ) != "1" )
				return sRes ;
			if ( val . IndexOf ( ',' ) > 0 )
				return sRes ;
			KeyValue prts = val . Div ( " " ) ;
			if ( tt . IsOn ( prts . Value ) )
				sRes = prts . Key + ", " + prts . Value ;
			return sRes ;
			}

		/// <summary>
		/// RUSMARC only. Each record linked through 470 is described by its own GetBiblio call,
		/// prefixed with "Рец. на кн.: ", and the entries are joined with msep.
		/// </summary>
		public string BookReview ( )
			{
			/// <summary>
			/// Рецензия если есть
			/// </summary>
			string ss = "";
			if ( mf . RUSMARC && !Rec . GetTag ( "470" ) . IsEmpty ( ) )
				ss = Rec . LinkTagsToRecList ( "470" ) . ConvertAll ( r => "Рец. на кн.: " +  r . GetBiblio ( true , false , false ) ) . ToStr ( msep ) ;
			return ss ;
			}
		/// <summary>
		/// Short title: first author without qualifier expansion, then the heading, capped at 255
		/// characters (252 characters plus "..."), then the publisher after msep. A positive maxLen
		/// caps the whole string again. Example: maxLen 100 keeps 97 characters and adds "...".
		/// </summary>
		public string GetDocTitle ( int maxLen = 0 )
			{
			/// <summary>
			/// формат: первый автор и название документа (если автор есть)
			/// любой автор ***** название документа (если автора нет)
			/// пояснение к заголовку
			/// Для поиска назвнию вырезается из текста название и первого автора.
			/// </summary>
			string res = GetFirstAuthor ( false ) ;
			res = res . Append ( GetHeading ( ) , " " ) ;
			if ( res . Length > 255 )
				res = res . Substring ( 0 , 252 ) + "..." ;
			res = res . Append ( Rec . GetSubTag ( mf . URT ( "260b" , "210c" ) ) , msep ) ;
			if ( maxLen > 0 && res . Length > maxLen )
				res = res . Substring ( 0 , maxLen - 3 ) + "..." ;

			return res ;
			}

		/// <summary>
		/// Groups part numbers (MARC21 n, RUSMARC h) with part names (p, i). A number starts a new
		/// group, and a name closes the current group after " : ". Example: n "Ч. 1", p "Механика",
		/// n "Ч. 2" give "Ч. 1 : Механика" and "Ч. 2", joined with ". ".
		/// </summary>
		public string GetParts ( )
			{
			string codes = mf . URT ( "np" , "hi" ) ;
			List<MarcSubtag> sts = Rec . GetTag ( mf . URT ( "245" , "200" ) ) . GetMarcSubTags ( codes ) ;
			string ss = "";
			List<string> ff = new List<string> ( ) ;
			foreach ( MarcSubtag st in sts )
				{
				if ( st . Code [ 0 ] == codes [ 0 ] )
					{
					if ( tt . IsOn ( ss ) )
						ff . Add ( ss ) ;
					ss = st . Val ;
					}
				else
					{
					ss = ss . Append ( st . Val , s_colon ) ;
					ff . Add ( ss ) ;
					ss = "";
					}
				}

			if ( tt . IsOn ( ss ) )
				ff . Add ( ss ) ;
			return ff . ToStr ( ". " ) ;
			}
		/// <summary>
		/// Content and media description, used only under NewGost. MARC21 takes 336$a, adds 338$a
		/// in parentheses and 337$a after " : ", and returns at once. When there is no 336$a it
		/// goes on to the 203 tags.
		/// </summary>
		public string ParseTag203 ( )
			{
			// Marc21
			// 336 ## $a still image $b sti
			// 337 ## $a still c $b n
			// 338 ## $a video disc $b n
			if ( NewGost == false )
				return "" ;
			if ( mf . MARC21 )
				{
				string sS1 = Rec . GetSubTags ( "336a" , ". " ) ;
				if ( tt . IsOn ( sS1 ) )
					{
					string sVid = Rec . GetSubTags ( "338a" , s_semc ) ;
					if ( tt . IsOn ( sVid ) )
						sS1 = sS1 + " (" + sVid + ")" ;
					sS1 = tt . Append ( sS1 , Rec . GetSubTags ( "337a" , s_colon ) , s_colon ) ;
					return sS1 ;
					}
				}

			List<string> ss = new List<string> ( ) ;
			//  203      ## $a 3/4 $c 6 листов $b кол. (ф. A2) $c 54 кадра
			foreach ( MarcTag mt in Rec . GetTags ( "203" ) )
				{
				// Each 203 with $a gives one entry, with $b in parentheses and $c after " : ".
				// Entries are joined with " + ", and tags without $a are skipped.
				string sS1 = mt.GetSubTags ("a", ". ");
				if (tt.IsOff (sS1))
					continue;
				string sS3 = mt.GetSubTags ("b", s_semc);
				if (tt.IsOn (sS3))
					sS1 = sS1 + " (" + sS3 + ")";
				sS1 = sS1.Append (mt.GetSubTags ("c", s_colon), s_colon);
				ss.Add (sS1);
				}
			return ss . ToStr ( " + " ) ;
			}

		#endregion
		}
	}
