/*
 * Tests for the string, number, SQL and date extension helpers, and for the catalogue card
 * splitter, classification grouping and dictionary terms. They also cover the error log read
 * through GetLastErrorMessage and ErrToString, JSON path readers and circulation return dates.
 * Static state is set on purpose: tests write Env.Props, reset BbkEx.Current, and null tt.aErr
 * before checking logged messages. The culture test restores the thread culture in finally so
 * other tests are not affected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvvoRix;
using Newtonsoft.Json.Linq;
using Xunit;

public class HelperTests
{
	public HelperTests() { Env.Format("rusmarc"); }

	[Fact]
	public void CatalogueCardSplitsAtDelimiters()
	{
		string a = new string('а', 30), b = new string('б', 30), c = new string('в', 30);
		// The 96-character text is cut at ". - " and ", ". aBiblio[0] keeps the full text. The ".
		// - " separator is dropped, while the comma stays on the end of the part before it. The
		// three pieces give currentLevel 3.
		var card = new MultiCatCardInfo(a + ". - " + b + ", " + c, 50, 25, 9);
		Assert.Equal(new[] { a + ". - " + b + ", " + c, a, b + ",", c }, card.aBiblio);
		Assert.Equal(3, card.currentLevel);

		Assert.Single(new MultiCatCardInfo("короткая строка", 50, 10).aBiblio);
	}

	[Fact]
	public void ClassificationGroupedBySource()
	{
		Env.Props["BiblioParams.CodeTypes"] = "bbk:ББК,udc:УДК";
		// BbkEx.Current is static and so shared across tests. It is cleared before and after this
		// test so this test's CodeTypes setting neither uses a value left by another test nor
		// leaks into one.
		BbkEx.Current = null;
		var rec = Env.Rec("686  $2bbk$a84(2)6", "686  $2udc$a821.161.1", "686  $2bbk-rubr$a83.3", "686  $a63");
		// Subject codes whose $2 is bbk, bbk-rubr or missing all go into the ББК group, joined
		// with "+". The udc code gets its own УДК group.
		Assert.Equal(new[] { "ББК 84(2)6+83.3+63", "УДК 821.161.1" }, BbkEx.Get(rec));
		BbkEx.Current = null;
	}

	[Fact]
	public void DictionaryTerms()
	{
		var rec = Env.Rec("2001 $aВойна и мир", "700 1$aТолстой", "610  $aроман; война$aистория", "610  $aроман");
		var a = new TermSet(rec);
		var dictA = new QRow(); dictA["TYPE"] = "A"; dictA["TAGS"] = "610a"; dictA["SEPS"] = ";";
		a.LoadForDict(dictA);
		// Type A splits 610a values on ";", trims them, removes duplicates and sorts them. "роман"
		// appears twice but is kept once.
		Assert.Equal(new[] { "война", "история", "роман" }, a);

		var d = new TermSet(rec);
		var dictD = new QRow(); dictD["TYPE"] = "D"; dictD["TAGS"] = "200a, 700a";
		d.LoadForDict(dictD);
		// Type D joins the listed fields, 200a then 700a, with "/" into a single term.
		Assert.Equal(new[] { "Война и мир/Толстой" }, d);

		var empty = new TermSet(new MarcRecord());
		empty.LoadForDict(dictA);
		// A record with none of the dictionary's tags yields one " <null>" term instead of an
		// empty set.
		Assert.Equal(new[] { " <null>" }, empty);
	}

	[Fact]
	public void Helpers()
	{
		var dt = new DateTime(2024, 5, 6, 7, 8, 9, 700);
		// The 700 ms are written as one tenths digit: ".7".
		Assert.Equal("20240506070809.7", tt.GetMarcDate(dt));
		Assert.Equal(dt, tt.GetMarcDate(dt).GetDateFrom005());
		// A string too short for a full date gives DateTime.MinValue, with no exception.
		Assert.Equal(DateTime.MinValue, "20".GetDateFrom005());

		// Single quotes are doubled, and the value is wrapped as N'…'.
		Assert.Equal("N'O''Neil'", "O'Neil".ToSql());
		Assert.Equal("null", "".ToSql());
		Assert.Equal("null", tt.ToSql((object)null));
		Assert.Equal("1, 2", new List<int> { 1, 2 }.ToIn());
		// An empty list gives "0", not empty text.
		Assert.Equal("0", new List<int>().ToIn());
		Assert.Equal(new[] { 1, 0, 3 }, "1, x,3".ToIntList());
		Assert.Equal(new[] { "a", "b", "" }, "a,,b,".ToList1(","));
		Assert.Equal("a - b", "a".MT("b", " - "));
		Assert.Equal("b", "".MT("b", " - "));
		Assert.Equal("key", "key=val".Div1("="));
		Assert.Equal("val", "key=val".Div2("="));
		Assert.Equal(12, "12abc".ToInt());
		// "1 234,50 руб." parses to 1234.5: the group space and currency text are skipped, and the
		// comma is read as the decimal point.
		Assert.Equal(1234.5, "1 234,50 руб.".ToPrice());
		Assert.Equal("", tt.PropertiesToCollection(new { A = (string)null })["A"]);
		Assert.Equal(5, "-5".ToInt(5));
		Assert.True("да".ToBool());
		// A leading "*" becomes the "%" wildcard, "_" is escaped as [_], and the result is wrapped
		// as N'%…%'.
		Assert.Equal("N'%ab[_]c%'", "*ab_c".ForLike());
		Assert.Equal("abc", "/abc".GetTail("/"));
		Assert.Equal("c", "a/b/c".GetTail("/"));
		Assert.Equal("a/b", "a/b/c".DropTail("/"));
		Assert.Equal("a < b", "a < b".EncodeHtmlData().DecodeHtmlData());
		// Text that already holds an entity survives an encode and decode round trip unchanged.
		Assert.Equal("a &lt; b", "a &lt; b".EncodeHtmlData().DecodeHtmlData());
		// Only the comment is removed; the spaces on both sides remain, giving two spaces.
		Assert.Equal("x  y", "x /* c */ y".RemoveComment());

		tt.aErr = null;
		tt.Logout("первая", "A");
		tt.Logout("вторая", "Load", "n", "SELECT 1");
		// The latest entry carries the location prefix plus its Query and Note lines. Passing
		// false returns only the message text.
		Assert.Equal("Load: вторая\r\nQuery=SELECT 1\r\nNote=n", tt.GetLastErrorMessage());
		Assert.Equal("вторая", tt.GetLastErrorMessage(false));
		string all = tt.ErrToString();
		// ErrToString lists the newest entry first.
		Assert.True(all.IndexOf("вторая") < all.IndexOf("первая"));
		for (int i = 0; i < 301; i++) tt.Logout("x" + i);
		// After 301 more entries, the count stays between 201 and 300, so older entries are
		// dropped.
		Assert.InRange(tt.aErr.Count, 201, 300);

		var jo = JObject.Parse("{\"a\":{\"b\":\"7\"},\"n\":\"2.5\"}");
		Assert.Equal(7, jo.AsInt("a.b"));
		Assert.Equal("", jo.AsString("zz"));
		// A path that cannot be parsed gives null instead of throwing.
		Assert.Null(jo.AsObject("a[["));

		Env.Props["Circulation.RetBookParam"] = "14";
		var cp = new CirculationParams(5);
		// A small RetBookParam value counts days from today: 14 gives today + 14, and bDaysTo is
		// set.
		Assert.Equal(DateTime.Today.AddDays(14), cp.DateTo);
		Assert.True(cp.bDaysTo);
		// RetBookParam given as a whole OLE date serial is read as a fixed date. DaysTo is
		// computed back from it as 10.
		Env.Props["Circulation.RetBookParam"] = ((int)DateTime.Today.AddDays(10).ToOADate()).ToString();
		cp = new CirculationParams(5);
		Assert.Equal(10, cp.DaysTo);
		Assert.Equal(DateTime.Today.AddDays(10), cp.DateTo);
		Assert.Equal(30, cp.DaysProlong);
	}

	[Fact]
	public void NumbersParseWithEitherSeparatorInAnyCulture()
	{
		var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
		try
		{
			foreach (var name in new[] { "", "ru-RU" })
			{
				// "" is the invariant culture and ru-RU uses a comma as its decimal separator.
				// Both "." and "," must parse under each of them.
				System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(name);
				Assert.Equal(new[] { 3.75, 0.5 }, new[] { "3.75".ToDouble(), "0,5".ToDouble() });
				Assert.Equal(3.75f, "3,75".ToFloat());
			}
		}
		finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }
	}

	[Fact]
	public void XmlEncodeEscapesQuotes()
	{
		Assert.Equal("&quot;a&quot; &amp; &apos;b&apos;", "\"a\" & 'b'".XmlEncode());
	}
}
