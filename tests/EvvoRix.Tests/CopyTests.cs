/*
 * Tests for copy records, service points and sigla run against the database set up by
 * Env.Database(). Data goes in through the Seed helpers and is read back through InvDef,
 * MarcRecord, DocDef, BPDef, SiglaDef and SysApi, so each test also checks that the reading
 * methods agree with one another. The last two tests change Env.Props before calling BindDoc,
 * because its results depend on those settings.
 */
using System;
using System.Linq;
using EvvoRix;
using Xunit;

public class CopyTests
{
	/// <summary>
	/// xUnit builds a new instance for each Fact, so this call runs before every test.
	/// </summary>
	public CopyTests() { Env.Database(); }

	[Fact]
	public void Copies()
	{
		// The shelf "Ш1" is written to the document's 852j. The copy-level shelf checks below
		// expect it wherever a copy has no shelf of its own.
		int docId = Seed.Doc("Война и мир", "Ш1");
		int ab = Seed.Sigla("АБ"), cz = Seed.Sigla("ЧЗ");
		int idp = Seed.Point("Абонемент", 0, 0, ab);

		var inv = new InvDef { DOC_ID = docId, T090e = "INV-1", T876p = "BAR-1", SIGLA_ID = ab, T990t = "КСУ1" };
		int invId = inv.Insert();
		Assert.True(invId > 0);
		int inv2 = new InvDef { DOC_ID = docId, T090f = "ЧЗ", CNT = 2, SHELF = "П2" }.Insert();
		// A copy with no DOC_ID is refused: Insert returns 0, not a new id.
		Assert.Equal(0, new InvDef { T090e = "X" }.Insert());

		var one = InvDef.Load(invId);
		// After loading, the single copy has INVMODE "I" and the two-count copy has INVMODE "U".
		// T090f is filled from SIGLA_ID, and REGDATE is stamped with today's date.
		Assert.Equal(new object[] { "I", 1, "АБ", DateTime.Today }, new object[] { one.INVMODE, one.CNT, one.T090f, one.REGDATE.Date });
		var two = InvDef.Load(inv2);
		Assert.Equal(new object[] { "U", 2, cz }, new object[] { two.INVMODE, two.CNT, two.SIGLA_ID });
		Assert.Equal(invId, InvDef.LoadByCode("BAR-1").INV_ID);
		// With true, GetInvId looks up the inventory number T090e. With false, it looks up the
		// barcode T876p.
		Assert.Equal(invId, InvDef.GetInvId("INV-1", true));
		Assert.Equal(invId, InvDef.GetInvId("BAR-1", false));
		Assert.Equal(docId, InvDef.GetDocId(invId));
		Assert.Equal(new[] { invId, inv2 }, InvDef.LoadDocInvs(docId).Select(x => x.INV_ID));
		Assert.True(one.IsIdentified());
		// The second copy has neither an inventory number nor a barcode, so it counts as
		// unidentified.
		Assert.False(two.IsIdentified());
		int codeType;
		Assert.Equal("INV-1", new InvDef().GetIdentifSign(invId, out codeType));
		Assert.Equal(0, codeType);
		Assert.Equal("П2", InvDef.GetShelfCode(inv2));
		Assert.Equal("Ш1", InvDef.GetShelfCode(invId));

		// Loading by a copy id returns the record of the document that owns that copy.
		var rec = MarcRecord.LoadByInvId(inv2);
		Assert.Equal(docId, rec.DocId);
		rec.InvToMarc();
		var t993 = rec.GetTags("993");
		Assert.Equal(2, t993.Count);
		// InvToMarc writes one 993 tag per copy, in id order. In the first tag, c holds the T990t
		// value, e the inventory number, f the sigla name and m the count.
		Assert.Equal(new[] { "КСУ1", "INV-1", "АБ", "1" }, new[] { "c", "e", "f", "m" }.Select(c => t993[0].GetSubTag(c)));
		Assert.Equal("П2", t993[1].GetSubTag("y"));
		// Point idp holds only sigla АБ, so only the first copy is looked at. Its SHELF is
		// blanked, and the expected result is the document's 852j value.
		QRow.Exec("UPDATE INV SET SHELF=N'' WHERE INV_ID={0}", invId);
		Assert.Equal(new[] { "Ш1" }, rec.GetShelfCodesByBP(idp));
		// With this setting, GetShelfList returns the copy shelf "П2" as well as the document
		// shelf.
		Env.Props["BiblioParams.ShowShelfCode"] = "2";
		Assert.Equal(new[] { "П2", "Ш1" }, rec.GetShelfList());

		Seed.State("R1", docId, 4, idp, ab, invId);
		// The total counts copies, not rows: 1 + 2 = 3. Restricted to idp, only the АБ copy is
		// counted.
		Assert.Equal(3, DocDef.GetTotalItems(docId));
		Assert.Equal(1, DocDef.GetTotalItems(docId, idp));
		Assert.Equal(1, DocDef.GetBookedItems(docId, 0, true));
		Assert.Equal(1, DocDef.GetBookedItems(docId, idp));
		// Copies without a T990t value are grouped under "Без КСУ" with their count: inv2 has CNT
		// 2.
		Assert.Equal(new[] { "Без КСУ:2", "КСУ1:1" }, DocDef.KsuDistrib(docId).Select(x => x.Term + ":" + x.Cnt));
		var per = DocDef.GetItemsPerSiglas(docId);
		Assert.Equal(new[] { "АБ 1 1 0", "ЧЗ 2 0 2" }, per.OrderBy(x => x.Name).Select(x => $"{x.Name} {x.TotalCnt} {x.HandCnt} {x.FreeCnt}"));
	}

	[Fact]
	public void ServicePointsAndSigla()
	{
		int ab = Seed.Sigla("АБ"), store = Seed.Sigla("ХР", 1), cz = Seed.Sigla("ЧЗ");
		// The point's sigla come back in aIds in the order they were linked: ab, then store.
		int idp = Seed.Point("Абонемент", 0, 0, ab, store);
		int room = Seed.Point("Читальный зал", 1, 0, cz);
		int docId = Seed.Doc("Книга");
		int invId = Seed.Inv(docId, store);

		var bp = new BPDef(idp);
		Assert.Equal(new object[] { "Абонемент", 0, 0 }, new object[] { bp.SHORTNAME, bp.STATUS, bp.BRANCH_ID });
		Assert.Equal(room, new BPDef("Читальный зал").IDP);
		Assert.False(new BPDef().Load(999));
		bp.LoadIds();
		Assert.Equal(new[] { ab, store }, bp.aIds);
		// SiglasToString names only the point's sigla that hold copies of the document. The
		// reading room's ЧЗ holds none, so the result is empty.
		Assert.Equal("ХР", BPDef.SiglasToString(idp, docId));
		Assert.Equal("", BPDef.SiglasToString(room, docId));
		Assert.True(BPDef.IsSiglaInBP(ab, idp));
		Assert.False(BPDef.IsSiglaInBP(cz, idp));
		Assert.Equal("Абонемент", BPDef.GetName(idp));
		Assert.Equal(room, BPDef.GetIDP("Читальный зал"));

		var sd = new SiglaDef();
		Assert.True(sd.Load(store));
		Assert.Equal(new object[] { "ХР", true }, new object[] { sd.SHORTNAME, sd.STORAGE });
		var byName = new SiglaDef();
		Assert.True(byName.LoadByName("ЧЗ"));
		Assert.Equal(cz, byName.IDS);
		Assert.Equal(new[] { "ХР" }, SiglaDef.LoadList("WHERE STORAGE=1").Select(x => x.SHORTNAME));
		// The copy was seeded in the sigla created with STORAGE 1.
		Assert.True(SiglaDef.BookInStorage(invId));

		var point = SysApi.GetBookPoint(room);
		// The reading-room flag matches the STATUS 1 given to this point when it was seeded.
		Assert.True(point.bReadingRoom);
		Assert.Equal("Читальный зал", point.Name);
		Assert.Equal(new[] { ab, store }, SysApi.GetIdsListForBp(idp));
		Seed.Row("STAFF", "ID", "LOGIN", "petrov", "NAME", "Петров");
		Seed.Row("STAFF", "ID", "LOGIN", "admin", "NAME", "Админ");
		// Users come back ordered by LOGIN, not in the order they were inserted.
		Assert.Equal(new[] { "admin", "petrov" }, SysApi.GetUserList().Select(r => r["LOGIN"]));
	}

	// Total 5, two on loan, one order: levels 1, 2 and 3 offer 5, 3 and 2 copies.
	[Fact]
	public void BindDocCountsByOrderPermissionLevel()
	{
		int ab = Seed.Sigla("АБ"), idp = Seed.Point("Абонемент", 0, 0, ab);
		int docId = Seed.Doc("Книга");
		int invId = Seed.Inv(docId, ab, 5);
		Seed.State("R1", docId, 4, idp, ab, invId);
		Seed.State("R2", docId, 4, idp, ab, invId);
		Seed.State("R3", docId, 2, idp, ab);
		// Each entry is "level:expected ToOrderItems".
		foreach (var level in new[] { "1:5", "2:3", "3:2" })
		{
			Env.Props["Circulation.OrderPermissionLevel"] = level.Split(':')[0];
			var sd = new SiglaDef();
			sd.Load(ab);
			sd.BindDoc(docId);
			// Only ToOrderItems changes between passes. For example, free = 5 − 2 in hand = 3, and
			// level 3 gives 3 − 1 order = 2.
			Assert.Equal(new object[] { 5, 2, 3, 1, int.Parse(level.Split(':')[1]), true, false },
				new object[] { sd.TotalItems, sd.HandItems, sd.FreeItems, sd.OrderItems, sd.ToOrderItems, sd.ReadyToOrder, sd.LastItem });
		}
	}

	[Fact]
	public void LastCopyAccessLevelAndPriority()
	{
		// SiglasPriority lists ЧЗ before АБ. The Comparison checks at the end of this test rely on
		// that order.
		Env.Props["Circulation.SiglasPriority"] = "ЧЗ,АБ";
		// The closed sigla is created with ACCLEVEL 1.
		int ab = Seed.Sigla("АБ"), cz = Seed.Sigla("ЧЗ"), closed = Seed.Sigla("ЗК", 0, 1);
		int docId = Seed.Doc("Книга");
		Seed.Inv(docId, ab);
		Seed.Inv(docId, closed, 3);

		var sd = new SiglaDef();
		sd.Load(ab);
		sd.BindDoc(docId);
		// АБ holds a single copy, so it is the last item.
		Assert.True(sd.LastItem);
		Assert.True(sd.ReadyToOrder);
		// Env.Props stays set for the rest of the test. Rebinding then refuses the last copy.
		Env.Props["Circulation.HandOutLastItem"] = "0";
		sd.BindDoc(docId);
		Assert.False(sd.ReadyToOrder);

		var cl = new SiglaDef();
		cl.Load(closed);
		cl.BindDoc(docId);
		Assert.Equal(3, cl.TotalItems);
		// Three copies are not enough to make the ACCLEVEL 1 sigla orderable.
		Assert.False(cl.ReadyToOrder);

		var none = new SiglaDef();
		none.Load(cz);
		none.BindDoc(docId);
		// ЧЗ holds no copies of the document, so BindDoc leaves DocId at 0.
		Assert.Equal(0, none.DocId);

		Assert.True(SiglaDef.Comparison(cz, ab) < 0);
		// A sigla missing from the priority list sorts after one that is listed.
		Assert.True(SiglaDef.Comparison(closed, ab) > 0);
	}
}
