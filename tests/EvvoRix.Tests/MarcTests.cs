/*
 * Tests for MarcRecord: parsing tag strings, editing and change tracking, and linked 461 tags.
 * They also check round trips through Unparse text, ISO 2709, UTF-8 lengths and MARCXML. Book()
 * builds a shared sample record with Env.Rec; each string is a tag code, two indicator characters,
 * then $-prefixed subfields. For example, "2001 $a…" gives tag 200 with indicators "1 ". Control
 * field 001 keeps its value in subfield "0".
 */
using System.Linq;
using System.Text;
using EvvoRix;
using Xunit;

public class MarcTests
{
	public MarcTests() { Env.Format("rusmarc"); }

	static MarcRecord Book()
	{
		return Env.Rec("001  $0RU001", "2001 $aВойна и мир$fЛев Толстой", "210  $aМ.$cНаука$d2001",
			"700 1$aТолстой$gЛев Николаевич", "852  $jШ1", "6861 $2bbk$a84(2)6");
	}

	[Fact]
	public void RecordEditing()
	{
		var rec = Book();
		var copy = new MarcRecord(rec.Unparse());
		Assert.Equal(rec.Unparse(), copy.Unparse());
		// A record just parsed from text counts as unmodified. The edits below are what make
		// IsModify true.
		Assert.False(copy.IsModify());
		Assert.Equal("Война и мир", copy.GetSubTag("200a"));
		Assert.Equal("1 ", copy.GetTag("200").Inds);

		copy.SetSubTag("200e", "роман");
		copy.AddSubTag("701a", "Иванов", true);
		// The keyword string is split on ";" into separate 610a values.
		copy.AddKeyWords("война; мир");
		copy.AddAuthors("Петров");
		Assert.True(copy.IsModify());
		Assert.Equal(new[] { "война", "мир" }, copy.GetAllSubTags("610a"));
		// The 700 author joins $a and $g. Authors from 701 and from AddAuthors follow, in the
		// order they were added.
		Assert.Equal(new[] { "Толстой Лев Николаевич", "Иванов", "Петров" }, copy.GetAuthList());
		Assert.Equal("Ш1", copy.GetShelfCode());
		Assert.Equal("Книга", copy.GetDocTypeName());
		Assert.Equal("Война и мир", copy.GetDocTitle());
		// GetTitle puts the first author before the title, separated by ". ".
		Assert.Equal("Толстой Лев Николаевич. Война и мир", copy.GetTitle());

		Assert.Equal("роман", copy.DeleteSubTag("200e").Val);
		copy.DeleteTags("701");
		Assert.Empty(copy.GetTags("701"));

		// "200a" keeps tag 200 with only its $a subfield, which is why Single holds. A bare "700"
		// keeps the whole tag.
		var f = copy.Filter("200a 700");
		Assert.Equal(new[] { "200", "700" }, f.Select(t => t.Code));
		Assert.Single(f.GetTag("200"));

		copy.SortTags();
		Assert.Equal(copy.Select(t => t.Code).OrderBy(c => c), copy.Select(t => t.Code));

		// The 001 and 200a data is embedded in a 461 link tag. GetAllLinkedSubTags then reads it
		// through the path 461 + 200 + a, and LinkTagToRec rebuilds a record from it.
		var link = rec.Filter("001 200a").ToLinkTag("461  ");
		var host = Env.Rec("2001 $aСтатья").Concat(new[] { link }).ToList();
		var art = new MarcRecord(); art.AddRange(host);
		Assert.Equal(new[] { "Война и мир" }, art.GetAllLinkedSubTags("461200a"));
		var back = link.LinkTagToRec();
		Assert.Equal("RU001", back.GetSubTag("0010"));
		Assert.Equal("Война и мир", back.GetSubTag("200a"));
	}

	[Fact]
	public void Iso2709()
	{
		var rec = Book();
		string iso = rec.DocToMarc(false);
		// The first five digits give the record length in characters.
		Assert.Equal(iso.Length, int.Parse(iso.Substring(0, 5)));
		Assert.Equal("nam", iso.Substring(5, 3));
		int baseAddr = int.Parse(iso.Substring(12, 5));
		// The base address is the 24-character leader plus 12 characters per directory entry plus
		// one terminator. With six tags that is 24 + 72 + 1 = 97.
		Assert.Equal(24 + 12 * rec.Count + 1, baseAddr);
		// The first directory entry reads tag 001, length 0006 and start 00000: "RU001" is five
		// characters plus a field terminator.
		Assert.Equal("001000600000", iso.Substring(24, 12));
		Assert.Equal('\x1D', iso[iso.Length - 1]);

		var back = new MarcRecord(MarcRecord.MarcToDocItem(iso));
		Assert.Equal("RU001", back.GetSubTag("0010"));
		// When the record is parsed back, the leader is stored as a 000 tag in subfield 0.
		// Dropping that tag restores the original text.
		Assert.Equal("     nam  2200217   4500", back.GetSubTag("0000"));
		Assert.Equal(rec.Unparse(), new MarcRecord(back.Where(t => t.Code != "000").Select(t => t.Unparse()).Aggregate((a, b) => a + MarcRecord.spTag + b)).Unparse());

		string utf = MarcRecord.ToUTF8(iso);
		// After ToUTF8, the length field counts UTF-8 bytes. Cyrillic letters take two bytes each,
		// so this differs from the character count. FromUTF8 reverses the change.
		Assert.Equal(Encoding.UTF8.GetByteCount(utf), int.Parse(utf.Substring(0, 5)));
		Assert.Equal(iso, MarcRecord.FromUTF8(utf));
	}

	[Fact]
	public void MarcXml()
	{
		var rec = Book();
		// The leader is set as a 000 tag so that it is written into the XML and read back. That is
		// why the tag counts match.
		rec.SetSubTag("0000", "00000nam  2200217   4500");
		string xml = MarcRecord.WrapXml(rec.ToXml());
		var recs = MarcRecord.XmlToMarc(xml);
		Assert.Single(recs);
		Assert.Equal("RU001", recs[0].GetSubTag("0010"));
		Assert.Equal("00000nam  2200217   4500", recs[0].GetSubTag("0000"));
		Assert.Equal("1 ", recs[0].GetTag("200").Inds);
		Assert.Equal("Лев Толстой", recs[0].GetSubTag("200f"));
		Assert.Equal(rec.Count, recs[0].Count);
	}

	[Fact]
	public void MarcXmlKeepsRepeatedControlFields()
	{
		var rec = MarcRecord.XmlToMarc("<record><controlfield tag='007'>ta</controlfield><controlfield tag='007'>cr una</controlfield></record>")[0];
		Assert.Equal(new[] { "ta", "cr una" }, rec.GetAllSubTags("0070"));
	}

	[Fact]
	public void MarcXmlTakesTypeAndLevelFromTheLeader()
	{
		var rec = MarcRecord.XmlToMarc("<record><leader>00000nas a2200000 a 4500</leader></record>")[0];
		// RecType and BibLevel come from leader positions 6 and 7. DocToMarc writes them back
		// after the status character "n".
		Assert.Equal("as", rec.RecType + rec.BibLevel);
		Assert.Equal("nas", rec.DocToMarc(false).Substring(5, 3));
	}

	[Fact]
	public void LinkedMarcSubtagsMatchTheLinkedTagCode()
	{
		// Each $1 subfield starts an embedded tag: code, indicators, then subfields. The path
		// 461200a matches only the embedded 200, and 461700a only the embedded 700.
		var rec = Env.Rec("46100$12001 $aСерия$vТ. 1$17001 $aАвтор");
		Assert.Equal(new[] { "Серия" }, rec.GetAllLinkedMarcSubTags("461200a").Select(x => x.Val));
		Assert.Equal(new[] { "Автор" }, rec.GetAllLinkedMarcSubTags("461700a").Select(x => x.Val));
	}

	[Fact]
	public void AddSubTagFillsAnExistingEmptyTag()
	{
		var rec = new MarcRecord();
		rec.AddTag(new MarcTag("300"));
		// With false, the existing empty 300 tag receives the subfield and no second 300 tag is
		// added.
		rec.AddSubTag("300a", "Примечание", false);
		Assert.Single(rec.GetTags("300"));
		Assert.Equal("Примечание", rec.GetSubTag("300a"));
	}

	[Fact]
	public void ModifyTracking()
	{
		var rec = new MarcRecord(Book().Unparse());
		Assert.Equal(1, rec.DeleteAllSubTagsWithValue("200f", "Лев Толстой"));
		Assert.True(rec.IsModify());

		var ms = new MarcSubtag("aЗначение");
		ms.Set("Значение");
		// Setting a subfield to the value it already holds does not mark it modified.
		Assert.False(ms.IsModify());
		ms.Set("Другое");
		Assert.True(ms.IsModify());

		var one = new MarcSubtag("aЗначение");
		// Setting Item changes the code to "b" and clears the value.
		one.Item = "b";
		Assert.Equal("b", one.Code);
		Assert.Equal("", one.Val);
		Assert.True(one.IsModify());
	}
}
