/*
 * Tests reader accounts, book-state rows and ordering against a database prepared by Env.Database
 * in the constructor. Seed helpers insert reader codes, readers, documents, items, sigla, service
 * points and state rows. Results are read back through ReaderData, ReaderDef, RdrCodeDef, BSDef,
 * DocDef and direct QRow queries. Library fills shared instance fields with four sigla and four
 * service points before each ordering test. An order returns the new BOOKSTATES id when positive
 * and a refusal code when negative, and OrderBookMessage is indexed by the negated code, as the -6
 * and index 6 pair shows.
 */
using System;
using System.Linq;
using EvvoRix;
using Xunit;

public class CirculationTests
{
	public CirculationTests() { Env.Database(); }

	[Fact]
	public void Readers()
	{
		// The second and third arguments come back as MaxOrder and the debt flag, as the code
		// assertions below confirm.
		Seed.Code("STUD", 2, 1);
		Seed.Code("FREE", 5, 0);
		Seed.Reader("R1", "STUD");
		Seed.Reader("R2", "FREE", 5);
		int docId = Seed.Doc("Книга");
		Seed.State("R1", docId, 4, 1, 1, 1, -3);
		Seed.State("R1", docId, 4, 1, 1, 2, 10);
		Seed.State("R1", docId, 2, 1, 1, 0, -3);
		Seed.State("R2", docId, 4, 1, 1, 3, -3);

		Assert.Equal("Читатель R1", SysApi.GetReader("R1")["NAME"]);
		Assert.False(SysApi.GetReader("R2", 5).IsEmpty());
		Assert.True(SysApi.GetReader("R2", 7).IsEmpty());
		var code = SysApi.GetReaderCode("STUD");
		Assert.Equal(new object[] { "Категория STUD", 2, true }, new object[] { code.Title, code.MaxOrder, code.bDebt });

		var r1 = new ReaderData("R1");
		// R1's state rows give two items on hand and one debt. Because STUD has the debt flag set,
		// R1 is a debtor and is denied orders.
		Assert.Equal(new object[] { 1, 2, true, true }, new object[] { r1.DebtCount, r1.HandCount, r1.Debtor, r1.DenyOrder });
		var r2 = new ReaderData("R2");
		// R2 has a debt yet is not a debtor, since FREE has the debt flag off. IsDebtor(true)
		// still reports the debt.
		Assert.Equal(new object[] { 1, false, false }, new object[] { r2.DebtCount, r2.Debtor, r2.DenyOrder });
		Assert.True(r2.IsDebtor(true));
		QRow.Exec("UPDATE BOOKSTATES SET STATE=5 WHERE RDR_ID=N'R1'");
		// The state change is made behind ReaderData's back, so ResetDebt is needed to recount
		// before Debtor turns false.
		r1.ResetDebt();
		Assert.False(r1.Debtor);

		Assert.Equal("STUD", RdrCodeDef.Load(1).NAME);
		Assert.Equal(5, RdrCodeDef.LoadByName("FREE").MAXORDER);
		Assert.False(RdrCodeDef.LoadByName("FREE").DEBT);
		Assert.Equal("STUD", RdrCodeDef.LoadByRdrId("R1").NAME);

		int p0 = Seed.Point("Общий", 0, 0), p5 = Seed.Point("Филиал 5", 0, 5), p7 = Seed.Point("Филиал 7", 0, 7);
		var rd = new ReaderDef("R2");
		// R2 was seeded with 5, so it reaches the branch 0 and branch 5 points but not branch 7.
		// R1 reaches no branch 5 point, and an unknown reader reaches none.
		Assert.Equal(new[] { 0, 5 }, rd.aBranch);
		Assert.Equal(5, rd.Rdc.MAXORDER);
		Assert.True(ReaderDef.IsBPAccessibleForReader("R2", p0));
		Assert.True(ReaderDef.IsBPAccessibleForReader("R2", p5));
		Assert.False(ReaderDef.IsBPAccessibleForReader("R2", p7));
		Assert.False(ReaderDef.IsBPAccessibleForReader("R1", p5));
		Assert.False(ReaderDef.IsBPAccessibleForReader("NOBODY", p0));
		Assert.Empty(new ReaderDef("NOBODY").aBranch);
	}

	[Fact]
	public void UnknownReaderIsNoDebtor()
	{
		var r9 = new ReaderData("R9");
		Assert.Equal(new object[] { 0, false, false }, new object[] { r9.HandCount, r9.Debtor, r9.DenyOrder });
		// An unknown reader yields zero counts and no restrictions, with IdpList holding just 0.
		Assert.Equal(new[] { 0 }, r9.IdpList);
	}

	[Fact]
	public void BookStates()
	{
		// Insert refuses a row with no reader and a row with no STATE.
		Assert.False(new BSDef { IDP = 1, DOC_ID = 1, STATE = BS.ORDER, CHSDATE = DateTime.Now }.Insert());
		Assert.False(new BSDef { RDR_ID = "R1", IDP = 1, DOC_ID = 1, CHSDATE = DateTime.Now }.Insert());
		var when = new DateTime(2024, 3, 4, 5, 6, 7);
		var bs = new BSDef { RDR_ID = "R1", IDP = 2, DOC_ID = 3, STATE = BS.ORDER, IDS = 4, CHSDATE = when, FLAGS = "F" };
		Assert.True(bs.Insert());
		Assert.True(bs.IDBS > 0);
		// Once IDBS is set, inserting the same object again fails.
		Assert.False(bs.Insert());

		var back = BSDef.Load(bs.IDBS);
		Assert.Equal(new object[] { "R1", 2, 3, BS.ORDER, 4, "F", 0 }, new object[] { back.RDR_ID, back.IDP, back.DOC_ID, back.STATE, back.IDS, back.FLAGS, back.INV_ID });
		// Milliseconds are stripped from the loaded value, so only whole seconds must survive the
		// round trip.
		Assert.Equal(when, back.CHSDATE.AddMilliseconds(-back.CHSDATE.Millisecond));
		Assert.True(back.RETDATE.IsEmpty());
		Assert.Equal(bs.IDBS, BSDef.LoadByCond("RDR_ID=N'R1' AND STATE=2").IDBS);

		QRow.Exec("UPDATE BOOKSTATES SET IDS=99 WHERE IDBS={0}", bs.IDBS);
		var old = back.Clone();
		back.RETDATE = new DateTime(2024, 4, 1);
		back.FLAGS = "";
		// Update writes only the fields that differ from the old copy. IDS was 4 in both copies,
		// so the 99 written directly survives alongside the new RETDATE and FLAGS.
		Assert.True(back.Update(old));
		var upd = BSDef.Load(bs.IDBS);
		Assert.Equal(new object[] { new DateTime(2024, 4, 1), "", 99 }, new object[] { upd.RETDATE, upd.FLAGS, upd.IDS });
		// An update with nothing changed still reports success.
		Assert.True(upd.Update(upd.Clone()));

		Assert.Equal("Заказ", bs.GetStateName((int)BS.ORDER));
		// StateIn checks its first argument against the rest.
		Assert.True(BSDef.StateIn(BS.ORDER, BS.NOTHING, BS.ORDER));
		Assert.False(BSDef.In(BS.DELETED, BS.ORDER));

		// Delete removes the row but leaves the object's STATE as it was. It logs one MARCSTAT row
		// with DELETED in INT4, the IDBS in INT6 and the reader in STR1. A second delete fails and
		// logs nothing.
		Assert.True(upd.Delete(true));
		Assert.Equal(BS.ORDER, upd.STATE);
		Assert.True(BSDef.Load(bs.IDBS).IDBS == 0);
		var stat = QRow.Load("SELECT * FROM MARCSTAT");
		Assert.Equal(new object[] { (int)BS.DELETED, bs.IDBS, "R1", (int)MarcStat.StatCode.SetBookState }, new object[] { stat.AsInt("INT4"), stat.AsInt("INT6"), stat["STR1"], stat.AsInt("OPCODE") });
		Assert.False(upd.Delete(true));
		Assert.Equal(1, QRow.GetInt("SELECT COUNT(*) FROM MARCSTAT"));
	}

	/// <summary>
	/// Sigla ids and service-point ids set by Library.
	/// </summary>
	int ab, store, far, room, idp, storeP, farP, roomP;

	void Library()
	{
		// Set to 0 so that ordering the only copy of a document is refused with -2 in
		// OrderRefusals.
		Env.Props["Circulation.HandOutLastItem"] = "0";
		// ХР is created with an extra argument, and orders through its point end up as
		// ORDER_IN_STORAGE in OrderingABook.
		ab = Seed.Sigla("АБ"); store = Seed.Sigla("ХР", 1); far = Seed.Sigla("ФЛ"); room = Seed.Sigla("ЧЗ");
		idp = Seed.Point("Абонемент", 0, 0, ab);
		storeP = Seed.Point("Хранение", 0, 0, store);
		farP = Seed.Point("Филиал", 0, 7, far);
		roomP = Seed.Point("Читальный зал", 1, 0, room);
		Seed.Code("STUD", 2, 1);
		Seed.Reader("R1", "STUD");
	}

	[Fact]
	public void OrderingABook()
	{
		Library();
		int docId = Seed.Doc("Книга");
		Seed.Inv(docId, ab, 2);
		Seed.Inv(docId, store, 2);
		var rdr = new ReaderDef("R1");
		var doc = new DocDef(docId);

		// OrderTest only checks and writes no state row, as the count after it shows.
		Assert.Equal(0, doc.OrderTest(idp, rdr));
		Assert.Equal(0, QRow.GetInt("SELECT COUNT(*) FROM BOOKSTATES"));
		int idbs = doc.OrderBook(idp, rdr);
		Assert.True(idbs > 0);
		var bs = BSDef.Load(idbs);
		Assert.Equal(new object[] { BS.ORDER, ab, docId, "R1" }, new object[] { bs.STATE, bs.IDS, bs.DOC_ID, bs.RDR_ID });
		Assert.Equal(new[] { (int)BS.ORDER }, QRow.GetIntList("SELECT INT4 FROM MARCSTAT WHERE INT6={0}", idbs));
		// Ordering the same document again is refused with -4.
		Assert.Equal(-4, doc.OrderBook(idp, rdr));

		var info = new DocDef(docId).GetCountInfo(idp);
		// At idp only the two АБ items count, while point 0 counts all four.
		Assert.Equal(new[] { 2, 0, 2, 1, 1 }, new[] { info.totalCount, info.handCount, info.freeCount, info.orderCount, info.toOrderCount });
		Assert.Equal(4, doc.GetCountInfo(0).totalCount);

		int doc2 = Seed.Doc("Хранение");
		Seed.Inv(doc2, store, 2);
		int idbs2 = new DocDef(doc2).OrderBook(storeP, rdr);
		Assert.Equal(BS.ORDER_IN_STORAGE, BSDef.Load(idbs2).STATE);
		// A storage order is logged twice, first as ORDER and then as ORDER_IN_STORAGE.
		Assert.Equal(new[] { (int)BS.ORDER, (int)BS.ORDER_IN_STORAGE }, QRow.GetIntList("SELECT INT4 FROM MARCSTAT WHERE INT6={0} ORDER BY ID", idbs2));

		int doc3 = Seed.Doc("Третья"), doc4 = Seed.Doc("Четвёртая");
		Seed.Inv(doc3, ab, 3);
		Seed.Inv(doc4, ab, 3);
		Assert.True(new DocDef(doc3).OrderBook(idp, rdr) > 0);
		// After R1's three successful orders in this test, doc4 is refused with -5.
		Assert.Equal(-5, new DocDef(doc4).OrderBook(idp, rdr));
	}

	[Fact]
	public void OrderRefusals()
	{
		Library();
		var rdr = new ReaderDef("R1");
		int docId = Seed.Doc("Книга");
		Seed.Inv(docId, ab, 2);
		Seed.Inv(docId, far, 2);
		var doc = new DocDef(docId);
		// The reading-room point and the branch 7 point that R1 cannot reach are both refused with
		// -1, as is an unknown document.
		Assert.Equal(-1, doc.OrderBook(roomP, rdr));
		Assert.Equal(-1, doc.OrderBook(farP, rdr));
		Assert.Equal(-1, DocDef.OrderTest(999, idp, rdr));

		int last = Seed.Doc("Последний");
		Seed.Inv(last, ab);
		Assert.Equal(-2, new DocDef(last).OrderBook(idp, rdr));

		int busy = Seed.Doc("Выдана");
		int inv = Seed.Inv(busy, ab);
		Seed.State("R9", busy, 4, idp, ab, inv);
		// With the only copy taken by another reader in a state row, ordering is refused with -3.
		Assert.Equal(-3, new DocDef(busy).OrderBook(idp, rdr));

		Seed.Reader("R3", "STUD");
		Seed.State("R3", last, 4, idp, ab, 1, -2);
		// R3's state row on another document makes R3 a debtor, so any order is refused with -6.
		Assert.Equal(-6, new DocDef(docId).OrderBook(idp, new ReaderDef("R3")));
		Assert.Equal("У читателя есть задолженность", DocDef.OrderBookMessage[6]);
	}

	[Fact]
	public void SelectionListAndReadingRoom()
	{
		Library();
		var rdr = new ReaderDef("R1");
		int docId = Seed.Doc("Книга");
		Seed.Inv(docId, ab, 2);
		Seed.Inv(docId, far, 2);
		Seed.Inv(docId, room, 1);
		var doc = new DocDef(docId);

		var list = doc.GetBookToOrderList(rdr);
		// Only reachable points holding an item are listed, so the branch 7 point is missing.
		Assert.Equal(new[] { "Абонемент:Отобрать", "Читальный зал:Отобрать" }, list.Select(x => x.bp + ":" + x.errMessage));

		Assert.False(doc.IsDocSelected("R1"));
		Assert.True(DocDef.SelectBook(docId, rdr, idp));
		Assert.True(doc.IsDocSelected("R1"));
		// Once the book is selected, OrderTest gives -9, a second SelectBook fails, and the list
		// message changes.
		Assert.Equal(-9, doc.OrderTest(idp, rdr));
		Assert.False(DocDef.SelectBook(docId, rdr, idp));
		Assert.Equal("Книга отобрана для заказа", doc.GetBookToOrderList(rdr)[0].errMessage);

		Assert.False(DocDef.IsItemHandedOnReadingRoom(docId, room));
		Seed.State("R5", docId, 4, roomP, room, 3);
		// The reading-room check only becomes true once a state row ties the document to that
		// sigla.
		Assert.True(DocDef.IsItemHandedOnReadingRoom(docId, room));
	}
}
