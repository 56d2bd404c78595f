/*
 * Checks the bibliographic description strings built from RUSMARC and MARC21 records. Each test
 * builds a record from tag strings with Env.Rec, may switch Env.Format or set a
 * BiblioParams.AreaOfNotes property in Env.Props, and compares the output of the GetBiblio family
 * or of Biblio.GetBiblioLight with an exact expected string. xUnit builds a new instance for each
 * test, so the constructor resets the format to rusmarc before every test. A marc21 switch
 * therefore only affects the steps after it in the same test.
 */
using EvvoRix;
using Xunit;

public class BiblioTests
{
	public BiblioTests() { Env.Format("rusmarc"); }

	static MarcRecord RuBook()
	{
		// Each string is a three-character tag, two indicator characters, then $code+value
		// subfields, so "2001 " is tag 200 with indicators "1 " (the converter tests' Tags output
		// shows this split). The 700 and 701 persons both end up in the statement of
		// responsibility.
		return Env.Rec("001  $0RU1", "010  $a978-5-02-000000-1", "2001 $aВойна и мир$eроман$fЛев Толстой",
			"205  $a2-е изд.", "210  $aМ.$cНаука$d2001", "215  $a350 с.$cил.", "225 1$aКлассика$vвып. 3", "300  $aПечатается по изданию 1869 г.",
			"700 1$aТолстой$bЛ. Н.", "701 1$aИванов$bА. А.");
	}

	[Fact]
	public void Descriptions()
	{
		// Without a notes setting the 300 note is left out (see NotesSettings), so the expected
		// strings below depend on this value.
		Env.Props["BiblioParams.AreaOfNotes.rusmarc"] = "300a";
		var rec = RuBook();
		// The default output wraps the 700 heading (surname, then initials) in <b> and ends it
		// with <br>. The responsibility area lists the persons initials-first, then 200$f after a
		// semicolon. 010$a closes the description as ISBN.
		Assert.Equal("<b>Толстой Л. Н.</b><br>   Война и мир : роман / Л. Н. Толстой, А. А. Иванов; Лев Толстой. - 2-е изд. - М. : Наука, 2001. - 350 с. : ил. - (Классика ; вып. 3). - Печатается по изданию 1869 г. - ISBN 978-5-02-000000-1.",
			rec.GetBiblio());
		// Plain output drops both the bold tags and the <br> but keeps the three-space indent,
		// which ends up directly after the heading.
		Assert.Equal("Толстой Л. Н.   Война и мир : роман / Л. Н. Толстой, А. А. Иванов; Лев Толстой. - 2-е изд. - М. : Наука, 2001. - 350 с. : ил. - (Классика ; вып. 3). - Печатается по изданию 1869 г. - ISBN 978-5-02-000000-1.",
			rec.GetBiblio(true));
		Assert.Equal("<b>Толстой Л. Н.</b><br>   Война и мир.", rec.GetBiblioBrief());
		// Unlike GetBiblio(true), passing false here removes only the bold and keeps the <br>.
		Assert.Equal("Толстой Л. Н.<br>   Война и мир.", rec.GetBiblioBrief(false));
		Assert.StartsWith("Толстой Л. Н.<br>   Война и мир : роман", rec.GetBiblioFull(false));
		// The short form joins the heading and the title proper with one space and adds no area
		// punctuation.
		Assert.Equal("Толстой Л. Н. Война и мир", rec.GetBiblioShort());

		Env.Format("marc21");
		var us = Env.Rec("020  $a978-0-00-000000-2", "1001 $aSmith, John", "24510$aThe book$bsubtitle$cJohn Smith", "250  $a2nd ed.",
			"260  $aNew York$bPub$c2001", "300  $a300 p.", "490  $aSeries$x1111-2222", "500  $aIncludes index");
		Env.Props["BiblioParams.AreaOfNotes.marc21"] = "500a";
		// In marc21 the 100$a heading ends with a period and carries no markup. The 100 name is
		// listed before 245$c, and 490$x is written as ", ISSN".
		Assert.Equal("Smith, John.   The book : subtitle / Smith, John; John Smith. - 2nd ed. - New York : Pub, 2001. - 300 p. - (Series, ISSN 1111-2222). - Includes index. - ISBN 978-0-00-000000-2.",
			new Biblio(us).GetBiblioLight());
	}

	[Fact]
	public void MaterialDesignationStandsAfterOneSpace()
	{
		// 200$b is bracketed and placed one space after the title. With no heading, the output
		// starts with the three-space indent.
		Assert.Equal("   Книга [Текст] : повесть. - М., 2001.", Env.Rec("2001 $aКнига$bТекст$eповесть", "210  $aМ.$d2001").GetBiblio(true));
		Env.Format("marc21");
		// A 245$h that already carries brackets is not bracketed again. Trim removes the leading
		// indent.
		Assert.Equal("The book [Text] / J. Smith.", new Biblio(Env.Rec("24510$aThe book$h[Text]$cJ. Smith")).GetBiblioLight().Trim());
	}

	[Fact]
	public void StandardNumbers()
	{
		var rec = Env.Rec("2001 $aНоты", "013  $aM-2306-7118-7", "015  $aRU-ISRN-1", "016  $aRU-ISRC-1", "210  $cМузыка");
		// 013, 015 and 016 become ISMN, ISRN and ISRC in that order after the publication area,
		// and a 210 with only $c gives just the publisher.
		Assert.Equal("   Ноты. - Музыка. - ISMN M-2306-7118-7. - ISRN RU-ISRN-1. - ISRC RU-ISRC-1.", rec.GetBiblio(true));

		Env.Format("marc21");
		var us = Env.Rec("24510$aScore", "0242 $z979-0-000-00000-0", "0247 $aX1$2doi", "0241 $a");
		// A 024 with first indicator 2 is an ISMN, and its $z gets the "(ошибоч.)" suffix.
		// Indicator 7 takes its label from $2. The 0241 with an empty $a adds nothing.
		Assert.Equal("Score. - ISMN 979-0-000-00000-0(ошибоч.). - doi X1.", new Biblio(us).GetBiblioLight().Trim());
	}

	[Fact]
	public void Series()
	{
		Assert.Equal("   Книга. - (ISSN 1234-5678).", Env.Rec("2001 $aКнига", "225  $x1234-5678").GetBiblio(true));
		// Each 225 gets its own parentheses. Inside one, $f follows " / ", $v follows " ; " and $x
		// follows ", ISSN".
		Assert.Equal("   Книга. - (Серия / ред. А. ; 5, ISSN 1234-5678) (Вторая).",
			Env.Rec("2001 $aКнига", "225  $aСерия$fред. А.$v5$x1234-5678", "225  $aВторая").GetBiblio(true));
	}

	[Fact]
	public void NotesSettings()
	{
		var rec = Env.Rec("2001 $aКнига", "013  $aM-1$9200 р.", "300  $aПервое", "320  $aБиблиогр.: с. 5", "856  $uhttp://example.org/b");
		// By default neither the notes nor the 013$9 price appear.
		Assert.Equal("   Книга. - ISMN M-1.", rec.GetBiblio(true));
		Env.Props["BiblioParams.AreaOfNotes.rusmarc"] = "320a, 300a, 856u";
		// The listed order fixes the order of the notes, and 856u is prefixed with "URL: ". The
		// price then follows the notes, ahead of the ISMN.
		Assert.Equal("   Книга. - Библиогр.: с. 5. - Первое. - URL: http://example.org/b. - 200 р. - ISMN M-1.", rec.GetBiblio(true));
		Env.Props["BiblioParams.AreaOfNotes"] = "300a";
		// The expectation shows the format-independent key taking precedence over the
		// rusmarc-specific key set just above.
		Assert.Equal("   Книга. - Первое. - 200 р. - ISMN M-1.", rec.GetBiblio(true));
	}

	[Fact]
	public void BoldAndPlainOutput()
	{
		var many = Env.Rec("2001 $aСборник", "700 1$aАкимов$bА. А.", "701 1$aБелов$bБ. Б.", "701 1$aВолков$bВ. В.", "701 1$aГусев$bГ. Г.");
		// With four persons the heading is dropped and the title is bolded instead. The statement
		// keeps only the first person, followed by [и др.].
		Assert.Equal("   <b>Сборник</b> / А. А. Акимов [и др.].", many.GetBiblio());
		Assert.Equal("   Сборник / А. А. Акимов [и др.].", many.GetBiblio(true));

		var patent = Env.Rec("02910$cRU$b2123456", "2001 $aСпособ", "901  $tp");
		// With 901$t p the heading is built from 029$c and 029$b.
		Assert.Equal("<b>RU 2123456</b><br>   Способ.", patent.GetBiblio());

		var music = Env.Rec("2001 $aСоната", "208  $aПартитура");
		music.RecType = "c";
		// Setting RecType to c makes the 208 area appear after the title.
		Assert.Equal("   Соната. - Партитура.", music.GetBiblio(true));
	}

	[Fact]
	public void MultiLevelRecords()
	{
		var vol = Env.Rec("2001 $aТом 1", "205  $a2-е изд.", "210  $aМ.$cНаука$d2001", "46100$12001 $aСобрание$vТ. 1", "901  $tn");
		// The parent title embedded in 461 comes first. Then, after the indent, comes 461$v,
		// joined to the record's own title with " : ".
		Assert.Equal("   Собрание.   Т. 1 : Том 1. - 2-е изд. - М. : Наука, 2001.", vol.GetBiblio(true));

		var art = Env.Rec("2001 $aСтатья", "215  $aС. 5-10", "700 1$aАвтор$bА. А.", "46100$12001 $aЖурнал", "46300$12001 $aНомер 5$12100 $d2001", "901  $tb");
		// The 901$t b case links the host with " // ", then the 463 issue and its embedded 210$d
		// year, and ends with the record's own 215 pages.
		Assert.Equal("Автор А. А.   Статья / А. А. Автор // Журнал. - Номер 5. - 2001. - С. 5-10.", art.GetBiblio(true));

		var big = Env.Rec("2001 $aСтатья", "46100$12001 $aЖурнал$17001 $aА$17011 $aБ$17011 $aВ$17011 $aГ", "901  $tb");
		// Persons inside the host part must never be bolded, even when they would be in a heading
		// of their own.
		Assert.DoesNotContain("<b>", big.GetBiblio().Substring(big.GetBiblio().IndexOf("//")));
	}

	[Fact]
	public void ParentPartTakesTheCallersSettings()
	{
		var vol = Env.Rec("2001 $aТом 1", "46100$12001 $aСобрание$17001 $aАвтор$bА. А.", "901  $tn");
		// The plain setting passed to GetBiblioFull carries into the parent part. The parent's
		// heading comes from its embedded 700, and the parts are separated by <br>.
		Assert.Equal("Автор А. А.<br>   Собрание / А. А. Автор.<br>   Том 1.", vol.GetBiblioFull(false));
		var issue = Env.Rec("2001 $a№ 3", "46100$12001 $aЖурнал$17001 $aАвтор$bА. А.", "901  $ts");
		Assert.Equal("Автор А. А.<br>   Журнал.<br>   № 3.", issue.GetBiblioBrief(false));
	}

	[Fact]
	public void PeriodicalIssuePartIsFinished()
	{
		var issue = Env.Rec("2001 $a№ 3$eспецвыпуск", "210  $d2005", "46100$12001 $aЖурнал$1210  $aМ.$cИздат$d1990-", "901  $ts");
		// The parent's open-ended publication area "1990-" keeps its dash before the issue's own
		// areas start.
		Assert.Equal("   Журнал. - М. : Издат, 1990-.   № 3 : спецвыпуск. - 2005.", issue.GetBiblio(true));
	}

	[Fact]
	public void CartographicRecordTakesThe509Heading()
	{
		var map = Env.Rec("2001 $aКарта мира", "509  $aМир");
		map.RecType = "e";
		// With RecType e the heading is taken from 509$a.
		Assert.Equal("<b>Мир</b><br>   Карта мира.", map.GetBiblio());
	}

	[Fact]
	public void PublicationAndNames()
	{
		Assert.Equal("   Заглавие. - Наука, 2001.", Env.Rec("2001 $aЗаглавие", "210  $cНаука$d2001").GetBiblio(true));
		Env.Format("marc21");
		// For 111 the number, date and place are put in parentheses, separated by "; ".
		Assert.Equal("Conference on Things (5; 2001; Moscow).   Proceedings.",
			new Biblio(Env.Rec("1112 $aConference on Things$n5$d2001$cMoscow", "24510$aProceedings")).GetBiblioLight());
	}

	[Fact]
	public void Marc21FullerFormIsAddedToTheName()
	{
		Env.Format("marc21");
		// 100$q is appended to the name both in the heading and in the responsibility area.
		Assert.Equal("Smith, J. R. (John Robert).   The book / Smith, J. R. (John Robert).", new Biblio(Env.Rec("1001 $aSmith, J. R.$q(John Robert)", "24510$aThe book")).GetBiblioLight());
	}
}
