/*
 * Tests the table-access layer against a TDS server started in memory with the shipped schema. The
 * constructor calls Env.Database, so each test gets its own server, connection and settings, and
 * rows written in one test are not seen by the next. The tests cover the MARCSTAT statistics log,
 * the LONGTIMEPROC job queue, generic row reads and writes through QRow, QData and db, and reading
 * column lists per connection. Expected IDs assume empty tables, so they depend on the order of
 * inserts within each test.
 */
using System;
using System.Linq;
using EvvoRix;
using Xunit;

public class TableTests
{
	/// <summary>
	/// xUnit builds a new instance for every fact, so this runs once per test; the returned server
	/// is not kept or stopped.
	/// </summary>
	public TableTests() { Env.Database(); }

	[Fact]
	public void StatisticsLog()
	{
		var st = new MarcStat { OpCode = (int)MarcStat.StatCode.DocCreate, str1 = "bn", int2 = 7, date1 = new DateTime(2024, 1, 2), Item = "rec" };
		// With no user callback, the logged USERNAME is expected to be "Web".
		MarcStat.GetUser = null;
		st.Logout();
		var row = QRow.Load("SELECT * FROM MARCSTAT");
		Assert.Equal(new object[] { "Web", 6, "bn", 7, new DateTime(2024, 1, 2), "rec" },
			new object[] { row["USERNAME"], row.AsInt("OPCODE"), row["STR1"], row.AsInt("INT2"), row.AsDateTime("DATE1"), row["ITEM"] });
		Assert.True(row.IsNull("STR2"));
		Assert.True(row.IsNull("INT1"));
		Assert.True(row.IsNull("DATE2"));
		Assert.Equal(DateTime.Today, row.AsDateTime("DATESTAT").Date);

		// Three names are expected, not four. The explicit "admin" argument wins over the
		// callback, and a MarcStat with no fields set is expected to write no row.
		MarcStat.GetUser = () => "librarian";
		st.Logout();
		st.Logout("admin");
		new MarcStat().Logout();
		MarcStat.GetUser = null;
		Assert.Equal(new[] { "Web", "librarian", "admin" }, QRow.GetStringList("SELECT USERNAME FROM MARCSTAT ORDER BY ID"));

		var bsLog = new MarcStat();
		bsLog.BSLogout(new BSDef { RDR_ID = "R1", DOC_ID = 3, INV_ID = 5, STATE = BS.ORDER, RETDATE = new DateTime(2024, 2, 3) });
		// This call leaves INV_ID and RETDATE unset, and its row is expected to keep INT3 and
		// DATE1 NULL.
		bsLog.BSLogout(new BSDef { RDR_ID = "R2", DOC_ID = 4, STATE = BS.ORDER });
		var last = QRow.Load("SELECT * FROM MARCSTAT WHERE STR1=N'R2'");
		Assert.True(last.IsNull("INT3") && last.IsNull("DATE1"));
	}

	[Fact]
	public void JobQueue()
	{
		// Each entry is "OPCODE:DOC_ID". BuildIdxAll is expected to store DOC_ID 0 even though 7
		// is passed, and SetLTP stores 1 for LTP.RebuildDict with 8.
		LTProc.RebuildDict("authors");
		LTProc.RefreshAllDicts(5);
		LTProc.RebuildAllDicts(6);
		LTProc.BuildIdxAll(7);
		LTProc.SetLTP(LTP.RebuildDict, 8, "titles", "t", 3, "r", 2);
		Assert.Equal(new[] { "1:0", "2:5", "3:6", "4:0", "1:8" }, QData.Load("SELECT OPCODE, DOC_ID FROM LONGTIMEPROC ORDER BY ID").Select(r => r.AsInt(0) + ":" + r.AsInt(1)));

		// GetLTP gives the oldest unstarted job. Once StartLTP marks it started, the next call
		// moves on to ID 2.
		var job = LTProc.GetLTP();
		Assert.Equal("authors", job["NAME"]);
		LTProc.StartLTP(job);
		var next = LTProc.GetLTP();
		Assert.Equal(2, next.AsInt("ID"));
		LTProc.DoneLTP(job, 0, "ok", "res");
		var done = QRow.Load(job.AsInt("ID"), "LONGTIMEPROC");
		Assert.Equal(new object[] { 0, "ok", "res", DateTime.Today }, new object[] { done.AsInt("RETCODE"), done["MSG"], done["RPARAM"], done.AsDateTime("FDATE").Date });
		// A null result is expected to record RETCODE -1 with "Unknown error".
		LTProc.DoneLTP(next, null);
		Assert.Equal("-1:Unknown error", QRow.GetString("SELECT RETCODE FROM LONGTIMEPROC WHERE ID=2") + ":" + QRow.GetString("SELECT MSG FROM LONGTIMEPROC WHERE ID=2"));

		// MoveToEnd deletes row 2 and queues a copy under a new ID. That is why ID 6 carries job
		// 2's DOC_ID of 5 and why GetLTP returns 3 next.
		LTProc.MoveToEnd(next);
		Assert.True(QRow.IsEmpty("SELECT ID FROM LONGTIMEPROC WHERE ID=2"));
		Assert.Equal(new[] { 3, 4, 5, 6 }, QRow.GetIntList("SELECT ID FROM LONGTIMEPROC WHERE SDATE IS NULL ORDER BY ID"));
		Assert.Equal(5, QRow.GetInt("SELECT DOC_ID FROM LONGTIMEPROC WHERE ID=6"));
		Assert.Equal(3, LTProc.GetLTP().AsInt("ID"));
	}

	/// <summary>
	/// The public fields of these classes become SET values or WHERE conditions for Update, GetId
	/// and Remove. Going by the asserts below, empty strings are skipped.
	/// </summary>
	public class CodeSet { public int MAXORDER; public string TITLE; }
	public class CodeCond { public string NAME; public string TITLE; }
	public class NameCond { public string NAME; }

	[Fact]
	public void GenericTableAccess()
	{
		var q = new QRow("SIGLAS");
		q["SHORTNAME"] = "АБ";
		q.Set("STORAGE", 1);
		// Setting a name that is not a column is expected not to stop the save.
		q.Set("EXTRA", "not a column");
		int id = q.SaveWithID();
		Assert.True(id > 0);
		Assert.Equal(id, q.ID);
		q["SHORTNAME"] = "АБ-2";
		// A row that already has an ID is updated, not inserted again, and keeps that ID.
		Assert.Equal(id, q.SaveWithID());
		Assert.Equal("АБ-2", QRow.Load(id, "SIGLAS")["SHORTNAME"]);

		var q2 = new QRow("STAFF");
		q2["LOGIN"] = "ivanov";
		Assert.Equal(1, q2.SaveWithID2());
		q2["NAME"] = "Иванов";
		Assert.Equal(1, q2.SaveWithID2());
		Assert.Equal("Иванов", QRow.Load("SELECT NAME FROM STAFF WHERE ID={0}", 1)["NAME"]);

		var qd = QData.Load("SELECT ID, SHORTNAME, STORAGE, 1.5 AS K FROM SIGLAS");
		Assert.Equal(new[] { "Int32", "String", "Int32", "Double" }, qd[0].Select(i => i.Type));
		qd[0]["SHORTNAME"] = "АБ-3";
		// Rows loaded from a query carry no table name, so each is given SIGLAS before SaveWithId
		// can write back.
		qd.ForEach(r => r.Table = "SIGLAS");
		qd.SaveWithId();
		Assert.Equal("АБ-3", QRow.GetString("SELECT SHORTNAME FROM SIGLAS WHERE ID={0}", id));
		// Load2 maps the first column to the second, so the UNION row is read by the key "X".
		Assert.Equal("3", QRow.Load2("SELECT NAME, TRES FROM DBRES UNION SELECT N'X', N'3'")["X"]);
		Assert.Equal(new[] { "АБ-3" }, QRow.GetStringList("SELECT SHORTNAME FROM SIGLAS"));
		Assert.Equal(new[] { id }, QRow.GetIntList("SELECT ID FROM SIGLAS"));
		Assert.False(QRow.IsEmpty("SELECT ID FROM SIGLAS"));
		Assert.Null(QRow.GetIntOrNull("SELECT ID FROM SIGLAS WHERE ID=0"));
		Assert.Equal(1, QRow.Exec("UPDATE SIGLAS SET ACCLEVEL={0}", 0));

		var d = db.conn;
		Assert.Equal("INSERT INTO T(NAME, MAXORDER) VALUES(N'A', 3)", db.BuildInsertQuery("T", new { NAME = "A", MAXORDER = 3, TITLE = "" }));
		Assert.Equal("INSERT INTO T(NAME, TITLE) VALUES(N'A', N'B')", db.BuildInsertQueryFromFields("T", new CodeCond { NAME = "A", TITLE = "B" }));
		// Once the empty TITLE is skipped no column is left, and Insert is expected to return -1.
		Assert.Equal(-1, d.Insert("RDRCODE", new { TITLE = "" }));
		Assert.Equal(1, d.Insert("RDRCODE", new { NAME = "STUD", MAXORDER = 2, DEBT = 1 }));
		Assert.Equal(1, d.Insert("RDRCODE", new { NAME = "FREE", TITLE = "Свободный" }));
		Assert.Equal(1, d.GetId("RDRCODE", new NameCond { NAME = "STUD" }));
		// Only NAME filters here, because the empty TITLE condition is dropped; otherwise no row
		// would match.
		Assert.Equal(1, d.Update("RDRCODE", new CodeSet { MAXORDER = 9, TITLE = "Студент" }, new CodeCond { NAME = "STUD", TITLE = "" }));
		Assert.Equal(9, RdrCodeDef.LoadByName("STUD").MAXORDER);
		Assert.Equal(1, d.Update("RDRCODE", new CodeSet { MAXORDER = 4, TITLE = "С" }, "NAME=N'FREE'"));

		var bp = new BPDef();
		// An empty table leaves the object unfilled and returns false.
		Assert.False(d.LoadRowToProperties("SELECT * FROM BOOKPOINTS", bp));
		Seed.Point("Абонемент", 1, 3);
		Assert.True(d.LoadRowToProperties("SELECT * FROM BOOKPOINTS", bp));
		Assert.Equal(new object[] { "Абонемент", 1, 3 }, new object[] { bp.SHORTNAME, bp.STATUS, bp.BRANCH_ID });
		var rc = new RdrCodeDef();
		Assert.True(d.LoadRowToMembers("SELECT * FROM RDRCODE WHERE NAME=N'STUD'", rc));
		Assert.Equal(new object[] { "Студент", 9, true }, new object[] { rc.TITLE, rc.MAXORDER, rc.DEBT });

		Assert.Equal("-- Скрипт для заполнения таблицы RDRCODE<br />INSERT INTO RDRCODE(NAME, MAXORDER) VALUES(N'STUD', 9)<br />INSERT INTO RDRCODE(NAME, MAXORDER) VALUES(N'FREE', 4)<br />",
			QData.GetTableContentScript("RDRCODE", "NAME,MAXORDER", "ID"));

		Assert.Equal(1, d.Remove("RDRCODE", new NameCond { NAME = "FREE" }));
		Assert.Equal(1, QRow.GetInt("SELECT COUNT(*) FROM RDRCODE"));
	}

	[Fact]
	public void InsertWithoutIdentityGivesZero()
	{
		// For a table without an identity column, Insert is expected to return 0.
		Assert.Equal(0, db.conn.Insert("INSERT INTO STATES (IDST, STNAME) VALUES (10, N'x')"));
	}

	[Fact]
	public void TableColumnsComeFromTheDbAsked()
	{
		var other = new SqlServerStub.TdsServer(0, ":memory:");
		other.Start();
		var d2 = new db("Data Source=127.0.0.1," + other.Port + ";User ID=sa;Password=x");
		Assert.Equal(0, d2.Exec("CREATE TABLE DOCREF (A INT, B INT, C INT)"));
		Assert.Equal(new[] { "A", "B", "C" }, d2.GetTableColumns("DOCREF"));
		// The same table name gives different columns on each connection, so column lists are read
		// from the db that is asked.
		Assert.Equal(new[] { "DOC_ID", "UID" }, db.conn.GetTableColumns("DOCREF"));
		other.Stop();
	}

	public class CodeFlag { public int MAXORDER; public bool DEBT; public string TITLE; }

	[Fact]
	public void NullStringsAndFieldsOfOtherTypes()
	{
		var d = db.conn;
		// A null string is expected to be skipped like an empty one, and bool and int fields are
		// written as well.
		Assert.Equal(1, d.Insert("RDRCODE", new { NAME = "STUD", TITLE = (string)null }));
		Assert.Equal(1, d.Update("RDRCODE", new CodeFlag { MAXORDER = 5, DEBT = true }, new NameCond { NAME = "STUD" }));
		Assert.Equal(5, RdrCodeDef.LoadByName("STUD").MAXORDER);
		Assert.Equal(1, d.Remove("RDRCODE", new CodeCond { NAME = "STUD" }));
	}
}
