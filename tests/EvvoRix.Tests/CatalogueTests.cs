/*
 * Exercises database-backed behaviour after Env.Database prepares a database in the constructor
 * for each test. The tests check schema queries, transactions and failure return values through
 * db.conn. They check saving, loading and describing catalogue records through MarcRecord, and
 * index-table lookups through EvvoRix.EvvoRix, with those tables filled by hand. Several
 * assertions rely on identifiers starting at 1, for example the first saved record getting DocId
 * 1.
 */
using System.Linq;
using EvvoRix;
using Xunit;

public class CatalogueTests
{
	public CatalogueTests() { Env.Database(); }

	static MarcRecord Book(string id, string title)
	{
		// The 001$0 value gives each book a distinct control number that index lookups can match.
		return Env.Rec("001  $0" + id, "2001 $a" + title + "$fЛев Толстой", "210  $aМ.$cНаука$d2001", "700 1$aТолстой$gЛев Николаевич");
	}

	[Fact]
	public void ConnectionAndSchema()
	{
		var d = db.conn;
		Assert.True(d.IsConnected());
		Assert.Equal("rusmarc", d.MarcFormat);
		Assert.True(mf.RUSMARC);
		Assert.True(d.IsTableExists("DOC"));
		Assert.False(d.IsTableExists("NODOC"));
		Assert.True(d.IsTableOrViewExists("INV"));
		Assert.True(d.IsColumnExists("INV", "SHELF"));
		Assert.False(d.IsColumnExists("INV", "NOCOL"));
		// Columns are compared as an ordered array, so the expected order is DOC_ID, then UID.
		Assert.Equal(new[] { "DOC_ID", "UID" }, d.GetTableColumns("DOCREF"));

		d.BeginTransaction();
		// The inserted row is visible inside the transaction and gone after RollBack, so the count
		// goes from 1 back to 0.
		Assert.Equal(1, d.Insert("DOCREF", new { DOC_ID = 7, UID = 70 }));
		Assert.Equal(1, d.GetInt("SELECT COUNT(*) FROM DOCREF"));
		d.RollBack();
		Assert.Equal(0, d.GetInt("SELECT COUNT(*) FROM DOCREF"));

		Assert.True(dd.DropTable("PREORDERS"));
		Assert.False(d.IsTableExists("PREORDERS"));
	}

	[Fact]
	public void ViewCountsAsTableOrView()
	{
		db.conn.Exec("CREATE VIEW VDOCITEM AS SELECT DOC_ID, ITEM FROM DOC");
		Assert.True(db.conn.IsTableOrViewExists("VDOCITEM"));
	}

	[Fact]
	public void CatalogueStorage()
	{
		var rec = Book("RU001", "Война и мир");
		Assert.True(rec.SaveRec());
		Assert.Equal(1, rec.DocId);
		// After the first save the DBRES DOC_ID counter reads 2, one past the id just handed out.
		Assert.Equal(2, db.conn.GetInt("SELECT IRES FROM DBRES WHERE NAME = N'DOC_ID'"));

		var back = MarcRecord.Load(rec.DocId);
		// A full round trip through storage must reproduce the same unparsed text.
		Assert.Equal(rec.Unparse(), back.Unparse());
		Assert.Equal("Война и мир", back.GetSubTag("200a"));

		back.SetSubTag("200e", "роман");
		// Saving a record that was loaded updates it in place and keeps DocId 1 rather than taking
		// a new id.
		Assert.True(back.SaveRec());
		Assert.Equal(1, back.DocId);
		Assert.Equal("роман", MarcRecord.Load(1).GetSubTag("200e"));

		var off = Book("RU002", "Анна Каренина");
		// The row is written only to DOCOFF. Load is expected to return an empty record, while
		// LoadEx and LoadOff both find it.
		Assert.Equal(1, db.conn.Insert("DOCOFF", new { DOC_ID = 50, RECTYPE = "a", BIBLEVEL = "m", ITEM = off.Unparse() }));
		Assert.True(MarcRecord.Load(50).IsEmpty());
		Assert.Equal("Анна Каренина", MarcRecord.LoadEx(50).GetSubTag("200a"));
		Assert.Equal(50, MarcRecord.LoadOff(50).DocId);

		Assert.Contains("Война и мир", MarcRecord.Biblio(1));
		// A missing document yields an empty description, not an exception.
		Assert.Equal("", MarcRecord.Biblio(99));

		// The DOCREF row is inserted first so that SetUid has a row for document 1.
		db.conn.Insert("DOCREF", new { DOC_ID = 1, UID = 0 });
		DocDef.SetUid(1, 4242);
		Assert.Equal(4242, DocDef.GetUid(1));

		var terms = new TermSet(1);
		var dict = new QRow(); dict["TYPE"] = "D"; dict["TAGS"] = "200a";
		// A type D dictionary over 200a yields the title as its only term.
		terms.LoadForDict(dict);
		Assert.Equal(new[] { "Война и мир" }, terms);
	}

	[Fact]
	public void IndexLookupsAndHierarchy()
	{
		var set = Book("SET1", "Собрание сочинений");
		set.BibLevel = "v";
		set.SaveRec();
		// The volumes point at the set through 901$w, which holds the set's 001 value.
		var vol = Env.Rec("2001 $aТом 1", "901  $tn$wSET1");
		vol.SaveRec();
		var vol2 = Env.Rec("2001 $aТом 2", "901  $tn$wSET1");
		vol2.SaveRec();
		// Each index table is named IDX plus the subtag code, and its X companion links IDX_ID to
		// DOC_ID. vol2 is linked before vol, yet the expected result lists vol first.
		db.conn.Insert("IDX0010", new { TERM = "SET1" });
		db.conn.Insert("IDX0010X", new { IDX_ID = 1, DOC_ID = set.DocId });
		db.conn.Insert("IDX901w", new { TERM = "SET1" });
		db.conn.Insert("IDX901wX", new { IDX_ID = 1, DOC_ID = vol2.DocId });
		db.conn.Insert("IDX901wX", new { IDX_ID = 1, DOC_ID = vol.DocId });

		Assert.Equal("IDX0010", EvvoRix.EvvoRix.GetTableNameBySubtag("0010"));
		Assert.Equal(set.DocId, EvvoRix.EvvoRix.GetDocIdBySubtag("0010", "SET1"));
		Assert.Equal(new[] { vol.DocId, vol2.DocId }, EvvoRix.EvvoRix.GetDocIdsBySubtag("901w", "SET1"));
		// An unknown subtag gives an empty list or 0 rather than an error.
		Assert.Empty(EvvoRix.EvvoRix.GetDocIdsBySubtag("999a", "SET1"));
		Assert.Equal(0, EvvoRix.EvvoRix.GetDocIdBySubtag("999a", "SET1"));

		Assert.Equal("Собрание сочинений", vol.GetHighDoc().GetSubTag("200a"));
		Assert.Equal(new[] { "Том 1", "Том 2" }, set.GetLowDocs().Select(r => r.GetSubTag("200a")));
		// A record with no 901$w parent gets an empty record from GetHighDoc.
		Assert.True(set.GetHighDoc().IsEmpty());
	}

	[Fact]
	public void DbErrorPathsLogAndReturnFailureValues()
	{
		var d = db.conn;
		tt.aErr = null;
		Assert.Null(d.GetObject("SELECT * FROM NOTABLE"));
		// The stored error text is expected to name the missing table.
		Assert.Contains("NOTABLE", tt.GetLastErrorMessage());
		// A non-numeric value gives null rather than 0.
		Assert.Null(d.GetIntOrNull("SELECT NAME FROM DBRES WHERE NAME = N'DOC_ID'"));
		// Each failing call returns a fixed failure value instead of throwing: 0, "", -1, an empty
		// list, null, true for IsEmpty, or an empty row.
		Assert.Equal(0, d.GetInt("SELECT BAD SQL"));
		Assert.Equal("", d.GetString("SELECT BAD SQL"));
		Assert.Equal(-1, d.Exec("UPDATE NOTABLE SET A = 1"));
		Assert.Equal(-1, d.ExecWithParam("UPDATE NOTABLE SET A = @a", new System.Data.SqlClient.SqlParameter("@a", "x")));
		Assert.Empty(d.GetIntList("SELECT BAD SQL"));
		Assert.Empty(d.GetStringList("SELECT BAD SQL"));
		Assert.Null(d.rs("SELECT BAD SQL"));
		Assert.True(d.IsEmpty("SELECT BAD SQL"));
		Assert.Empty(d.LoadRowToDict("SELECT BAD SQL"));
		// The script is split at GO lines and stops at the first failing batch. A1 is created, A2
		// never runs, and the call returns false.
		Assert.False(d.ExecScript("CREATE TABLE A1 (X INT)\nGO\nCREATE BAD\nGO\nCREATE TABLE A2 (X INT)\nGO\n"));
		Assert.True(d.IsTableExists("A1"));
		Assert.False(d.IsTableExists("A2"));
		// A successful statement that affects no rows returns 0, which differs from the -1
		// returned on failure above.
		Assert.Equal(0, d.Exec("CREATE TABLE A3 (X INT)"));
	}
}
