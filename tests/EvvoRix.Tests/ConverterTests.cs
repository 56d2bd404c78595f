/*
 * Tests MarcConverter.DoConvert in both directions. ToRus builds a record after setting Env.Format
 * to marc21 and converts with true, while ToUs sets rusmarc and converts with false. Results are
 * compared through Tags, which flattens every field with a given code into one string. Each
 * assertion therefore fixes the field order, indicators and subfield order together.
 */
using System.Linq;
using EvvoRix;
using Xunit;

public class ConverterTests
{
	// "TAG[IN]$aval$bval" of every tag with that code, joined with " | ".
	static string Tags(MarcRecord rec, string code)
	{
		// For example, "2001 $aX" gives "200[1 ]$aX"; with no such tag the result is an empty
		// string.
		return string.Join(" | ", rec.GetTags(code).Select(t => t.Code + "[" + t.Inds + "]" + string.Concat(t.Select(s => "$" + s.Code + s.Val))));
	}

	static MarcRecord ToRus(params string[] tags)
	{
		Env.Format("marc21");
		return new MarcConverter().DoConvert(Env.Rec(tags), true);
	}

	static MarcRecord ToUs(params string[] tags)
	{
		Env.Format("rusmarc");
		return new MarcConverter().DoConvert(Env.Rec(tags), false);
	}

	[Fact]
	public void Marc21BookToRusmarc()
	{
		var ru = ToRus("000  $000000nam  2200000 a 4500", "001  $0US1", "008  $0120312s2012    ru a          000 0 rus d",
			"020  $a978-5-02-000000-1$c350 р.", "1001 $aТолстой, Лев Николаевич$d1828-1910", "24510$aВойна и мир$bроман$cЛев Толстой",
			"260  $aМ.$bНаука$c2012", "300  $a350 с.$bил.", "650 0$aРусская литература$yXIX в.");
		Assert.Equal("am", ru.RecType + ru.BibLevel);
		Assert.Equal("00000nam  2200000 a 4500", ru.GetSubTag("0000"));
		// The 008 date 120312 is expanded with the century from date 1 (2012) to 20120312 at the
		// start of 100$a.
		Assert.Equal("20120312d2012    |||y0rusy0189    ca", ru.GetSubTag("100a"));
		Assert.Equal("010[  ]$a978-5-02-000000-1$d350 р.", Tags(ru, "010"));
		Assert.Equal("200[1 ]$aВойна и мир$eроман$fЛев Толстой", Tags(ru, "200"));
		// The 100 name is split at the comma into $a surname and $g forename, with $d becoming $f
		// and indicators becoming " 1".
		Assert.Equal("700[ 1]$aТолстой$gЛев Николаевич$f1828-1910", Tags(ru, "700"));
		Assert.Equal("210[  ]$aМ.$cНаука$d2012", Tags(ru, "210"));
		Assert.Equal("215[  ]$a350 с.$cил.", Tags(ru, "215"));
		Assert.Equal("606[  ]$aРусская литература$zXIX в.", Tags(ru, "606"));
		// The converted record's fields are expected in ascending tag order.
		Assert.Equal(ru.Select(t => t.Code).OrderBy(c => c), ru.Select(t => t.Code));
	}

	[Fact]
	public void RusmarcBookToMarc21()
	{
		var us = ToUs("001  $0RU1", "010  $a978-5-02-000000-1$d350 р.", "100  $a20120312d2012    k  y0rusy0189    ca", "1010 $arus", "102  $aRU",
			"2001 $aВойна и мир$eроман$fЛев Толстой", "210  $aМ.$cНаука$d2012", "215  $a350 с.$cил.", "606  $aРусская литература$yРоссия",
			"700 1$aТолстой$gЛев Николаевич$f1828-1910");
		// The 100$a date 20120312 becomes 120312 at the start of the 008, and 102$a RU is written
		// into it as the country.
		Assert.Equal("120312s2012    RU     f            rus u", us.GetSubTag("0080"));
		Assert.Equal("020[  ]$a978-5-02-000000-1$c350 р.", Tags(us, "020"));
		Assert.Equal("041[0 ]$arus", Tags(us, "041"));
		Assert.Equal("245[1 ]$aВойна и мир$bроман$cЛев Толстой", Tags(us, "245"));
		// The surname and forename are rejoined with a space, and the indicators become "1 ".
		Assert.Equal("100[1 ]$aТолстой Лев Николаевич$d1828-1910", Tags(us, "100"));
		Assert.Equal("260[  ]$aМ.$bНаука$c2012", Tags(us, "260"));
		Assert.Equal("300[  ]$a350 с.$bил.", Tags(us, "300"));
		Assert.Equal("650[  ]$aРусская литература$zРоссия", Tags(us, "650"));
		// Every source field has a mapping here, so no 911 is produced.
		Assert.Equal("", Tags(us, "911"));
	}

	[Fact]
	public void FieldWithoutARowGoesTo911()
	{
		var ru = ToRus("24500$aКнига", "999  $aЛокальное$bзначение");
		// An unmapped field goes to 911, one $u per subfield in the form tag, code, "=", value.
		Assert.Equal("911[  ]$u999a=Локальное$u999b=значение", Tags(ru, "911"));
	}

	[Fact]
	public void Codes008And100()
	{
		var ru = ToRus("008  $0451231r19451950xxu          f000 0 eng d", "0411 $aeng$hfre", "0411 $ager$bfre");
		// Type r with two years becomes e with 19451950, and the entry date 451231 takes its
		// century from 1945.
		Assert.Equal("19451231e19451950|||a0engy0189    ca", ru.GetSubTag("100a"));
		// Both 041 fields merge into one 101, where $h and $b become $c and $d.
		Assert.Equal("101[1 ]$aeng$cfre$dfre", Tags(ru, "101"));
		Assert.Equal("102[  ]$axxu", Tags(ru, "102"));
		Assert.Equal("105[  ]$a        000zy", Tags(ru, "105"));

		var us = ToUs("100  $a20200101e19992000   a0engy0189    ca", "105  $aab  cd  000yy");
		// The reverse direction turns type e back into r.
		Assert.Equal("200101r19992000   ab    cd  f000 0 eng u", us.GetSubTag("0080"));
	}

	[Fact]
	public void CountryCodeFrom008IsTrimmed()
	{
		// The 008 country "ru " loses its trailing space.
		Assert.Equal("102[  ]$aru", Tags(ToRus("008  $0120312s2012    ru            000 0 rus d"), "102"));
	}

	[Fact]
	public void ParallelTitleGoesIntoThe200()
	{
		// 246 becomes 200$d.
		Assert.Equal("200[1 ]$aWar and peace$dВойна и мир", Tags(ToRus("24510$aWar and peace", "24611$aВойна и мир"), "200"));
	}

	[Fact]
	public void TitlesAndParts()
	{
		var us = ToUs("2001 $aПервое$aВторое$fАвтор");
		// A repeated 200$a stays in 245 only for its first value; the later one goes to 740.
		Assert.Equal("245[1 ]$aПервое$cАвтор", Tags(us, "245"));
		Assert.Equal("740[  ]$aВторое", Tags(us, "740"));

		var ru = ToRus("24510$aОбщее$bподзаг.", "740 2$aВторое");
		// A 740 becomes a second 200$a, placed before $e.
		Assert.Equal("200[1 ]$aОбщее$aВторое$eподзаг.", Tags(ru, "200"));

		var part = ToRus("24510$aСобрание$nТ. 1$pРоманы");
		Assert.Equal("461[  ]$12001 $aСобрание$vТ. 1", Tags(part, "461"));
		// $n moves into a 461 with an embedded 200 and $v, and $p becomes the record's own 200$a.
		Assert.Equal("200[1 ]$aРоманы", Tags(part, "200"));

		var ed = ToUs("205  $a2-е изд.$bиспр.$dдоп.");
		// 205 $b and $d are joined with "; " into 250$b, which is placed before $a.
		Assert.Equal("250[  ]$bиспр.; доп.$a2-е изд.", Tags(ed, "250"));

		var shelf = ToUs("899  $aАБ$jШ1$iА12");
		Assert.Equal("852[  ]$aАБ$jШ1$iА12", Tags(shelf, "852"));
		// 899 is copied to 852, and also to 090 with $j as $a and $i as $x.
		Assert.Equal("090[  ]$aШ1$xА12", Tags(shelf, "090"));
	}

	[Fact]
	public void Names()
	{
		var ru = ToRus("1001 $aИванов, И. И.", "7001 $aПетров, Петр", "7001 $aСидоров, С. С.$eред.");
		Assert.Equal("700[ 1]$aИванов$bИ. И.", Tags(ru, "700"));
		Assert.Equal("701[ 1]$aПетров$gПетр", Tags(ru, "701"));
		// The first name goes to 700. A 7001 without $e goes to 701, and one with $e goes to 702,
		// where $e becomes $4.
		Assert.Equal("702[ 1]$aСидоров$bС. С.$4ред.", Tags(ru, "702"));

		var us = ToUs("700 1$aИванов$bИ. И.", "701 1$aПетров$gПетр", "702 1$aСидоров$bС. С.$4340$2ред.");
		Assert.Equal("100[1 ]$aИванов И. И.", Tags(us, "100"));
		// 701 and 702 both map to 700 in order, with 702$2 becoming $e and $4 kept.
		Assert.Equal("700[1 ]$aПетров Петр | 700[1 ]$aСидоров С. С.$eред.$4340", Tags(us, "700"));

		var subj = ToUs("600 1$aТолстой$gЛев$f1828-1910$xкритика");
		Assert.Equal("600[1 ]$aТолстой Лев$d1828-1910$xкритика", Tags(subj, "600"));
		var num = ToRus("0242 $aM-2306-7118-7");
		Assert.Equal("013[  ]$aM-2306-7118-7", Tags(num, "013"));
		// A 024 with indicator 2 and a 013 map to each other.
		Assert.Equal("024[2 ]$aM-2306-7118-7", Tags(ToUs("013  $aM-2306-7118-7"), "024"));
	}

	[Fact]
	public void NameFormIndicatorsCarryOver()
	{
		Assert.Equal("600[ 1]$aTolstoy$yRussia", Tags(ToRus("6001 $aTolstoy$zRussia"), "600"));
		// The name-form indicator moves position: "1 " becomes " 1" for 600, and 710 "02" becomes
		// 110 "2 ".
		Assert.Equal("110[2 ]$aОрганизация", Tags(ToUs("71002$aОрганизация"), "110"));
	}

	[Fact]
	public void HostLinks()
	{
		Env.Format("marc21");
		var src = Env.Rec("24500$aСтатья", "773  $tЖурнал$gТ. 2. - С. 10-20$d2001$w123");
		src.BibLevel = "a";
		var art = new MarcConverter().DoConvert(src, true);
		Assert.Equal("461[ 0]$12001 $aЖурнал$1001123", Tags(art, "461"));
		Assert.Equal("463[ 0]$1200  $aТ. 2$vС. 10-20$1210  $d2001", Tags(art, "463"));
		// $t and $w become an embedded 200$a and 001 in 461. $g is split at " - " into 463 $a and
		// $v, and $d goes into an embedded 210$d. $w is also kept in 901$w.
		Assert.Equal("123", art.GetSubTag("901w"));

		var back = ToUs("2001 $aСтатья", "46100$12001 $aЖурнал$1001J1", "46300$12001 $aТ. 2$vС. 10-20$1210  $d2001");
		// The reverse joins the 463 parts with " - " and writes 773 subfields in the order d, g,
		// t, w.
		Assert.Equal("773[  ]$d2001$gТ. 2 - С. 10-20$tЖурнал$wJ1", Tags(back, "773"));

		var vol = ToUs("2001 $aТом 1", "901  $tn", "46100$12001 $aСобрание$vТ. 1$1210  $aМ.$cНаука$d2001$1700 1$aТолстой$bЛ. Н.$1701 1$aИванов$bИ. И.");
		// For a volume, 773$d is built from the embedded 210 as "place : publisher, year". The
		// host's embedded 700 and 701 become the record's own 100 and 700.
		Assert.Equal("773[  ]$tСобрание$gТ. 1$dМ. : Наука, 2001", Tags(vol, "773"));
		Assert.Equal("100[1 ]$aТолстой Л. Н.", Tags(vol, "100"));
		Assert.Equal("700[1 ]$aИванов И. И.", Tags(vol, "700"));

		var part = ToRus("24500$aТом 1", "901  $tn", "1001 $aТолстой, Л. Н.", "7001 $aИванов, И. И.", "773  $tСобрание$gТ. 1");
		// Going the other way, the names move into the host 461 and none stay on the part.
		Assert.Equal("", Tags(part, "700") + Tags(part, "701"));
		var host = part.LinkTagToRec("461");
		Assert.Equal("Толстой", host.GetSubTag("700a"));
		Assert.Equal("Иванов", host.GetSubTag("701a"));
	}

	[Fact]
	public void CreationDateTakesTheCenturyOf008()
	{
		// 008 date 951231 with date 1 of 1995 gives 19951231 in 801$c.
		Assert.Equal("19951231", ToRus("008  $0951231s1995    ru            000 0 rus d", "040  $aDLC").GetSubTag("801c"));
	}

	[Fact]
	public void CataloguingSources()
	{
		var ru = ToRus("008  $0120312s2012    ru            000 0 rus d", "040  $aDLC$beng$cRSL$dMOS$eрпп");
		// 040 $a, $c and $d become 801 with second indicators 0, 1 and 2. $e goes to $g on the
		// first, and the country and date come from the 008. Without a 040, two 801 fields with
		// fixed values are still written.
		Assert.Equal("801[ 0]$aru$bDLC$c20120312$gрпп | 801[ 1]$aru$bRSL$c20120312 | 801[ 2]$aru$bMOS$c20120312", Tags(ru, "801"));
		Assert.Equal("801[ 0]$aRU$bDE$gPSBO | 801[ 1]$aRU$bDE$gPSBO", Tags(ToRus("24500$aКнига"), "801"));

		var us = ToUs("801 0$aRU$bRSL$gрпп", "801 1$aRU$bMOS", "801 2$aRU$bSPB", "801 3$aRU$bLOC");
		// The reverse maps 801 indicators 0, 1 and 2 back to 040 $a, $c and $d, with $g becoming
		// $e. The indicator 3 field is dropped.
		Assert.Equal("040[  ]$aRSL$cMOS$dSPB$eрпп", Tags(us, "040"));
	}
}
