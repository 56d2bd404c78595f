/*
 * Each helper writes one kind of row and returns its new id, except Code and Reader, which return
 * nothing. Point and State take ids from Sigla, Doc and Inv, so tests create siglas, documents and
 * copies first. Row is the common path: it fills a QRow for the table and saves it with SaveWithID
 * on the given id column.
 */
using System;
using EvvoRix;

// Test data, written through the library's own calls.
static class Seed
{
	public static int Row(string table, string idCol, params object[] kv)
	{
		var q = new QRow(table);
		// kv holds name/value pairs: each column name at an even index, followed by its value.
		for (int i = 0; i < kv.Length; i += 2)
			q.Set((string)kv[i], kv[i + 1]);
		return q.SaveWithID(idCol);
	}

	public static int Sigla(string name, int storage = 0, int acclevel = 0)
	{
		return Row("SIGLAS", "ID", "SHORTNAME", name, "STORAGE", storage, "ACCLEVEL", acclevel);
	}

	public static int Point(string name, int status, int branch, params int[] siglas)
	{
		int idp = Row("BOOKPOINTS", "IDP", "SHORTNAME", name, "STATUS", status, "BRANCH_ID", branch);
		foreach (var ids in siglas)
			Row("POINTSIGLA", "IDPS", "IDP", idp, "IDS", ids);
		return idp;
	}

	public static int Doc(string title, string shelf = "")
	{
		var rec = Env.Rec("2001 $a" + title);
		// 852j is set even when shelf is empty.
		rec.SetSubTag("852j", shelf);
		rec.SaveRec();
		return rec.DocId;
	}

	public static int Inv(int docId, int sigla, int cnt = 1, string code = "")
	{
		return new InvDef { DOC_ID = docId, SIGLA_ID = sigla, CNT = cnt, T090e = code }.Insert();
	}

	public static int State(string rdr, int docId, int state, int idp, int ids, int invId = 0, int retDays = 0)
	{
		var bs = new BSDef { RDR_ID = rdr, DOC_ID = docId, STATE = (BS)state, IDP = idp, IDS = ids, INV_ID = invId, CHSDATE = DateTime.Now };
		// RETDATE is set only when retDays is non-zero, so the default 0 leaves it unset.
		if (retDays != 0)
			bs.RETDATE = DateTime.Today.AddDays(retDays);
		bs.Insert();
		return bs.IDBS;
	}

	public static void Code(string name, int maxOrder, int debt)
	{
		Row("RDRCODE", "ID", "NAME", name, "TITLE", "Категория " + name, "MAXHAND", 10, "MAXORDER", maxOrder, "DEBT", debt);
	}

	public static void Reader(string rdrId, string code, int branch = 0)
	{
		Row("READERS", "ID", "RDR_ID", rdrId, "NAME", "Читатель " + rdrId, "CODE", code, "BRANCH_ID", branch);
	}
}
