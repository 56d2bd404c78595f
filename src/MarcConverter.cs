/*
 * Converts a MarcRecord between the Russian tag layout and USMARC, in the direction chosen by the
 * flag passed to DoConvert. Two static QData tables are loaded from XML on first construction, and
 * they map each source tag code to a "tdata" parameter string. DoConvert copies leader values and
 * lets PreConvertAnalizer fold groups of fields that need record-wide context straight into the
 * result. It then handles each remaining source tag: a tag with no parameter is packed into 911, a
 * plain parameter drives TransferTag, and a parameter starting with '!' makes CallFunc invoke a
 * Us2Rus or Rus2Us method named after the tag. Handlers share the per-call fields RecFrom, RecTo
 * and TagParam, so TagParam must hold the current tag's row before a handler runs, and one
 * instance should run one DoConvert at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvvoRix
{
    /// <summary>
    /// Класс конвертации записей из формата МАРС-РФ в формат USMARC и наоборот.
    /// </summary>
    public class MarcConverter
    {
        /// <summary>
        /// The record being converted. PreConvertAnalizer deletes tags and subfields it has already
        /// turned into output, and some handlers remove subfields from the tag they are given, so
        /// the main loop in DoConvert sees only what is left.
        /// </summary>
        private MarcRecord RecFrom;
        /// <summary>
        /// The record being built. Handlers append to it unless they are given another target
        /// record.
        /// </summary>
        private MarcRecord RecTo;
        /// <summary>
        /// True when converting USMARC into the Russian format. It picks the converter table, the
        /// handler name prefix in CallFunc, and the branches taken in the leader, pre- and
        /// post-processing steps.
        /// </summary>
        private bool u2r;
        /// <summary>
        /// The "tdata" value of the table row for the tag being handled. Handlers strip its leading
        /// '!' before calling TransferTag, and some rewrite it (Rus2Us205, Us2Rus041). For that
        /// reason it is reloaded from the table for every tag in DoConvert, and before each direct
        /// handler call in PreConvertAnalizer.
        /// </summary>
        private string TagParam;
        /// <summary>
        /// Shared by all instances: qRUConverter serves Russian-to-USMARC conversion and
        /// qURConverter serves USMARC-to-Russian conversion.
        /// </summary>
        public static QData qRUConverter { get; set; }
        public static QData qURConverter { get; set; }
        /// <summary>
        /// The table of the current direction, chosen at the start of each DoConvert.
        /// </summary>
        public QData qConverter { get; set; }

        public MarcConverter()
        {
            // Both tables are loaded together, so testing one of them is enough. Later instances
            // reuse the loaded tables.
            if (qRUConverter == null)
            {
                qRUConverter = QData.LoadFromXFile("RUConverter.xml", "conv", "InnerText", false);
                qURConverter = QData.LoadFromXFile("URConverter.xml", "conv", "InnerText", false);
            }
        }

        /// <summary>
        /// Returns a new record that carries the input's DocId. By default bToRusMarc converts into
        /// the Russian format.
        /// </summary>
        public MarcRecord DoConvert(MarcRecord rec, bool bToRusMarc = true)
        {
            u2r = bToRusMarc;
            qConverter = u2r ? qURConverter : qRUConverter;
            RecFrom = rec;
            RecTo = new MarcRecord();
            RecTo.DocId = RecFrom.DocId;

            CopyRecTypeAndBibLevel();

            if (!u2r)
            {
                // Only the Russian-to-USMARC direction builds 008 up front, from source 100, 105
                // and 102. Those tags still pass through the main loop afterwards.
                Make008();
            }

            // Must run before the loop. It removes from RecFrom the tags and subfields it has
            // already written into RecTo (for example 700, 773, 100, 461, 200 or 245 $a), so the
            // loop does not convert them a second time.
            PreConvertAnalizer();

            foreach (MarcTag mt in RecFrom)
            {
                // In the USMARC direction, 008 skips the table and becomes 100, 101, 102 and 105
                // through Us2Rus008.
                if (u2r && mt.Code == "008")
                {
                    Us2Rus008(mt);
                    continue;
                }

                TagParam = qConverter.FindRow("tag", mt.Code).AsString("tdata");

                // A tag without a table parameter is kept as text in 911 rather than dropped.
                if (tt.IsEmpty(TagParam))
                {
                    ConvertDefault(mt);
                    continue;
                }

                // A leading '!' means the tag needs its own method. Any other value is a
                // declarative mapping for TransferTag.
                if (TagParam[0] != '!')
                    TransferTag(mt);
                else
                    CallFunc(mt);
            }

            PostConvertAnalizer();

            // Tags were appended in processing order, including by the pre- and post-steps, so
            // sorting puts the result into tag order.
            RecTo.SortTags();

            return RecTo;
        }

        /// <summary>
        /// Maps the record type by position between the strings "tmp" and "blm". Converting from
        /// USMARC, 't' becomes 'b', 'm' becomes 'l' and 'p' becomes 'm'; the other direction
        /// reverses this. A type whose first character is in neither string is copied whole. The
        /// bibliographic level is copied, and in the Russian direction 'b' becomes 'a' and 'd'
        /// becomes 'c'.
        /// </summary>
        public void CopyRecTypeAndBibLevel()
        {
            if (u2r)
            {
                int n = "tmp".IndexOf(RecFrom.RecType[0]);
                // When a match is found, only the single mapped character is kept, so any further
                // characters of the type are dropped.
                RecTo.RecType = n < 0 ? RecFrom.RecType : "blm"[n].ToString();
            }
            else
            {
                int n = "blm".IndexOf(RecFrom.RecType[0]);
                RecTo.RecType = n < 0 ? RecFrom.RecType : "tmp"[n].ToString();
            }
            RecTo.BibLevel = RecFrom.BibLevel;
            if (u2r)
            {
                if (RecTo.BibLevel == "b")
                    RecTo.BibLevel = "a";
                else if (RecTo.BibLevel == "d")
                    RecTo.BibLevel = "c";
            }
        }

        /// <summary>
        /// Builds a 40-character 008 for the USMARC result from fixed positions of 100 $a, 105 $a
        /// and 102 $a. Each source string is padded with 40 blanks, so a short value leaves blanks
        /// instead of failing on an index. The 008 is written even when none of the sources exist;
        /// it is then blank except position 39, which is always 'u'.
        /// </summary>
        public void Make008()
        {
            string blanks = new string(' ', 40);
            char[] c008 = blanks.ToCharArray();
            string s = RecFrom.GetSubTag("100a");
            if (!s.IsEmpty())
            {
                char[] c4xx = (s + blanks).ToCharArray();
                // 100a[2..7] becomes 008[0..5]; the first two characters of 100a are not used.
                Array.ConstrainedCopy(c4xx, 2, c008, 0, 6);
                // 100a[8] goes to 008[6], with 'd' becoming 's' and 'e' becoming 'r'. Any other
                // character is copied as is, which is the reverse of the mapping in Us2Rus008.
                switch (c4xx[8])
                {
                    case 'd': c008[6] = 's'; break;
                    case 'e': c008[6] = 'r'; break;
                    default: c008[6] = c4xx[8]; break;
                }
                // 100a[9..12] and 100a[13..16] fill 008[7..10] and 008[11..14].
                Array.ConstrainedCopy(c4xx, 9, c008, 7, 4);
                Array.ConstrainedCopy(c4xx, 13, c008, 11, 4);

                // Read as pairs of source and target characters: a to c, b to a, c to b, d to d, e
                // to j, k to f, m to g. Only even positions are keys, so 100a[17] = 'b' gives
                // 008[22] = 'a'. An unlisted value leaves 008[22] blank.
                char[] cc = "acbacbddejkfmg".ToCharArray();
                for (int i = 0; i < cc.Length; i += 2)
                {
                    if (c4xx[17] == cc[i])
                    {
                        c008[22] = cc[i + 1];
                        break;
                    }
                }
                // A '0' at 100a[21] gives a blank 008[38], and any other character gives 'd';
                // Us2Rus008 maps both back. 100a[22..24] is then copied to 008[35..37].
                c008[38] = c4xx[21] == '0' ? ' ' : 'd';
                Array.ConstrainedCopy(c4xx, 22, c008, 35, 3);
                // 100a[20], the government publication code, maps to the 008[28] code. An unlisted
                // value leaves it blank.
                switch (c4xx[20])
                {
                    case 'a': c008[28] = 'f'; break;
                    case 'b': c008[28] = 'a'; break;
                    case 'c': c008[28] = 's'; break;
                    case 'd': c008[28] = 'l'; break;
                    case 'e': c008[28] = 'c'; break;
                    case 'f': c008[28] = 'i'; break;
                    case 'g': c008[28] = 'o'; break;
                    case 'h': c008[28] = 'u'; break;
                    case 'u': c008[28] = 'u'; break;
                    case 'y': c008[28] = ' '; break;
                    case 'z': c008[28] = 'z'; break;
                }
            }
            s = RecFrom.GetSubTag("105a");
            if (!s.IsEmpty())
            {
                char[] c4xx = (s + blanks).ToCharArray();
                // 105a[0..3], 105a[4..7] and 105a[8..10] fill 008[18..21], 008[24..27] and
                // 008[29..31].
                Array.ConstrainedCopy(c4xx, 0, c008, 18, 4);
                Array.ConstrainedCopy(c4xx, 4, c008, 24, 4);
                Array.ConstrainedCopy(c4xx, 8, c008, 29, 3);
                // A 'y' at 105a[11] gives '0' at 008[33], and anything else gives '1'. A 'y' at
                // 105a[12] leaves 008[34] blank; other values are copied.
                c008[33] = c4xx[11] == 'y' ? '0' : '1';
                c008[34] = c4xx[12] == 'y' ? ' ' : c4xx[12];
            }
            s = RecFrom.GetSubTag("102a");
            // 102a needs at least two characters. A trailing blank is added, so a two-character
            // value fills 008[15..17] as the value plus a blank.
            if (s.Length >= 2)
            {
                Array.ConstrainedCopy((s + " ").ToCharArray(), 0, c008, 15, 3);
            }
            c008[39] = 'u';

            // The 008 text is stored as subfield "0" of a new 008 in RecTo.
            RecTo.SetSubTag("0080", new string(c008));
        }

        /// <summary>
        /// Handles conversions that need more than one source tag or the whole record, writing into
        /// RecTo and deleting consumed data from RecFrom. The USMARC branch builds a multi-title
        /// 200, 423 links from 700 $t, and a 461 link for a 901 $t "n" record. The Russian branch
        /// builds 773 from a 461 link, 245 and 740 from several 200 $a, 245 and 700 from 423 links,
        /// and 773 from 461/463 links.
        /// </summary>
        public void PreConvertAnalizer()
        {
            if (u2r)
            {
                #region Извлечение 200#1 из 740
                // Moves 245 $a into RecTo's 200 $a, then appends each 740 $a as a further 200 $a
                // and removes those $a values from the 740 tags. The loop stops as soon as there
                // is no 740 or no 245 $a left.
                for (; ; )
                {
                    List<MarcTag> mts1 = RecFrom.GetTags("740");
                    if (mts1.Count == 0)
                        break;
                    string s = RecFrom.GetSubTag("245a");
                    if (s.IsEmpty())
                        break;
                    RecFrom.DeleteSubTag("245a");
                    RecTo.SetSubTag("200a", s);
                    MarcTag mt = RecTo.GetTag("200");
                    foreach (MarcTag mt1 in mts1)
                    {
                        s = mt1.GetAndRemove("a");
                        if (!string.IsNullOrEmpty(s))
                            mt.Add("a", s, false);
                    }
                }
                #endregion

                #region Частичный разбор 70* для отдельного документа
                List<MarcTag> mts = RecFrom.GetTags("700");
                // Runs only when some 700 has $t. Then each 700 with both $a and $t becomes a 423
                // link, and afterwards every 700 is removed from RecFrom, including those without
                // $t.
                if (mts.FindIndex(x => x.GetSubTag("t").IsOn()) >= 0)
                {
                    foreach (MarcTag mt in mts)
                    {
                        string sa = mt.GetSubTag("a");
                        string st = mt.GetSubTag("t");
                        if (!sa.IsEmpty() && !st.IsEmpty())
                        {
                            MarcTag mt_above = new MarcTag("423");
                            mt_above.Inds = " 0";
                            // The link opens with an embedded 200 whose $a is the 700 $t.
                            mt_above.Add("12001 ");
                            mt_above.Add("a", st, false);
                            // The embedded 700 gets the source indicators swapped: source Ind2
                            // becomes the first indicator, with '1' turned into '0' and '3' into
                            // '1', and source Ind1 becomes the second. For example, Ind1 '0' with
                            // Ind2 '1' gives "170000".
                            string ind1 = mt.Ind2;
                            string ind2 = mt.Ind1;
                            if (ind1 == "1")
                                ind1 = "0";
                            else if (ind1 == "3")
                                ind1 = "1";
                            mt_above.Add("1700" + ind1 +ind2);
                            // SplitAuthor returns strings prefixed with their subfield code, so
                            // each is added as a ready subfield of the link.
                            List<string> l_ssa = this.SplitAuthor(mt);
                         
                            foreach (string s in l_ssa)
                            {
                                mt_above.Add(s);
                            }
                            RecTo.AddTag(mt_above);
                        }
                    }
                    RecFrom.RemoveAll(x => x.Code == "700");
                }
                #endregion

                #region для части новой записи, чтобы при редактирование показать информацию входящего документа
                 
                // For a record with 901 $t "n", the 773 is turned into the record reccommon, which
                // ends up as a 461 link in RecTo.
                if (RecFrom.GetSubTag("901t") == "n")
                {
                    // j100 is 1 when 100 $a exists and 0 otherwise.
                    int j100 = RecFrom.GetSubTag("100a").IsOn().ToInt();

                    MarcRecord reccommon = new MarcRecord();
                    MarcTag cloneLink = RecFrom.GetTag("773");
                    // если есть источник, то трансформировать в 100 ,иначе считается что часть - 100 остается
                    if (cloneLink.GetSubTag("a").IsOn())
                    {
                        // The 773 $a is moved into a new 100 and converted as an author. TagParam
                        // is set to the 100 row first because Us2Rus100 strips its first
                        // character.
                        MarcTag t = new MarcTag("100");
                        t.Add(cloneLink.DeleteSubtag("a"));
                        TagParam = qConverter.FindRow("tag", "100").AsString("tdata");
                        Us2Rus100(t, reccommon);
                    }
                    else if (j100 > 0)
                    {
                        // преобразуем автора и трансформируем
                        MarcTag mt = RecFrom.DeleteTag("100");
                        // Without a 773 $a, the record's own 100 and each 700 are converted into
                        // the link record instead. TagParam is reloaded for each tag, and the
                        // converted tags are removed from RecFrom.
                        TagParam = qConverter.FindRow("tag", "100").AsString("tdata");
                        Us2Rus100(mt, reccommon);
                        // распаковываем ав.коллектив
                        foreach (MarcTag m in RecFrom.GetTags("700"))
                        {
                            TagParam = qConverter.FindRow("tag", "700").AsString("tdata");
                            Us2Rus700(m, reccommon);
                        }
                        RecFrom.DeleteTags("700");
                    }

                    // The 773 $t text is cut at ':', '/', ';' and '[' by the string helpers to
                    // refill 200 $a, $b, $e, $f and $g. 773 $g then becomes 200 $v.
                    string s200 = cloneLink.GetSubTag('t');
                    MarcTag mt200 = reccommon.GetOrAddTag("200");
                    KeyValue kv = s200.Div1(":/", true, true).Trim().Div("[");
                    mt200.SetSubTag("a", kv.Key);
                    if (kv.Value.IsOn()) mt200.SetSubTag("b",  "[" + kv.Value);
                    s200.Div2(":").Trim().Div1("/").ToList(":", true, true).ForEach(s => { mt200.Add('e',  s, false); });
                    kv = s200.Div2("/").Div(";");
                    mt200.Add('f', kv.Key, true);
                    mt200.Add('g', kv.Value, true);
                    mt200.Add('v', cloneLink.GetSubTag('g'), false);

                    MarcTag mt210 = reccommon.GetOrAddTag("210");
                    // 773 $d is cut at ':' and ',' into 210 $a, $c and $d. 773 $k gives 225 $a,
                    // and 773 $z gives 010 $a.
                    string s210 = cloneLink.GetSubTag('d');
                    mt210.Add('a', s210.Div1(":"), false);
                    kv = s210.Div2(":").Div(",");
                    mt210.Add('c', kv.Key, true);
                    mt210.Add('d', kv.Value, true);

                    reccommon.SetSubTag("225a", cloneLink.GetSubTag('k'));
                    reccommon.SetSubTag("010a", cloneLink.GetSubTag('z'));

                    // The 773 is removed from RecFrom so the main loop does not convert it again.
                    RecFrom.Remove(cloneLink);
                    RecTo.Add(reccommon.ToLinkTag("461"));
                }
                #endregion
            }
            else
            {
            #region Преобразование почастного описания 773 -> 461
            // For a 901 $t "n" record, the 461 link is unpacked into mrr461 and written into a
            // single 773 in RecTo.
            if (RecFrom.GetSubTag("901t") == "n")
            {
                MarcRecord mrr461 = RecFrom.LinkTagToRec("461");
                MarcTag mt200_461 = mrr461.GetTag("200");
                MarcTag mt773 = RecTo.GetOrAddTag("773");

                // A lone 700 goes to 773 $a through a scratch record k that collects the 100 built
                // by Rus2Us700. A 700 together with a 701 is converted directly into RecTo as 100
                // and 700. Failing both, a 710 $a becomes 110 $a.
                if (mrr461.GetSubTag("700a").IsOn() && mrr461.GetSubTag("701a").IsOff())
                {
                    TagParam = qConverter.FindRow("tag", "700").AsString("tdata");
                    MarcRecord k = new MarcRecord();
                    Rus2Us700(mrr461.GetTag("700"), k);
                    mt773.Add('a', k.GetSubTag("100a"), true);
                }
                else if (mrr461.GetSubTag("700a").IsOn() && mrr461.GetSubTag("701a").IsOn())
                {
                    TagParam = qConverter.FindRow("tag", "700").AsString("tdata");
                    Rus2Us700(mrr461.GetTag("700"));
                    TagParam = qConverter.FindRow("tag", "701").AsString("tdata");
                    Rus2Us701(mrr461.GetTag("701"));
                }
                else if (mrr461.GetSubTag("710a").IsOn())
                {
                    RecTo.SetSubTag("110a", mrr461.GetSubTag("710a"));
                }
                
                // 773 $t starts from 200 $a and $b. Each 200 $e is appended after " : ", and then
                // 200 $f and $g after " / ".
                mt773.Add('t', tt.MT(mt200_461.GetSubTag("a"),  mt200_461.GetSubTag("b"), " "), false);
                mt773.Add('g',  mt200_461.GetSubTag("v"), true);
                MarcSubtag mst773t = mt773.GetMarcSubTag('t');
                mt200_461.GetSubTags("e", 0).ForEach(x => 
                {
                    mst773t.Val = tt.Append(mst773t.Val, x, " : ");
                }
                );
                mst773t.Val = tt.Append(mst773t.Val, tt.MT(mt200_461.GetSubTag("f"), mt200_461.GetSubTag("g"), "; "), " / ");
                //Сведения о месте, годе и издательстве
                mrr461.GetTags("210").ForEach(mt =>
                    mt773.Add('d',  tt.Append(tt.Append(tt.ToStr(mt.GetSubTags("a",0), "; "), tt.ToStr(mt.GetSubTags("c",0), " : "), " : "), tt.ToStr(mt.GetSubTags("d", 0), ", "), ", "), false)
                    );
                // Each 225 becomes one 773 $k built from its subfields a, d, h, i, e, f/g, x and z
                // in that order, each with its own separator.
                foreach (MarcTag mt in mrr461.GetTags("225"))
                {
                    string s = tt.Append(tt.Append(tt.Append(tt.Append(tt.Append(tt.Append(tt.Append(mt.GetSubTag("a"), mt.GetSubTag("d"), " = "), mt.GetSubTag("h"), ". "), mt.GetSubTag("i"), ", "), tt.ToStr(mt.GetSubTags("e",0), " : "), " : "), tt.MT(mt.GetSubTag("f"), mt.GetSubTag("g"), "; "), " / "), mt.GetSubTag("x"), ", "), mt.GetSubTag("z"), "; ");
                    mt773.Add('k', s, true);
                }
                mt773.Add('z', mrr461.GetSubTag("010a"), true);

                // The 461 is deleted so the main loop does not also convert it.
                RecFrom.DeleteTag("461");
            }
            #endregion

            #region Упаковка 200#1
            // With several 200 $a, the first goes to 245 $a and each of the others to its own 740.
            // All 200 $a are then deleted from RecFrom, which also makes Rus2Us200 skip its own
            // 245/740 split.
            List<string> titles = RecFrom.GetAllSubTags("200a");
            if (titles.Count > 1)
            {
                RecTo.SetSubTag("245a", titles[0]);
                for (int i = 1; i < titles.Count; i++)
                {
                    MarcTag mt = new MarcTag("740");
                    mt.Add("a", titles[i], false);
                    RecTo.AddTag(mt);
                }
                RecFrom.DeleteAllSubTags("200a");
            }
            #endregion

            #region Упаковка части 200*
            // With 423 links, RecTo's 245 $a holds the main title with its $f and $g, followed by
            // each linked title with its $f and $g, joined by ". ". Each linked record also yields
            // a 700 carrying its author in $a and its titles in $t.
            List<MarcRecord> mrrs = RecFrom.LinkTagsToRecList("423");
            if (mrrs.Count > 0)
            {
                string s200 = tt.ToStr(RecFrom.GetAllSubTags("200a"), "; ");
                s200 = tt.MT(s200, RecFrom.GetSubTag("200f"), "/");
                s200 = tt.MT(s200, RecFrom.GetSubTag("200g"), "; ");
                s200 = tt.CT(s200, "", ". ");
                string s423 = "";
                foreach (MarcRecord mrr in mrrs)
                {
                    string s = tt.ToStr(mrr.GetAllSubTags("200a"), "; ");
                    string ss = tt.MT(s, mrr.GetSubTag("200f"), "/");
                    ss = tt.MT(ss, mrr.GetSubTag("200g"), "; ");
                    s423 = tt.MT(s423, ss, ". ");

                    string sAuthor;
                    Biblio bb = new Biblio(mrr);
                    // Составить строку с автором
                    MarcTag mt700 = mrr.GetTag("700");
                    // The author comes from the linked 700 through Biblio.GetAuthor. Otherwise it
                    // is the linked 200 $f with square brackets removed.
                    if (!mt700.IsEmpty())
                    {
                        sAuthor = bb.GetAuthor(mt700, true, false, false);
                    }
                    else
                    {
                        sAuthor = mrr.GetSubTag("200f");
                        if (!sAuthor.IsEmpty())
                        {
                            sAuthor = sAuthor.Replace("[", "");
                            sAuthor = sAuthor.Replace("]", "");
                        }
                    }

                    // A 700 is added only when there is an author or a title.
                    if (sAuthor.IsOn() || s.IsOn())
                    {
                        MarcTag mt = new MarcTag("700");
                        if (sAuthor.IsOn())
                            mt.Add("a", sAuthor, false);
                        if (s.IsOn())
                            mt.Add("t", s, false);
                        RecTo.AddTag(mt);
                    }
                }

                s200 += s423;
                RecTo.SetSubTag("245a", s200);

                // The whole 200 is deleted from RecFrom because its content is already in 245 $a.
                RecFrom.DeleteTag("200");
            }
            #endregion

            #region Упаковка части 4*1
            // Links are unpacked with LoadFrom4XX. From the first 461, the title is taken from 200
            // $a, and "0010" reads the embedded 001, which LoadFrom4XX stores as subfield "0".
            List<MarcRecord> mrrs461 = LoadFrom4XX("461");
            List<MarcRecord> mrrs463 = LoadFrom4XX("463");
            string s200_773 = "";
            string s010_773 = "";
            if (mrrs461.Count > 0)
            {
                MarcRecord mrr_010_200 = mrrs461[0];
                s200_773 = mrr_010_200.GetSubTag("200a");
                s010_773 = mrr_010_200.GetSubTag("0010");
            }
            // One 773 is made per 463. Its $d comes from 210 $d, and its $g joins 200 $a and $v
            // with " - ", so "Vol. 3" and "p. 5-10" give "Vol. 3 - p. 5-10". Only the first 773
            // also gets the 461 title as $t and the 461 001 as $w. A 773 with no subfields is not
            // added.
            for (int i = 0; i < mrrs463.Count; i++)
            {
                MarcRecord mrr = mrrs463[i];
                MarcTag mt773 = new MarcTag("773");

                string s210d = mrr.GetSubTag("210d");
                if (s210d.IsOn()) 
                    mt773.Add("d", s210d, false);

                string s200a = mrr.GetSubTag("200a");
                string s200v = mrr.GetSubTag("200v");
                string s200_773_2 = s200a;
                if (!s200_773_2.IsEmpty() && !s200v.IsEmpty()) s200_773_2 += " - ";
                s200_773_2 += s200v;
                if (!s200_773_2.IsEmpty())
                    mt773.Add("g", s200_773_2, false);

                if (i == 0)
                {
                    if (!s200_773.IsEmpty())
                        mt773.Add("t", s200_773, false);
                    if (!s010_773.IsEmpty())
                        mt773.Add("w", s010_773, false);
                }
                if (mt773.Count > 0)
                    RecTo.AddTag(mt773);
            }
            #endregion
            }
        }

        /// <summary>
        /// Returns subfield strings, each prefixed with its code, for a link tag. The first is "a"
        /// with the part of 700 $a before the split. The rest of the name follows as "b" when it
        /// contains a dot and as "g" otherwise, so "J.R." is tagged "b" and "John" is tagged "g".
        /// Then 700 $q is added as "g" unless a "g" was already added. An empty $a gives an empty
        /// list.
        /// </summary>
        public List<string> SplitAuthor(MarcTag mt)
        {
            List<string> ls = new List<string>();
            string sa = mt.GetSubTag("a");
            if (sa.IsEmpty())
                return ls;

            // Commas become blanks so a comma-separated name is split on blanks as well.
            sa = sa.Replace(',', ' '); // Иванов И.И

            string fio, io;
            sa.Div(out fio, out io, " ", true, false);
            ls.Add("a" + fio);

            string io_code = "";
            if (!io.IsEmpty())
            {
                io_code = io.IndexOf('.') >= 0 ? "b" : "g";
                ls.Add(io_code + io);
            }
            if (io_code != "g")
            {
                string sq = mt.GetSubTag("q");
                if (!sq.IsEmpty())
                {
                    ls.Add("g" + sq);
                }
            }

            return ls;
        }

        /// <summary>
        /// Загрузка структуры связанной записи из поля MarcTag
        /// </summary>
        private List<MarcRecord> LoadFrom4XX(string tag)
        {
            // Each tag of the given code becomes one MarcRecord. A $1 subfield starts a new
            // embedded tag whose code is the first three characters of the value. For a control
            // tag, the rest of the value becomes subfield "0"; otherwise characters 3 and 4 become
            // the indicators when present, so "2001 " gives tag 200 with indicators "1 ". Later
            // subfields go into the current embedded tag, subfields before the first $1 are
            // dropped, and each $1 needs at least three characters.
            List<MarcRecord> result = new List<MarcRecord>();
            foreach (MarcTag mt in RecFrom.GetTags(tag))
            {
                MarcRecord mr = new MarcRecord();
                result.Add(mr);

                MarcTag mt1 = null;
                // mst.Code: $1461 $1461200 $12001t $1b $1bC $1020ххх66"..7"
                foreach (MarcSubtag mst in mt)
                {
                    if (mst.Code == "1")
                    {
                        string tag1 = mst.Val.Substring(0, 3);
                        mt1 = new MarcTag(tag1);
                        mr.AddTag(mt1);

                        if (MarcTag.IsControlTag(tag1))
                        {
                            mt1.Add("0", mst.Val.Substring(3)); // $1101124р44"..." - control field
                        }
                        else if (mst.Val.Length >= 5)
                        {
                            mt1.Inds = mst.Val.Substring(3, 2); // $1461 $1461200 - inds
                        }
                    }
                    else if (mt1 != null)
                    {
                        mt1.Add(mst.Code, mst.Val);
                    }
                }
            }
            return result;
        }

        // The century of an 008 date is guessed from yy: 30 or more gives "19", less gives "20".
        // For example, "45…" gives 1945 and "12…" gives 2012.
        static string Century(string s008)
        {
            return s008.Substring(0, 2).ToInt(0) >= 30 ? "19" : "20";
        }

        /// <summary>
        /// Builds 100, 101, 102 and 105 from a USMARC 008 held in subfield "0", reversing the
        /// positions used by Make008. A value shorter than 40 characters produces none of these
        /// tags.
        /// </summary>
        private void Us2Rus008(MarcTag mt)
        {
            string s008 = mt.GetSubTag("0");
            if (s008.Length < 40)
                return;

            string cent = Century(s008);
            char[] c008 = s008.ToCharArray();
            MarcTag mtt = new MarcTag("100");

            // The template is 36 characters long, which is the length Us2Rus066 later checks for
            // in 100 $a. Its first two characters are replaced by the century from Century.
            char[] c100 = "20yymmdd         ||| 0   y0189    ca".ToCharArray();
            c100[0] = cent[0]; c100[1] = cent[1];

            // 008[0..14] (date, type, date1, date2) lands at 100a[2..16]. After this shift the
            // date type sits at c100[8].
            Array.ConstrainedCopy(c008, 0, c100, 2, 15);
            // 008[6] now sits at c100[8]. A type of 'r' becomes 'e' and 's' becomes 'd'; other
            // values are copied.
            switch (c100[8])
            {
                case 'r': c100[8] = 'e'; break;
                case 's': c100[8] = 'd'; break;
            }
            // 008[28] maps to 100a[20], reversing Make008, except that 'u' gives 'h' here while
            // Make008 sends both 'h' and 'u' to 'u'. An unlisted value keeps the template
            // character.
            switch (s008[28]) // 20
            {
                case 'f': c100[20] = 'a'; break;
                case 'a': c100[20] = 'b'; break;
                case 's': c100[20] = 'c'; break;
                case 'l': c100[20] = 'd'; break;
                case 'c': c100[20] = 'e'; break;
                case 'i': c100[20] = 'f'; break;
                case 'o': c100[20] = 'g'; break;
                case 'u': c100[20] = 'h'; break;
                case ' ': c100[20] = 'y'; break;
                case 'z': c100[20] = 'z'; break;
            }
            // A blank at 008[38] gives '0' at 100a[21], and 'd' gives '1'. Other values keep the
            // template character.
            switch (s008[38]) // 21
            {
                case ' ': c100[21] = '0'; break;
                case 'd': c100[21] = '1'; break;
            }
            Array.ConstrainedCopy(c008, 35, c100, 22, 3);

            mtt.Add("a", new string(c100));
            RecTo.AddTag(mtt);

            // A 101 is made only when the source has no 041 $a and the three language positions
            // are not all blank. Us2Rus041 later merges 041 into such a 101.
            if (RecFrom.GetSubTag("041a").IsEmpty())
            {
                string s;
                s = s008.Substring(35, 3);
                if (s != "   ")
                {
                    mtt = new MarcTag("101");
                    mtt.Ind1 = "0";
                    mtt.Add("a", s);
                    RecTo.AddTag(mtt);
                }
            }

            // 102 $a takes 008[15..17] with blanks trimmed, so "ab " gives "ab". An all-blank
            // value adds no 102.
            string country = s008.Substring(15, 3).Trim();
            if (country != "")
            {
                mtt = new MarcTag("102");
                mtt.Add("a", country);
                RecTo.AddTag(mtt);
            }

            // A 105 is always added. 008[18..21], 008[24..27] and 008[29..31] fill positions 0..10
            // of a 13-character template whose last two characters are kept.
            mtt = new MarcTag("105");
            char[] c105 = "        000zy".ToCharArray();
            Array.ConstrainedCopy(c008, 18, c105, 0, 4);
            Array.ConstrainedCopy(c008, 24, c105, 4, 4);
            Array.ConstrainedCopy(c008, 29, c105, 8, 3);
            mtt.Add("a", new string(c105));
            RecTo.AddTag(mtt);
        }

        /// <summary>
        /// Keeps an unmapped tag as text: each subfield becomes a 911 $u of tag code, subfield
        /// code, '=' and value, so 500 $a "Note" gives "500a=Note". Indicators are not kept, and a
        /// tag without subfields adds nothing.
        /// </summary>
        private void ConvertDefault(MarcTag mt)
        {
            MarcTag mt911 = new MarcTag("911");
            foreach (MarcSubtag st in mt)
            {
                string v = string.Format("{0}{1}={2}", mt.Code, st.Code, st.Val);
                mt911.Add("u", v, false);
            }
            if (mt911.Count > 0)
                RecTo.AddTag(mt911);
        }

        /// <summary>
        /// Applies TagParam, a comma-separated list of entries, copying parts of mtFrom into recTo
        /// (RecTo by default). Each entry starts with a target tag code, and a trailing '-' makes
        /// the entry reuse the first tag with that code already in recTo. "XXX=" clones the whole
        /// source tag under the code XXX. Otherwise the characters after the code are pairs: a
        /// '#'/'$' pair copies a source indicator to a target indicator ('#' is the first, '$' the
        /// second), and any other pair copies every source subfield of the first code into the
        /// second code. For example, "650ax$#" maps $a to $x and source Ind2 to target Ind1.
        /// </summary>
        private void TransferTag(MarcTag mtFrom, MarcTag mtTo = null, bool TestExist = false, MarcRecord recTo = null)
        {
            if (recTo == null) recTo = RecTo;
            List<string> l_params = tt.ToList(TagParam, ",", false, false);
            for (int i = 0; i < l_params.Count; i++)
            {
                string param = l_params[i];
                bool no_extra_clone = false;
                if (param.Last() == '-')
                {
                    no_extra_clone = true;
                    param = param.Substring(0, param.Length - 1);
                }
                int ls = param.Length;
                // Entries with '^' as the fourth character are skipped.
                if (ls < 4 || param[3] != '^')  // 337^myp$@ - note
                { 
                    // The clone replaces any mtTo passed in by a handler, so the handler's
                    // prefilled tag is dropped for this entry.
                    if (ls >= 4 && param[3] == '=')
                    {
                        mtTo = mtFrom.Clone();
                        mtTo.Code = tt.Left(param, 3);
                        recTo.AddTag(mtTo);
                        mtTo = null;
                        continue;
                    }

                    // A code followed by pairs has an odd length of at least 5. A bad entry is
                    // logged and stops the rest of the list.
                    if (ls < 5 || (ls % 2) == 0) 
                    {
                        tt.Logout(string.Format("Wrong definition for tag {0} in XXConverter.xml file.", mtFrom.Code), "", "", "");
                        return;
                    }

                    string sTagTo = tt.Left(param, 3);
                    string sInd = param.Substring(3);
                    char[] cInd = new char[] { ' ', ' ' };

                    // Only the first entry can use the caller's mtTo. It is reset to null after
                    // each entry, so later entries make their own tags.
                    if (mtTo == null)
                    {
                        mtTo = no_extra_clone
                            ? recTo.Find(x => x.Code == sTagTo) ?? new MarcTag(sTagTo)
                            : new MarcTag(sTagTo);
                    }
                    for (int j = 0; j + 1 < sInd.Length; j += 2)
                    {
                        if ("#$".IndexOf(sInd[j]) >= 0 &&
                          "#$".IndexOf(sInd[j + 1]) >= 0)
                        {
                            cInd["#$".IndexOf(sInd[j + 1])] = mtFrom.Inds["#$".IndexOf(sInd[j])];
                        }
                        else
                        {
                            foreach (string sst in mtFrom.GetSubTags(sInd[j].ToString()))
                            {
                                mtTo.Add(sInd[j + 1].ToString(), sst, false);
                            }
                        }
                    }
                    // Target indicators are replaced only when the entry mentions '#' or '$', and
                    // any indicator not mapped becomes a blank.
                    if (sInd.IndexOfAny("#$".ToCharArray()) >= 0) mtTo.Inds = new string(cInd);
                    // The target is added only if it has content and is not already in recTo, so a
                    // reused tag is not added twice.
                    if (!mtTo.IsEmpty() && recTo.Find(x => x == mtTo) == null) recTo.Add(mtTo);
                    mtTo = null;
                }
            }
        }

        /// <summary>
        /// Calls the public instance method named by the direction prefix and the tag code, passing
        /// only the tag; tag 245 in the USMARC-to-Russian direction calls Us2Rus245.
        /// OptionalParamBinding lets methods with an optional recTo parameter bind. If there is no
        /// such method or it throws, the tag goes to 911 through ConvertDefault and the error is
        /// logged, while anything the handler already added stays. The result is true in every
        /// case.
        /// </summary>
        private bool CallFunc(MarcTag mt)
        {
            string sFuncName = u2r ? "Us2Rus" : "Rus2Us";
            sFuncName += mt.Code;
            try
            {
                this.GetType().InvokeMember(sFuncName, 
                    System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.OptionalParamBinding, null, this, new object[] { mt });
            }
            catch(Exception e)
            {
                ConvertDefault(mt);
                tt.Logout("MARC конвертeр: " + e.Message, "MarcConverter.CallFunc", "", "");
            }
            return true;
        }

        #region Rus2Us

        /// <summary>
        /// Converts 200 into 245 and 740. For a part of a multipart record (IsUniPart), every 200
        /// $a is removed and joined with "; " into 245 $p.
        /// </summary>
        public void Rus2Us200(MarcTag mt)
        {
            MarcTag mt245 = null;
            if (IsUniPart())
            {
                string parall = "";
                for (;;)
                {
                    string a = mt.GetAndRemove("a");
                    if (!a.IsOn())
                        break;
                    if (parall.IsOn())
                        parall += "; ";
                    parall += a;
                }

                if (parall.IsOn())
                {
                    mt245 = RecTo.GetOrAddTag("245");
                    mt245.Add("p", parall, false);
                }
            }

            // While RecFrom still has 200 $a, the first one starts a new 245 and each later one a
            // 740. After PreConvertAnalizer, this applies only when the 200 had a single $a.
            if (RecFrom.GetAllSubTags("200a").Count > 0)
            {
                MarcTag mtTitle = null;
                for (string fields = "245"; ;)
                {
                    string st = mt.GetAndRemove("a");
                    if (tt.IsEmpty(st))
                        break;
                    mtTitle = new MarcTag(fields);
                    mtTitle.Add("a", st, false);
                    RecTo.AddTag(mtTitle);
                    fields = "740";
                }
            }

            // Merging before TransferTag gives each target one combined value, so $f "A" and $g
            // "B" become one $f "A; B".
            GlueSubTags(mt, "fg", 'f');
            GlueSubTags(mt, "e", 'e');
            GlueSubTags(mt, "b", 'b');
            GlueSubTags(mt, "c", 'c');

            // The '!' is stripped, and the remaining mapping copies into the 245 obtained or
            // created here.
            TagParam = TagParam.Substring(1);
            mt245 = RecTo.GetOrAddTag("245");
            TransferTag(mt, mt245, true);
        }

        // Если имеем дело с частью составного документа
        private bool IsUniPart()
        {
            // True only for bibliographic level "m" when an embedded 461 field starts with "200",
            // or when 461 has both $3 and $t.
            if (RecFrom.BibLevel != "m") return false;
            if (RecFrom.GetAllSubTags("4611").FindIndex(x => x.StartsWith("200")) >= 0)
            {
                return true; // если есть совпадение хотя-бы одного из имеющихся 461 св.
            }

            string s1 = RecFrom.GetSubTag("4613");
            string t1 = RecFrom.GetSubTag("461t");
            if (s1.IsOn() && t1.IsOn())
            {
                return true; // выбранная 461 совпала
            }
            return false;
        }

        // Слияние нескольких подполей в одно новое: fg --> f; b --> b; c --> c
        // Если несколько подполей,то они склеиваются через sep в новое подполе
        private void GlueSubTags(MarcTag mt, string from, char to, string sep = "; ")
        {
            // Values are gathered code by code in the order of from, taking each code's values in
            // tag order and removing them from the tag. They are appended at the end as one
            // subfield joined with sep, so from "fg" with $g "B" and $f "A" gives $f "A; B".
            // Nothing is added when no values exist.
            int iLim = from.Length;
            List<string> vals = new List<string>();
            for (int i = 0; i < iLim; i++)
            {
                for (; ; )
                {
                    string st = mt.GetAndRemove(from[i].ToString());
                    if (tt.IsEmpty(st)) break;
                    vals.Add(st);
                }
            }

            if (vals.Count > 0)
            {
                mt.Add(to.ToString(), tt.ToStr(vals, sep));
            }
        }

        /// <summary>
        /// Builds 100 $a from 700 $a plus a blank and $g, or $b when $g is empty, so "Smith" and
        /// "J." give "Smith J."; a 700 without $a is skipped. The '!' is stripped, and TransferTag
        /// copies the rest into this 100 in recTo. PreConvertAnalizer passes a scratch record as
        /// recTo.
        /// </summary>
        public void Rus2Us700(MarcTag mt, MarcRecord recTo = null)
        {
            string s700a = mt.GetSubTag('a');
            if (tt.IsEmpty(s700a)) return;
            s700a = s700a.Trim();

            string s700g = mt.GetSubTag('g');
            if (tt.IsEmpty(s700g))
            {
                s700g = mt.GetSubTag('b');
            }
            if (!tt.IsEmpty(s700g))
            {
                s700a = s700a + " " + s700g;
            }

            MarcTag mt2xx = new MarcTag("100");
            mt2xx.Add("a", s700a, false);
            TagParam = TagParam.Substring(1);
            TransferTag(mt, mt2xx, false, recTo);
        }

        /// <summary>
        /// Same as Rus2Us700 but targets 700. For a 702, $2 is also copied to $e; Rus2Us702
        /// delegates here with TagParam already loaded for 702.
        /// </summary>
        public void Rus2Us701(MarcTag mt, MarcRecord recTo = null)
        {
            string s701a = mt.GetSubTag('a');
            if (tt.IsEmpty(s701a)) return;
            s701a = s701a.Trim();

            string s701g = mt.GetSubTag('g');
            if (tt.IsEmpty(s701g))
            {
                s701g = mt.GetSubTag('b');
            }
            if (!tt.IsEmpty(s701g))
            {
                s701a = s701a + " " + s701g;
            }

            MarcTag mt7 = new MarcTag("700");
            mt7.Add("a", s701a, false);

            if (mt.Code == "702")
            {
                string s702_2 = mt.GetSubTag('2');
                if (!s702_2.IsEmpty())
                {
                    mt7.Add('e', s702_2, false);
                }
            }
            TagParam = TagParam.Substring(1);
            TransferTag(mt, mt7, false, recTo);
        }

        public void Rus2Us702(MarcTag mt)
        {
            Rus2Us701(mt);
        }

        /// <summary>
        /// Builds one 686 in which $a values are labelled "rubbk" and $d values "grnti"; other
        /// codes are ignored. Each value is split on '+', and every piece gets its own $a followed
        /// by a $2 label, so $a "X+Y" gives $a X $2 rubbk $a Y $2 rubbk.
        /// </summary>
        public void Us2Rus091(MarcTag mt)
        {
            char[] SubTagsFrom = new char[] { 'a', 'd' };
            MarcTag mt686 = new MarcTag("686");

            foreach (MarcSubtag mst in mt)
            {
                string grnti = "rubbk";
                if (mst.Code == SubTagsFrom[1].ToString())
                {
                    grnti = "grnti";
                }
                else if (mst.Code != SubTagsFrom[0].ToString())
                {
                    continue;
                }

                List<string> l_sIndex = tt.ToList(mst.Val, "+", false, true);
                for (int i = 0; i < l_sIndex.Count; i++)
                {
                    mt686.Add('a', l_sIndex[i], false);
                    mt686.Add('2', grnti, false);
                }
            }

            if (!mt686.IsEmpty())
                RecTo.AddTag(mt686);
        }

        /// <summary>
        /// Converts a 100 into a 700. Commas become blanks and the name is split into a part for $a
        /// and a rest; the rest goes to $b when it contains a dot and otherwise to $g, with $g used
        /// only when there is no $q. The 700 is written only by TransferTag, so an empty TagParam
        /// adds nothing.
        /// </summary>
        public void Us2Rus100(MarcTag mt, MarcRecord recTo = null)
        {
            string a = mt.GetSubTag('a').Trim().Replace(",", " ").Replace("  "," ");
            if (a.IsEmpty()) return;
            string fio, io;
            a.Div(out fio, out io, " ", true, false); 

            MarcTag mt7 = new MarcTag("700");
            mt7.Add('a', fio, false);
            string q = mt.GetSubTag('q');
            if (!io.IsEmpty())
            {
                char io_code = 'g';
                if (io.IndexOf('.') >= 0) io_code = 'b';
                if (q.IsEmpty() || io_code == 'b')
                    mt7.Add(io_code, io, false);
            }

            if (TagParam.IsOn())
            {
                TagParam = TagParam.Substring(1);
                TransferTag(mt, mt7, false, recTo);
            }
        }

        /// <summary>
        /// Splits the name as Us2Rus100 does. Without a relator in $e the target is 701; with one
        /// it is 702, and the relator goes to $4.
        /// </summary>
        public void Us2Rus700(MarcTag mt, MarcRecord recTo = null)
        {
            string a = mt.GetSubTag('a').Replace(",", " ").Replace("  ", " ");
            if (a.IsEmpty()) return;
            a = a.Trim();
            string relator;
            string fio;
            string io;
            a.Div(out fio, out io, " ", true, false);

            relator = mt.GetSubTag('e');
            MarcTag mt7 = new MarcTag(relator.IsEmpty() ? "701" : "702");

            mt7.Add('a', fio, false);
            string q = mt.GetSubTag('q');
            if (!io.IsEmpty())
            {
                char io_code = 'g';
                if (io.IndexOf('.') >= 0) io_code = 'b';
                if (q.IsEmpty() || io_code == 'b')
                    mt7.Add(io_code, io, false);
            }
            if (!relator.IsEmpty())
            {
                mt7.Add('4', relator, false);
            }
            TagParam = TagParam.Substring(1);
            TransferTag(mt, mt7, false, recTo);
        }

        /// <summary>
        /// The second indicator picks the target: blank, '0' or '3' give 517 $a; '1' and '2' give
        /// 200 $d and $i; '4' to '8' give 512 to 516 $a. Any other value falls back to 517 $a, and
        /// only $a is used.
        /// </summary>
        public void Us2Rus246(MarcTag mt)
        {
            string s = mt.GetSubTag('a');
            if (tt.IsEmpty(s))
                return;

            string inds = mt.Inds;
            string label = "517";
            char code = 'a';
            switch (inds[1])
            {
                case ' ':
                case '0':
                case '3':
                    label = "517"; code = 'a'; break;
                case '1': label = "200"; code = 'd'; break;
                case '2': label = "200"; code = 'i'; break;
                case '4': label = "512"; break;
                case '5': label = "513"; break;
                case '6': label = "514"; break;
                case '7': label = "515"; break;
                case '8': label = "516"; break;
            }

            // 200 is not repeatable: $d and $i go into the record's 200.
            MarcTag mt2 = RecTo.GetTag(label);
            if (label != "200" || mt2.IsNull())
            {
                mt2 = new MarcTag(label);
                RecTo.AddTag(mt2);
            }
            mt2.Add(code, s, false);
        }

        /// <summary>
        /// With $p, the $a and $n go into a new 461 link (embedded 200, with $n as $v), and $p
        /// starts a new 200 $a. $a, $p and $n are removed from the source tag, so TransferTag
        /// copies only the other subfields into that 200. Without $p, the table mapping makes its
        /// own tags.
        /// </summary>
        public void Us2Rus245(MarcTag mt)
        {
            string sp = mt.GetSubTag('p');
            MarcTag mt2 = null;

            if (!sp.IsEmpty())
            {
                MarcTag mt4 = new MarcTag("461");

                mt4.Add('1', "2001 ");

                string sa = mt.GetSubTag('a');
                if (!sa.IsEmpty())
                    mt4.Add('a', sa, false);

                string sn = mt.GetSubTag('n');
                if (!sn.IsEmpty())
                    mt4.Add('v', sn, false);

                RecTo.AddTag(mt4);

                mt2 = new MarcTag("200");
                mt2.Add('a', sp, false);
                mt.Remove('a', false);
                mt.Remove('p', false);
                mt.Remove('n', false);
            }

            TagParam = TagParam.Substring(1);
            TransferTag(mt, mt2);
        }

        /// <summary>
        /// Writes 230 $a from $a with $b in parentheses, so "A" and "B" give "A (B)".
        /// </summary>
        public void Us2Rus340(MarcTag mt)
        {
            string a = mt.GetSubTag('a');
            string b = mt.GetSubTag('b');

            if (!b.IsEmpty())
            {
                a = a + " (" + b + ")";
            }

            MarcTag mt2 = new MarcTag("230");
            mt2.Add('a', a, false);
            RecTo.AddTag(mt2);
        }

        /// <summary>
        /// Преобразование языковой информации
        /// </summary>
        public void Us2Rus041(MarcTag mt)
        {
            // Merges 041 into a 101 that Us2Rus008 may already have made; without such a 101, a
            // normal transfer runs. When the existing 101 has $a, every "aa" is removed from the
            // mapping, so "101aabb" becomes "101bb". The 101 is taken out of RecTo and passed as
            // the target, so TransferTag fills it and adds it back once.
            TagParam = TagParam.Substring(1);
            MarcTag mt2 = RecTo.GetTag("101");
            if (mt2.IsEmpty())
            {
                TransferTag(mt);
                return;
            }
            if (!mt2.GetSubTag('a').IsEmpty())
            {
                TagParam = TagParam.Replace("aa", "");
            }
            RecTo.DeleteTag("101");
            TransferTag(mt, mt2);
        }

        /// <summary>
        /// $w goes to 901 $w. Unless 901 $t is "a", a 461 link gets an embedded 200 $a from $t, a
        /// 001 from $w, an 011 $a from $x and a 225 $a from $k. A 463 link is then built from $t
        /// (only when 901 $t is "a") and, for bibliographic level "a" or "b", from $g and $d; it is
        /// added only if it is not empty.
        /// </summary>
        public void Us2Rus773(MarcTag mt)
        {
            string s773t = mt.GetSubTag('t'); // 773 $t - заглавие работы, вошедшей в книгу
            string s773w = mt.GetSubTag('w'); // 773 $w - шифр зап о документе
            string s901t = RecFrom.GetSubTag("901t");
            if (s773w.IsOn())
                RecTo.SetSubTag("901w", s773w);

            if (s773t.IsOn() || s773w.IsOn())
            {
                if (s901t != "a")
                {
                    MarcTag mt4 = new MarcTag("461 0");
                    if (!s773t.IsEmpty())
                    {
                        mt4.Add("12001 ");
                        mt4.Add('a', s773t, false);
                    }
                    if (!s773w.IsEmpty())
                    {
                        mt4.Add("1001" + s773w);
                    }
                    string s773x = mt.GetSubTag('x');
                    if (!s773x.IsEmpty())
                    {
                        mt4.Add("1011  ");
                        mt4.Add('a', s773x, false);
                    }
                    string s773k = mt.GetSubTag('k');
                    if (!s773k.IsEmpty())
                    {
                        mt4.Add("12250 ");
                        mt4.Add('a', s773k, false);
                    }
                    RecTo.AddTag(mt4);
                }
            }

            MarcRecord new463 = new MarcRecord();

            if (s773t.IsOn() && s901t == "a")
                new463.SetSubTag("200a", s773t);

            if (RecFrom.BibLevel == "a" || RecFrom.BibLevel == "b")
            {
                string s773g = mt.GetSubTag('g');
                string s463a = "";
                string s463v = "";
                if (!s773g.IsEmpty())
                {
                    // Markers are tried in list order, and the first one found wins even if
                    // another occurs earlier in $g. For "Vol. 2. - p. 10-20", "p." is found at 10,
                    // giving 200 $a "Vol. 2" (trimmed, with ". -" removed) and 200 $v "p. 10-20".
                    // A marker at index 0 or none at all puts the whole $g into $v.
                    List<string> ls = tt.ToList1("c.,с.,p.,р.", ",");
                    int n = -1;
                    foreach (string s in ls)
                    {
                        n = s773g.IndexOf(s, StringComparison.OrdinalIgnoreCase);
                        if (n >= 0) break;
                    }
                    if (n > 0)
                    {
                        s463a = s773g.Substring(0, n).Trim();
                        if (s463a.EndsWith(". -")) s463a = s463a.Substring(0, s463a.Length - 3);
                        s463v = s773g.Substring(n).Trim();
                    }
                    else
                    {
                        s463v = s773g;
                    }
                }
                string s463d = mt.GetSubTag('d');

                if (!s463a.IsEmpty() || !s463v.IsEmpty() || !s463d.IsEmpty())
                {
                    if (s463a.IsOn() || s463v.IsOn())
                    {
                        if (s463a.IsOn())
                            new463.SetSubTag("200a", s463a);
                        if (s463v.IsOn())
                            new463.SetSubTag("200v", s463v);
                    }
                    if (s463d.IsOn())
                        new463.SetSubTag("210d", s463d);
                }
            }

            if (!new463.IsEmpty())
            {
                RecTo.AddTag(new463.ToLinkTag("463 0"));
            }
        }

        /// <summary>
        /// Writes one 801 per agency: $a gives second indicator "0" (with $e as $g), $c gives "1",
        /// and each $d gives "2". Each starts with $a "RU" and the agency in $b. When the source
        /// 008 is longer than 17 characters, $a is replaced by 008[15..16], $c gets the date, and
        /// the subfields are sorted.
        /// </summary>
        public void Us2Rus040(MarcTag mt)
        {
            string cre_dat = ""; // yyyymmdd
            string cre_lang_code1 = "";
            string s008 = RecFrom.GetSubTag("0080");
            if (s008.Length > 17)
            {
                // The creation date is the century plus 008 yymmdd. The 2-character country code
                // replaces the default "RU" in $a.
                cre_dat = tt.Left(s008, 6);
                // For example, an 008 beginning "120315" gives "20120315".
                cre_dat = Century(cre_dat) + cre_dat;
                cre_lang_code1 = s008.Substring(15, 2);
            }

            string sa = mt.GetSubTag('a');
            if (!sa.IsEmpty())
            {
                MarcTag mtt = new MarcTag("801");
                RecTo.AddTag(mtt);
                mtt.Add('a', "RU");
                mtt.Ind2 = "0";
                mtt.Add('b', sa);
                string se = mt.GetSubTag('e');
                if (!se.IsEmpty())
                {
                    mtt.Add('g', se);
                }
                if (!cre_lang_code1.IsEmpty())
                {
                    mtt.SetSubTag("a", cre_lang_code1);
                    mtt.Add('c', cre_dat);
                    mtt.SortSubtags();
                }
            }

            string sc = mt.GetSubTag('c');
            if (!sc.IsEmpty())
            {
                MarcTag mtt = new MarcTag("801");
                RecTo.AddTag(mtt);
                mtt.Add('a', "RU");
                mtt.Ind2 = "1";
                mtt.Add('b', sc);
                if (!cre_lang_code1.IsEmpty())
                {
                    mtt.SetSubTag("a", cre_lang_code1);
                    mtt.Add('c', cre_dat);
                    mtt.SortSubtags();
                }
            }

            List<string> lSd = mt.GetSubTags("d");
            for (int i = 0; i < lSd.Count; i++)
            {
                string sd = lSd[i];
                MarcTag mtt = new MarcTag("801");
                RecTo.AddTag(mtt);
                mtt.Add('a', "RU");
                mtt.Ind2 = "2";
                mtt.Add('b', sd);
                if (!cre_lang_code1.IsEmpty())
                {
                    mtt.SetSubTag("a", cre_lang_code1);
                    mtt.Add('c', cre_dat);
                    mtt.SortSubtags();
                }
            }

        }

        public void Us2Rus066(MarcTag mt)
        {
            // Writes the 066 $a and $b character pairs into RecTo's 100 $a at positions 26..29. It
            // needs the 36-character 100 built by Us2Rus008, so it has no effect unless 008 came
            // first. A $a or $b shorter than two characters leaves its positions unchanged.
            char[] chs = RecTo.GetSubTag("100a").ToCharArray();
            if (chs.Length < 36) return;
            string s066a = mt.GetSubTag('a');
            if (s066a.Length >= 2)
            {
                chs[26] = s066a[0];
                chs[27] = s066a[1];
            }
            string s066b = mt.GetSubTag('b');
            if (s066b.Length >= 2)
            {
                chs[28] = s066b[0];
                chs[29] = s066b[1];
            }
            RecTo.SetSubTag("100a", new string(chs));
        }

        /// <summary>
        /// First indicator '0' gives 016 and '2' gives 013; other values drop the tag. Codes a, c,
        /// d, z become a, d, b, z, the inverse of Rus2Us013_016. The tag is added only when
        /// something was copied.
        /// </summary>
        public void Us2Rus024(MarcTag mt)
        {
            string fromCodes = "acdz";
            string toCodes = "adbz";
            string tag;
            char ind1 = mt.Ind1[0];
            if (ind1 == '0')
                tag = "016";
            else if (ind1 == '2')
                tag = "013";
            else
                return;
            MarcTag mt2 = new MarcTag(tag);
            for (int i = 0; i < fromCodes.Length; i++)
            {
                mt2.Add(toCodes[i].ToString(), mt.GetSubTag(fromCodes[i]), true);
            }
            if (mt2.Count > 0)
                RecTo.AddTag(mt2);
        }

        public void Us2Rus255(MarcTag mt)
        {
            // Makes a single 206 $a from 255 subfields a to g, joined with "; ".
            RecTo.AddSubTag("206a", mt.GetSubTags("abcdefg", "; "), true);
        }

        #endregion // Us2Rus

        #region Us2Uni

        /// <summary>
        /// Works like Us2Rus091, but $d values are labelled "rugasnti", the label goes into $d, and
        /// all $a pieces come before the $d pieces.
        /// </summary>
        public void Us2Uni091(MarcTag mt)
        {
            char[] SubTagsFrom = new char[] { 'a', 'd' };
            MarcTag mt686 = new MarcTag("686");

            for (int i = 0; i < 2; i++)
            {
                string grnti = i == 0 ? ("rubbk") : ("rugasnti");
                foreach (string s in mt.GetSubTags(SubTagsFrom[i].ToString()))
                {
                    List<string> ls = tt.ToList(s, "+", true, true);
                    for (int j = 0; j < ls.Count; j++)
                    {
                        mt686.Add('a', ls[j], false);
                        mt686.Add('d', grnti, false);
                    }
                }
            }

            if (!mt686.IsEmpty())
                RecTo.AddTag(mt686);
        }

        #endregion

        #region Rus2Us    

        /// <summary>
        /// 205 $b, $d, $f and $g are merged in tag order with "; " into one $b. TagParam is then
        /// replaced with "250aa", so $a is copied into that same tag.
        /// </summary>
        public void Rus2Us205(MarcTag mt)
        {
            MarcTag mt_To = MergeSubtags(mt, "250b", "bdfg");
            if (mt_To.IsNull()) return;

            TagParam = "250aa";
            TransferTag(mt, mt_To);
        }

        // Глеим несколько подполей 
        private MarcTag MergeSubtags(MarcTag mt, string sTo, string sList, string sep = "; ")
        {
            // Returns a new tag with one subfield whose code is the fourth character of sTo. It
            // holds every subfield whose code is in sList, in tag order, joined by sep, so $b "A"
            // and $f "B" give "A; B". An empty sList, an sTo shorter than four characters or no
            // matching values gives a tag without subfields; the source tag is not changed.
            MarcTag mt_To = new MarcTag("");
            if (sList.IsEmpty()) return mt_To; 
            if (sTo.Length < 4) return mt_To; 
            mt_To.Code = sTo;
            StringBuilder sb = new StringBuilder();
            foreach (MarcSubtag mst in mt)
            {
                if (sList.IndexOf(mst.Code) >= 0)
                {
                    tt.Append(sb, mst.Val, sep);
                }
            }
            string s; s = sb.ToString(); 
            if (s.IsOn()) { mt_To.Add(sTo[3], s, false); return mt_To; }
            return mt_To;
        }

        public void Rus2Us010(MarcTag mt)
        {
            // $a and $b become one $a "A (B)" appended to the end of the tag, and then the table
            // mapping runs.
            if (mt.GetSubTag('a').IsOn() && mt.GetSubTag('b').IsOn())
            {
                string sa = mt.GetAndRemove('a');
                string sb = mt.GetAndRemove('b');
                string s = string.Format("{0} ({1})", sa, sb);
                mt.Add('a', s);
            }
            TagParam = TagParam.Substring(1);
            TransferTag(mt);
        }

        // Заполнение тега 245 из тега 461
        public void Rus2Us461(MarcTag mt)
        {
            // Only for level "m": the embedded 200 $a, $v and $e go to 245 $a, $n and $b.
            if (RecFrom.BibLevel != "m") return;
            MarcTag mt2xx = mt.LinkTagToRec().GetTag("200");
            string s = mt2xx.GetSubTag("a");
            if (s.IsOn()) RecTo.SetSubTag("245a", s);
            s = mt2xx.GetSubTag("v");
            if (s.IsOn()) RecTo.SetSubTag("245n",s);
            s = mt2xx.GetSubTag("e");
            if (s.IsOn()) RecTo.SetSubTag("245b", s);
        }

        public void Rus2Us600(MarcTag mt)
        {
            // $a is glued with $b, or with $g when $g exists, using a blank, so "Smith" and "J."
            // give $a "Smith J."; then the mapping runs.
            if (mt.GetSubTag('g').IsEmpty())
            {
                GlueSubTags(mt, "ab", 'a', " ");
            }
            else
            {
                GlueSubTags(mt, "ag", 'a', " ");
            }
            TagParam = TagParam.Substring(1);
            TransferTag(mt);
        }

        public void Rus2Us246(MarcTag mt)
        {
            // Makes a new 246 $a whose second indicator is TagParam[3], counted with the leading
            // '!' still present. 510 to 516 delegate here, each with its own row; nothing is added
            // when $a is empty or TagParam is shorter than four characters.
            string a = mt.GetSubTag('a');
            if (tt.IsEmpty(a))
                return;
            if (TagParam.Length < 4)
                return;
            
            MarcTag mt2 = new MarcTag("246");
            mt2.Add('a', a, false);
            char ind1 = TagParam[3];
            mt2.Ind2 = ind1.ToString();
            RecTo.AddTag(mt2);
        }

        public void Rus2Us510(MarcTag mt)
        {
            Rus2Us246(mt);
        }
        public void Rus2Us512(MarcTag mt)
        {
            Rus2Us246(mt);
        }
        public void Rus2Us513(MarcTag mt)
        {
            Rus2Us246(mt);
        }
        public void Rus2Us514(MarcTag mt)
        {
            Rus2Us246(mt);
        }
        public void Rus2Us515(MarcTag mt)
        {
            Rus2Us246(mt);
        }
        public void Rus2Us516(MarcTag mt)
        {
            Rus2Us246(mt);
        }

        public void Rus2Us801(MarcTag mt)
        {
            // Inverse of Us2Rus040: everything goes into one 040. Second indicator 0 gives $a
            // (with $g as $e), 1 gives $c and 2 gives $d; higher values and a missing $b add
            // nothing.
            string sb = mt.GetSubTag('b');

            if (tt.IsEmpty(sb))
                return;

            char ind2 = mt.Ind2[0];
            if (ind2 > '2') return; // skip local description

            MarcTag mt040 = RecTo.GetOrAddTag("040");
            if (ind2 == '0')
            {
                mt040.Add('a', sb, false);
                string sg = mt.GetSubTag('g');
                if (!sg.IsEmpty())
                {
                    mt040.Add('e', sg, false);
                }
            }
            else if (ind2 == '1')
            {
                mt040.Add('c', sb, false);
            }
            else if (ind2 == '2')
            {
                mt040.Add('d', sb, false);
            }

            mt040.SortSubtags();
        }

        public void Rus2Us013(MarcTag mt)
        {
            Rus2Us013_016(mt, '2');
        }
        public void Rus2Us016(MarcTag mt)
        {
            Rus2Us013_016(mt, '0');
        }
        private void Rus2Us013_016(MarcTag mt, char ind1)
        {
            string from = "adbz";
            string to = "acdz";
            MarcTag mt2 = new MarcTag("024");
            mt2.Ind1 = ind1.ToString();
            for (int i = 0; i < from.Length; i++)
            {
                mt2.Add(to[i].ToString(), mt.GetSubTag(from[i]), true);
            }
            if (!mt2.IsEmpty())
                RecTo.AddTag(mt2);
        }

        #endregion // Rus2Us

        public void PostConvertAnalizer()
        {
            // Only the Russian direction adds anything. With no 801, a default one is made from
            // fixed text. When exactly one 801 exists and its second indicator is "0", a copy with
            // "1" is added.
            if (u2r)
            {
                List<MarcTag> lmt801 = RecTo.GetTags("801");
                if (lmt801.Count == 0)
                {
                    RecTo.Add(new MarcTag("801 0\naRU\nbDE\ngPSBO"));
                    lmt801 = RecTo.GetTags("801");
                }
                if (lmt801.Count == 1 && lmt801[0].Ind2 == "0")
                {
                    MarcTag mt2 = lmt801[0].Clone();
                    mt2.Ind2 = "1";
                    RecTo.Add(mt2);
                }
            }
            return;
        }
    }
}
