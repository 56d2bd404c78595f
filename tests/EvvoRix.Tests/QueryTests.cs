/*
 * Tests for the SQL condition builder (QQuery, QCond) and for the in-memory tables QData and QRow.
 * Conditions are chained with Append and then rendered as WHERE and ORDER BY text, split at their
 * first bind, or wrapped in brackets. Table tests cover typing columns, sorting, finding and
 * merging rows, and building INSERT and UPDATE text from rows. They also check output as JSON,
 * JavaScript and HTML, and filling .NET objects from rows. People() supplies a shared three-row
 * table that some tests build on.
 */
using System.Linq;
using System.Xml.Linq;
using EvvoRix;
using Xunit;

public class QueryTests
{
	public QueryTests() { Env.Format("rusmarc"); }

	[Fact]
	public void QueryConditions()
	{
		// Strings become N'…' with the quote doubled, and isnull ignores its value.
		var q = QQuery.Set("NAME", "O'Neil").Append("AGE", qop.ge, 30).Append("NOTE", qop.isnull, null);
		q.AppendOrderBy("NAME").AppendOrderBy("AGE", qdir.desc);
		Assert.Equal("NAME = N'O''Neil' AND AGE >= 30 AND NOTE IS NULL", q.SqlCond());
		// An order without a direction is rendered as asc.
		Assert.Equal("ORDER BY NAME asc, AGE desc", q.sqlOrderBy());
		Assert.Equal("WHERE NAME = N'O''Neil' AND AGE >= 30 AND NOTE IS NULL", q.SqlCond("WHERE"));

		// Split cuts at the first bind: the first condition goes to qq1 and everything after it to
		// qq2.
		var bi = q.Split();
		Assert.Equal(qbind.and, bi.bind);
		Assert.Equal("NAME = N'O''Neil'", bi.qq1.SqlCond());
		Assert.Equal("AGE >= 30 AND NOTE IS NULL", bi.qq2.SqlCond());

		// The Replace calls remove spacing around brackets, so the check does not depend on how
		// many spaces ToBracket writes.
		Assert.Equal("(NAME = N'O''Neil' AND AGE >= 30 AND NOTE IS NULL)", q.ToBracket().SqlCond().Replace(" ( ", "(").Replace(" ) ", ")").Replace("( ", "(").Replace(" )", ")"));
		Assert.Equal(qop.ne, QCond.GetOper("ne"));
		Assert.Equal(qbind.or, QCond.GetBind("or"));
		// starts becomes LIKE with "%" appended to the value.
		Assert.Equal("TITLE LIKE N'Мир%'", new QCond("TITLE", qop.starts, "Мир").SqlCond());
	}

	[Fact]
	public void ConditionWithoutValueGetsNoJoiningAnd()
	{
		// The condition on B has no value, so it is left out together with its AND.
		Assert.Equal("A = 1 AND C = 3", QQuery.Set("A", 1).Append("B", null).Append("C", 3).SqlCond());
	}

	[Fact]
	public void QueryFromConditionsCanBeOrdered()
	{
		var q = new QQuery(QQuery.Set("A", 1)).AppendOrderBy("A");
		Assert.Equal("ORDER BY A asc", q.sqlOrderBy());
	}

	[Fact]
	public void SplitOfABracketedQueryLeavesTheBindOut()
	{
		// The query opens with a bracketed group, so Split returns the inner conditions as qq1 and
		// the bind after the group as the split bind.
		var q = new QQuery().Append(qbind.bb).Append("A", 1).Append("B", 2).Append(qbind.be).Append(qbind.or).Append("C", 3);
		var bi = q.Split();
		Assert.Equal(qbind.or, bi.bind);
		Assert.Equal("A = 1 AND B = 2", bi.qq1.SqlCond());
		Assert.Equal("C = 3", bi.qq2.SqlCond());
	}

	[Fact]
	public void UnknownOperationNameThrows()
	{
		Assert.Throws<System.Exception>(() => QCond.GetOper("between"));
		Assert.Throws<System.Exception>(() => QCond.GetBind("xor"));
	}

	static QData People()
	{
		var qd = new QData();
		// The "i_" prefix makes Norm type AGE as Int32 and drop the prefix from the name.
		var r1 = qd.Append("ID", 1); r1.Add("NAME", "Борис"); r1.Add("i_AGE", "40");
		var r2 = qd.Append("ID", 2); r2.Add("NAME", "анна"); r2.Add("i_AGE", "25");
		var r3 = qd.Append("ID", 3); r3.Add("NAME", "Вера"); r3.Add("i_AGE", "33");
		return qd;
	}

	[Fact]
	public void TypedRowsAndTables()
	{
		var qd = People();
		qd.ForEach(r => r.Norm());
		Assert.Equal("Int32", qd[0].AsItem("AGE").Type);
		// 40 + 25 + 33 = 98.
		Assert.Equal(98, qd.iSum("AGE"));

		qd.Sort("NAME", false);
		// The descending sort ignores case, so lowercase "анна" comes last.
		Assert.Equal(new[] { "Вера", "Борис", "анна" }, qd.Select(r => r["NAME"]));
		qd.Sort("NAME");
		// FindFast runs after an ascending sort by NAME and matches "борис" to "Борис" regardless
		// of case.
		Assert.Equal("Борис", qd.FindFast("NAME", "борис")["NAME"]);
		Assert.Equal(3, qd.FindRow("ID", 3).AsInt("ID"));

		var extra = new QData();
		extra.Append("ID", 2).Add("CITY", "Тверь");
		extra.Append("ID", 9).Add("CITY", "Омск");
		// ID 2 gains CITY, and ID 9, which has no match, is appended, giving 4 rows.
		qd.Merge(extra, "ID");
		Assert.Equal(4, qd.Count);
		Assert.Equal("Тверь", qd.FindRow("ID", 2)["CITY"]);

		qd.Renumber();
		Assert.Equal(new[] { 1, 2, 3, 4 }, qd.Select(r => r.AsInt("num")));

		var row = qd.FindRow("ID", 2);
		// After the ascending sort, "анна" is first, so num is 1. String cells are written as
		// N'…', while num, ID and AGE stay unquoted.
		Assert.Equal("INSERT INTO P(num, ID, NAME, AGE, CITY) VALUES(1, 2, N'анна', 25, N'Тверь')", row.GetInsertQuery("P"));
		var src = row.Clone();
		row["CITY"] = "Тула";
		// Only CITY differs from the clone, so it is the only column in SET.
		Assert.Equal("UPDATE P SET CITY=N'Тула' WHERE ID=2", row.GetUpdateQuery("ID", src, null, false, "P"));

		var js = QRow.LoadFromJson(row.Serialize());
		Assert.Equal("Тула", js["CITY"]);
		Assert.Contains("\"NAME\":\"анна\"", qd.ToJsonArray());
		Assert.StartsWith("new Array(", qd.ToJavaScriptArray());
		Assert.Contains("<th>num</th>", qd.ToHtmlTable());

		// Attributes become columns, and the element's text goes to "InnerText".
		var xd = QData.LoadFromXElements(XElement.Parse("<r><conv tag='200' tdata='245'>x</conv></r>").Elements("conv"));
		Assert.Equal("245", xd.FindRow("tag", "200")["tdata"]);
		Assert.Equal("x", xd[0]["InnerText"]);

		var once = new QData();
		once.Append("G", "a"); once.Append("G", "a"); once.Append("G", "b");
		// Once blanks a value that repeats the row before: a, a, b becomes a, "", b.
		Assert.Equal(new[] { "a", "", "b" }, once.Once("G").Select(r => r["G"]));
	}

	[Fact]
	public void UpdateQueryWithoutSourceTakesTheRowsId()
	{
		var row = new QRow().Append("ID", 2).Append("NAME", "x");
		// Without a source row, the key value for WHERE is taken from the row itself.
		Assert.Equal("UPDATE P SET NAME=N'x' WHERE ID=2", row.GetUpdateQuery("ID", table: "P"));
	}

	[Fact]
	public void FindRowPassesNullCells()
	{
		var qd = new QData();
		var nulls = qd.Append();
		// Every cell of the first row is DBNull. FindRow skips those rows and returns the second
		// row itself, which the Same checks test.
		nulls.Add("I", System.DBNull.Value, "Int32"); nulls.Add("D", System.DBNull.Value, "Double"); nulls.Add("S", System.DBNull.Value, "String");
		qd.Append(new QRow().Append("I", 1).Append("D", 2.5).Append("S", "s"));
		Assert.Same(qd[1], qd.FindRow("I", 1));
		Assert.Same(qd[1], qd.FindRow("D", 2.5));
		Assert.Same(qd[1], qd.FindRow("S", "s"));
	}

	[Fact]
	public void SetTypeConvertsTheNamedColumn()
	{
		var qd = new QData();
		var r = qd.Append("NAME", "x"); r.Add("PRICE", "12.5");
		qd.SetType("PRICE", "Double");
		Assert.Equal("Double", qd[0].AsItem("PRICE").Type);
		Assert.Equal("String", qd[0].AsItem("NAME").Type);
	}

	[Fact]
	public void RowSetAndIndexer()
	{
		var q = new QRow();
		q["A"] = "1";
		q["A"] = "2";
		Assert.Equal("2", q["A"]);
		Assert.Single(q);

		// Passing true makes Set skip an empty value, so no EMPTY column is created.
		q.Set("EMPTY", "", true);
		q.Set("FULL", "v", true);
		Assert.False(q.IsExists("EMPTY"));
		Assert.Equal("v", q["FULL"]);
	}

	[Fact]
	public void SmartNormTypesDatesPricesAndBirthday()
	{
		var q = new QRow();
		q.Add("Birthday", "2001-02-03");
		q.Add("REGDATE", "2020-01-01");
		q.Add("PRICE", "12,50 руб");
		q.Add("INT1", "7");
		// Norm(true) types the columns from their names and content. Birthday becomes a date,
		// REGDATE and PRICE become Double, and INT1 becomes Int32.
		q.Norm(true);
		Assert.Equal(new System.DateTime(2001, 2, 3), q.AsDateTime("Birthday"));
		Assert.Equal("Double", q.AsItem("REGDATE").Type);
		Assert.Equal("Int32", q.AsItem("INT1").Type);
		Assert.Equal("Double", q.AsItem("PRICE").Type);
	}

	[Fact]
	public void ConversionsKeepValuesThatAreNotStrings()
	{
		var q = new QRow();
		q.Add("N", 7); q.Add("D", 40.0, "Double"); q.Add("REGDATE", new System.DateTime(2020, 1, 2), "DateTime"); q.Add("PRICE", 12.5m, "Decimal");
		// These conversions also apply to values that are not strings: the int 7 becomes 7d, and
		// the double 40.0 becomes the int 40.
		q.ConvertToDouble("N").ConvertToInt("D").ConvertToDate("REGDATE");
		Assert.Equal(7d, q.AsObject("N"));
		Assert.Equal(40, q.AsObject("D"));
		Assert.Equal(new System.DateTime(2020, 1, 2), q.AsDateTime("REGDATE"));
		Assert.Equal(tt.ToStr(12.5, true, true), q.AsPrice("PRICE"));
	}

	[Fact]
	public void OutputsEncodeMarkupLineBreaksAndNulls()
	{
		var qd = new QData();
		var r = qd.Append("NAME", "<b>a\nb</b>");
		r.AddObject("NOTE", null);
		// HTML output encodes markup. ToJavaScriptArrayN keeps the tags but drops the newline and
		// names columns c0, c1 and so on. ToJson writes a null cell as null.
		Assert.Contains("<td>&lt;b&gt;a", qd.ToHtmlTable());
		Assert.Contains("\"c0\":\"<b>ab</b>\"", qd.ToJavaScriptArrayN());
		Assert.Contains("\"NOTE\": null", r.ToJson());
	}

	public class Card { public System.DateTime REGDATE; public int MAXORDER; }
	public class CardProps { public int MAXORDER { get; set; } public double PRICE { get; set; } }

	[Fact]
	public void RowsFillObjectsFromOtherTypes()
	{
		var p = new CardProps();
		// The JSON strings "3" and "2.5" are converted to the int and double property types.
		QRow.LoadFromJson("{\"MAXORDER\":\"3\",\"PRICE\":\"2.5\"}").ToProperties(p);
		Assert.Equal(new object[] { 3, 2.5 }, new object[] { p.MAXORDER, p.PRICE });
		var c = new Card();
		var r = new QRow();
		r.Add("REGDATE", new System.DateTime(2020, 1, 2), "DateTime"); r.Add("MAXORDER", "4");
		// ToMembers fills public fields, as ToProperties fills properties. The string "4" is
		// converted to int.
		r.ToMembers(c);
		Assert.Equal(new object[] { new System.DateTime(2020, 1, 2), 4 }, new object[] { c.REGDATE, c.MAXORDER });
	}
}
