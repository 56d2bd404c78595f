/*
 * Holds one bibliographic record as an ordered list of MarcTag fields and converts it between the
 * internal item string (fields joined by \x1E, subfields by \x1F), MARCXML and ISO 2709-style
 * exchange text. Records are loaded by id from the DOC table, with DOCOFF as a fallback, and
 * parsed from the ITEM column. SaveRec fills the leader, 001 and 005 and sorts the fields before
 * writing them back. Editing methods address fields by a three-character tag code and subfields by
 * a four-character code such as "200a", and they raise the record's Modify flag, which IsModify,
 * SetModify and ResetModify combine with per-tag flags. A linked record is held inside one link
 * field: each "1" subfield opens an embedded field. ToLinkTag builds that layout and the Linked
 * methods read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace EvvoRix
{
    public class MarcRecord : List<MarcTag>
    {
        public const char dTag = '\x1E'; //разделитель полей
        public const string spTag = "\x1E"; //разделитель полей
        public const string spSubtag = "\x1F"; //разделитель подполей
        public const string spRec = "\x1D"; //разделитель записей
        /// <summary>
        /// The first three characters are the tag that InvToMarc builds for each inventory row.
        /// From index 4 on comes a comma-separated list of pairs: the first character of a pair is
        /// the subfield code and the rest is an INV column name. For example, "cT990t" puts column
        /// T990t into subfield c.
        /// </summary>
        public const string ParityMarcInvDefault = "993,cT990t,dT090h,eT090e,fT090f,gT090w,hT876c,iT876p,jT020d,kT020e,lT990n,mCNT,nREGDATE,oINVMODE,pCUSTOM1,qCUSTOM2,rCUSTOM3,sCUSTOM4,tCUSTOM5,uINT1,vDATE1,wSOURCE,xRFID,ySHELF";

        public int DocId { get; set; } //идентификатор документа(записи)

        public bool Modify { get; set; } //для отслеживания корректировки

        /// <summary>
        /// GetHighDocId reads this subfield to find the parent record. GetLowDocs searches it for
        /// this record's 001 to find the children.
        /// </summary>
        public static string BindTag //поле для привязывания вышестоящей/нижестоящей записи
        {
            get
            {
                return mf.URT("773w", "901w");
            }
        }

        /// <summary>
        /// Init sets this to "a". Set000 writes it into leader position 6 and DocToMarc writes it
        /// into the exchange leader, so it is expected to be one character.
        /// </summary>
        public string RecType { get; set; } // тип записи

        /// <summary>
        /// Init sets this to "m". It goes into leader position 7, and GetDocType falls back to it
        /// when 901t is empty.
        /// </summary>
        public string BibLevel { get; set; } //уровень записи

        public MarcRecord()
        {
            Init();
        }

        /// <summary>
        /// Parse runs after Init, so a leader in the string overrides the defaults "a" and "m".
        /// </summary>
        public MarcRecord(string str)
        {
            Init();
            Parse(str);
        }

        /// <summary>
        /// Copies the type, level and id, and clones each tag so that edits to the copy do not
        /// reach the source. The copy starts unmodified even if the source is modified.
        /// </summary>
        public MarcRecord(MarcRecord rec)
        {
            Init();
            RecType = rec.RecType;
            BibLevel = rec.BibLevel;
            DocId = rec.DocId;
            Modify = false;
            AddRange(rec.ConvertAll(x => x.Clone()));
        }

        /// <summary>
        /// Resets only the scalar properties; tags already in the list are kept.
        /// </summary>
        public void Init()
        {
            RecType = "a";
            BibLevel = "m";
            DocId = 0;
            Modify = false;
        }

        public MarcRecord Clone()
        {
            return new MarcRecord(this);
        }

        /// <summary>
        /// taglist is space-separated, and each entry is a tag code followed by optional subfield
        /// codes, for example "200ae 700". Entries shorter than three characters are dropped. Tags
        /// that are not listed are removed, and each kept tag is narrowed by the item holding the
        /// rest of its entry. Norm then drops tags left empty. The work is done on a clone, so this
        /// record is not changed.
        /// </summary>
        public MarcRecord Filter(string taglist) //отфильтровать
        {
            MarcRecord rec = Clone();
            var tags = tt.ToList(taglist, " ", false, false).FindAll(x => x.Length >= 3);
            var qrow = new QRow();
            qrow.AddRange(tags.ConvertAll(x => new QItem(x.Substring(0, 3), x.Substring(3), typeof(string).Name)));
            rec.RemoveAll(x => !qrow.IsExists(x.Code));
            rec.ForEach(mt => mt.FilterInternal(qrow[mt.Code]));
            rec.Norm();
            return rec;
        }

        /// <summary>
        /// Splits on the field separator, and each piece becomes one MarcTag. A trailing separator
        /// adds no empty tag, because the loop ends when p reaches len. A leading separator, or two
        /// separators in a row, yields a tag built from an empty string. An empty input adds
        /// nothing.
        /// </summary>
        public void Parse(string str)
        {
            int p0 = 0;
            int p = 0;
            // Tags are appended to any already present. The loaded state is then marked
            // unmodified.
            int len = str.Length;
            while (p < len)
            {
                p0 = str.IndexOf(dTag, p);
                if (p0 == -1)
                {
                    p0 = len;
                }
                Add(new MarcTag(str.Substring(p, p0 - p)));
                p = p0 + 1;
            }
            // Runs after all tags are added, because the leader tag 000 must already be in the
            // list.
            TypeFromLeader();
            ResetModify();
        }

        // RecType and BibLevel from leader[6] and [7] (tag 000), where they are set.
        void TypeFromLeader()
        {
            string MarcLeader = GetSubTag("0000");
            if (MarcLeader.Length > 7)
            {
                if (MarcLeader[6] != ' ') RecType = MarcLeader[6].ToString();
                if (MarcLeader[7] != ' ') BibLevel = MarcLeader[7].ToString();
            }
        }

        /// <summary>
        /// This is the inverse of Parse. It joins the tags with one separator between them and adds
        /// no leading or trailing separator, so Parse(Unparse()) rebuilds the same tag sequence.
        /// </summary>
        public string Unparse()
        {
            string str = "";
            foreach (MarcTag mtag in this)
            {
                if (str.Length > 0)
                    str += spTag;
                str += mtag.Unparse();
            }
            return str;
        }

        /// <summary>
        /// Only the first three characters of code are used, so "200a" finds tag 200. Only the
        /// first matching tag is returned. When nothing matches, a new detached MarcTag is returned
        /// instead of null, and callers test IsEmpty or IsNull on it.
        /// </summary>
        public MarcTag GetTag(string code)
        {
            if (code.Length > 3)
                code = code.Substring(0, 3);
            foreach (MarcTag mtag in this)
            {
                if (mtag.Code == code)
                    return mtag;
            }
            return new MarcTag();
        }

        /// <summary>
        /// codes is split into separate tag codes. Results follow record order, not the order of
        /// the codes, and a code listed twice returns its tags twice.
        /// </summary>
        public List<MarcTag> GetTags(string codes)
        {
            List<MarcTag> tagList = new List<MarcTag>();
            List<string> code = tt.ToList(codes, ", ", true, false);
            foreach (MarcTag mtag in this)
            {
                foreach (string s in code)
                {
                    if (mtag.Code == s)
                        tagList.Add(mtag);
                }
            }
            return tagList;
        }

        /// <summary>
        /// Codes shorter than four characters return "". The fifth and later characters are
        /// ignored. Only the first tag with the code is consulted.
        /// </summary>
        public string GetSubTag(string scode)
        {
            string s = "";
            if (scode.Length < 4)
                return s;
            else
            {
                MarcTag mtag = GetTag(tt.Left(scode, 3));
                if (!mtag.IsEmpty())
                {
                    s = mtag.GetSubTag(scode.Substring(3, 1));
                    return s;
                }
                else
                    return s;
            }
        }

        /// <summary>
        /// Same lookup as GetSubTag, but it returns the subfield object, or null when the code is
        /// too short or the tag is absent.
        /// </summary>
        public MarcSubtag GetMarcSubTag(string scode)
        {
            if (scode.Length < 4)
                return null;
            MarcTag mtag = GetTag(tt.Left(scode, 3));
            return !mtag.IsEmpty() ? mtag.GetMarcSubTag(scode.Substring(3, 1)) : null;
        }

        /// <summary>
        /// Writes into the first tag with the code, creating the tag when none exists. Modify is
        /// set even when the value is unchanged.
        /// </summary>
        public void SetSubTag(string stag, string val)
        {
            if (!MarcTag.IsSubtag(stag, false))
                return;
            GetOrAddTag(stag).SetSubTag(stag.Substring(3, 1), val);
            Modify = true;
        }

        /// <summary>
        /// Looks for the first tag with this code that actually contains the subfield, so an
        /// earlier tag without it is skipped. When the removal leaves the tag empty, the tag is
        /// removed. Modify on the record is set here only in that case, while IsModify also checks
        /// the tag's own flag.
        /// </summary>
        public MarcSubtag DeleteSubTag(string stag)
        {
            if (!MarcTag.IsSubtag(stag, false))
                return null;
            string code = stag.Substring(0, 3);
            string s = stag.Substring(3, 1);
            int i = FindIndex(x => x.Code == code && x.Find(y => y.Code == s) != null);
            if (i < 0)
                return null;
            MarcTag mtag = this[i];
            MarcSubtag msubtag = mtag.DeleteSubtag(s);
            if (mtag.Count == 0)
            {
                RemoveAt(i);
                Modify = true;
            }
            return msubtag;
        }

        /// <summary>
        /// Applies to every tag with the code. RemoveEmptyTags then drops the tags that were
        /// emptied and sets Modify for them.
        /// </summary>
        public void DeleteAllSubTags(string stag)
        {
            if (!MarcTag.IsSubtag(stag, false))
                return;
            foreach (MarcTag mtag in this)
            {
                if (mtag.Code == stag.Substring(0, 3))
                    mtag.Remove(stag[3].ToString(), true);
            }
            RemoveEmptyTags();
        }

        /// <summary>
        /// Only subfields whose value matches exactly are removed, and the return value is the
        /// count. Example: with 610a values "x", "y", "x" in one tag, calling ("610a", "x") returns
        /// 2 and leaves "y".
        /// </summary>
        public int DeleteAllSubTagsWithValue(string stag, string val)
        {
            int removed = 0;
            if (!MarcTag.IsSubtag(stag, false))
                return removed;
            List<MarcTag> tagList = GetTags(stag.Substring(0, 3));
            if (tagList.Count() == 0)
                return removed;
            string code = stag.Substring(3, 1);
            int i;
            foreach (MarcTag mtag in tagList)
            {
                // The loop runs backwards so that RemoveAt does not shift indices that have not
                // been visited yet.
                for (i = mtag.Count - 1; i >= 0; --i)
                {
                    MarcSubtag marcSubtag = mtag[i];
                    if (marcSubtag.Code == code && marcSubtag.Val == val)
                    {
                        mtag.RemoveAt(i);
                        Modify = true;
                        ++removed;
                    }
                }
            }
            RemoveEmptyTags();
            return removed;
        }

        /// <summary>
        /// Removes only the first tag with the code and returns it. It returns null for an invalid
        /// code or when no tag matches.
        /// </summary>
        public MarcTag DeleteTag(string code)
        {
            if (!MarcTag.IsTag(code, false))
                return null;
            int index = 0;
            while (index < Count)
            {
                MarcTag mtag = this[index];
                if (mtag.Code == code)
                {
                    RemoveAt(index);
                    Modify = true;
                    return mtag;
                }
                ++index;
            }
            return null;
        }

        /// <summary>
        /// An out-of-range index returns null and leaves the record and Modify untouched.
        /// </summary>
        public MarcTag DeleteTag(int idx)
        {
            if (idx < 0 || idx >= Count)
                return null;
            MarcTag mtag = this[idx];
            RemoveAt(idx);
            Modify = true;
            return mtag;
        }

        /// <summary>
        /// Removes every tag with the code. The loop runs from the end so the indices stay valid.
        /// </summary>
        public void DeleteTags(string code)
        {
            if (!MarcTag.IsTag(code, false))
                return;
            for (int index = Count - 1; index >= 0; --index)
            {
                if (this[index].Code == code)
                {
                    RemoveAt(index);
                    Modify = true;
                }
            }
        }

        /// <summary>
        /// stags holds codes such as "200a 700a", and each code must be at least three characters.
        /// The values come in record tag order, with each tag's values grouped by the order of the
        /// codes. The subfield part of a code is passed whole to MarcTag.GetSubTags.
        /// </summary>
        public List<string> GetAllSubTags(string stags)
        {
            List<string> values = new List<string>();
            List<string> codes = tt.ToList(stags, " ,", true, false);
            foreach (MarcTag mtag in this)
            {
                foreach (string stag in codes)
                {
                    if (mtag.Code == stag.Substring(0, 3))
                        values.AddRange(mtag.GetSubTags(stag.Substring(3), 0));
                }
            }
            return values;
        }

        /// <summary>
        /// The values are joined with sep and split on sep again, so a single value that contains
        /// sep comes back as several entries.
        /// </summary>
        public List<string> GetAllSubTags(string stags, string sep)
        {
            return tt.ToList(tt.ToStr(GetAllSubTags(stags), sep), sep, true, true);
        }

        /// <summary>
        /// Same traversal as GetAllSubTags, but it returns the subfield objects, so the caller can
        /// edit them in place.
        /// </summary>
        public List<MarcSubtag> GetMarcSubTags(string stags)
        {
            List<MarcSubtag> subtags = new List<MarcSubtag>();
            List<string> codes = tt.ToList(stags, " ,", true, false);
            foreach (MarcTag mtag in this)
            {
                foreach (string stag in codes)
                {
                    if (mtag.Code == stag.Substring(0, 3))
                        subtags.AddRange(mtag.GetMarcSubTags(stag.Substring(3)));
                }
            }
            return subtags;
        }

        public string GetSubTags(string stags, string sep)
        {
            return tt.ToStr(GetAllSubTags(stags), sep);
        }

        /// <summary>
        /// With bNewTag the value always goes into a new tag. Otherwise it goes into the first tag
        /// with the code, and a new tag is created only when the code is absent. The new tag is
        /// added to the list before its code is set.
        /// </summary>
        public void AddSubTag(string stag, string val, bool bNewTag)
        {
            if (!MarcTag.IsSubtag(stag, false))
                return;
            string code = stag.Substring(3, 1);
            var mtag = new MarcTag();
            if (!bNewTag)
                mtag = GetTag(stag.Substring(0, 3));
            if (mtag.IsNull())
            {
                Add(mtag);
                mtag.Code = stag;
            }
            mtag.Add(code, val, false);
            Modify = true;
        }

        /// <summary>
        /// Renames every tag with the old code, not just the first. Both codes must pass IsTag, or
        /// nothing happens.
        /// </summary>
        public void RenameTag(string tagOld, string tagNew)
        {
            if (!MarcTag.IsTag(tagOld, false) || !MarcTag.IsTag(tagNew, false))
                return;
            foreach (MarcTag mtag in this)
            {
                if (mtag.Code == tagOld)
                {
                    mtag.Code = tagNew;
                    Modify = true;
                }
            }
        }

        /// <summary>
        /// Modify is raised only when at least one tag reports that trimming changed it.
        /// </summary>
        public void Trim()
        {
            foreach (MarcTag marcTag in this)
            {
                if (marcTag.Trim())
                    Modify = true;
            }
        }

        /// <summary>
        /// Each tag with the code becomes its own embedded record, in record order.
        /// </summary>
        public List<MarcRecord> LinkTagsToRecList(string tag)
        {
            var mtags = FindAll(x => x.Code == tag);
            var recs = new List<MarcRecord>();
            foreach (MarcTag mtag in mtags)
            {
                recs.Add(mtag.LinkTagToRec());
            }
            return recs;
        }

        /// <summary>
        /// Uses the first tag with the code. When it is absent, an empty record is returned, so
        /// chained GetSubTag calls yield "" instead of failing.
        /// </summary>
        public MarcRecord LinkTagToRec(string tag)
        {
            MarcTag mtag = GetTag(tag);
            return !mtag.IsEmpty() ? mtag.LinkTagToRec() : new MarcRecord();
        }

        /// <summary>
        /// ltag must be exactly seven characters: the link tag followed by a subfield code. For
        /// example, "461200a" reads 200a from the record embedded in the first 461 tag. Any other
        /// length returns "".
        /// </summary>
        public string GetSubTagEx(string ltag)
        {
            return ltag.Length != 7 ? "" : LinkTagToRec(ltag.Substring(0, 3)).GetSubTag(ltag.Substring(3));
        }

        /// <summary>
        /// Tag 000 becomes leader and other 00x tags become controlfield, both taking the value of
        /// subfield 0. Every other tag becomes a datafield with its indicators and subfields. The
        /// output has no XML declaration or namespace, and WrapXml adds these. Any exception is
        /// logged and turns into "".
        /// </summary>
        public string ToXml()
        {
            try
            {
                XmlWriterSettings writerSettings = new XmlWriterSettings();
                writerSettings.Indent = true;
                writerSettings.IndentChars = "    ";
                writerSettings.NewLineChars = "\n";
                writerSettings.OmitXmlDeclaration = true;
                StringBuilder stringBuilder = new StringBuilder();
                XmlWriter xmlWriter = XmlWriter.Create(stringBuilder, writerSettings);
                xmlWriter.WriteStartElement("record");
                foreach (MarcTag mtag in this)
                {
                    if (mtag.Code == "000")
                    {
                        xmlWriter.WriteElementString("leader", mtag.GetSubTag("0"));
                    }
                    else if (mtag.Code.Substring(0, 2) == "00")
                    {
                        xmlWriter.WriteStartElement("controlfield");
                        xmlWriter.WriteAttributeString("tag", mtag.Code);
                        xmlWriter.WriteValue(mtag.GetSubTag("0"));
                        xmlWriter.WriteEndElement();
                    }
                    else
                    {
                        xmlWriter.WriteStartElement("datafield");
                        xmlWriter.WriteAttributeString("tag", mtag.Code);
                        xmlWriter.WriteAttributeString("ind1", mtag.Ind1);
                        xmlWriter.WriteAttributeString("ind2", mtag.Ind2);
                        foreach (MarcSubtag marcSubtag in mtag)
                        {
                            xmlWriter.WriteStartElement("subfield");
                            xmlWriter.WriteAttributeString("code", marcSubtag.Code);
                            xmlWriter.WriteValue(marcSubtag.Val);
                            xmlWriter.WriteEndElement();
                        }
                        xmlWriter.WriteEndElement();
                    }
                }
                xmlWriter.WriteEndElement();
                xmlWriter.Flush();
                xmlWriter.Close();
                return stringBuilder.ToString();
            }
            catch (Exception ex)
            {
                tt.Logout(ex.Message, "MarcRecord.ToXml", "", "");
                return "";
            }
        }

        /// <summary>
        /// List.Sort is not stable, so each tag first stores its current position in SortIndex.
        /// That position breaks ties, and tags with the same code keep their relative order. Codes
        /// compare as strings, so "000" and "001" sort before "100".
        /// </summary>
        public void SortTags()
        {
            for (int i = 0; i < Count; i++)
                this[i].SortIndex = i;
            Sort((mt1, mt2) =>
            {
                var c = mt1.Code.CompareTo(mt2.Code);
                return c != 0 ? c : mt1.SortIndex.CompareTo(mt2.SortIndex);
            });
        }

        /// <summary>
        /// Wraps one or more ToXml results in a MARCXML slim collection with a UTF-8 declaration.
        /// XmlToMarc strips this namespace again when reading.
        /// </summary>
        public static string WrapXml(string xmlRecord)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<collection xmlns=\"http://www.loc.gov/MARC21/slim\">\r\n" + xmlRecord + "\r\n</collection>\r\n";
        }

        /// <summary>
        /// Tries the DOC table first and falls back to DOCOFF only when that yields no tags.
        /// </summary>
        public static MarcRecord LoadEx(int docId)
        {
            MarcRecord marcRecord = MarcRecord.Load(docId);
            if (marcRecord.IsEmpty())
                marcRecord = MarcRecord.LoadOff(docId);
            return marcRecord;
        }

        /// <summary>
        /// An id with no DOC row gives an empty record with DocId 0.
        /// </summary>
        public static MarcRecord Load(int docId)
        {
            MarcRecord rec = new MarcRecord();
            QRow qrow = LoadQRow(docId);
            if (!qrow.IsEmpty())
                rec = Load(qrow);
            return rec;
        }

        /// <summary>
        /// A row with no positive DOC_ID gives an empty record. When the row's ITEM is off, the row
        /// is fetched again from DOC by id, which lets callers pass rows from queries without ITEM.
        /// RecType and BibLevel come from the row, but Parse then overrides them with leader
        /// positions 6 and 7 when those are not blank.
        /// </summary>
        public static MarcRecord Load(QRow qrow)
        {
            MarcRecord rec = new MarcRecord();
            int docId = qrow.AsInt("DOC_ID");
            if (docId <= 0)
                return rec;
            string doc_item = qrow.AsString("ITEM");
            if (tt.IsOff(doc_item))
            {
                qrow = LoadQRow(docId);
                doc_item = qrow.AsString("ITEM");
                if (tt.IsOff(doc_item))
                    return rec;
            }
            rec.DocId = docId;
            rec.RecType = qrow.AsString("RECTYPE");
            rec.BibLevel = qrow.AsString("BIBLEVEL");
            rec.Parse(doc_item);
            return rec;
        }

        static QRow LoadQRow(int docId)
        {
            string sql = string.Format("SELECT DOC_ID,RECTYPE,BIBLEVEL,ITEM FROM DOC WHERE DOC_ID={0}", docId);
            return QRow.Load(sql);
        }

        /// <summary>
        /// Returns an empty record when DOCOFF has no row. If the DOCOFF row's ITEM is off,
        /// Load(QRow) re-reads from DOC.
        /// </summary>
        public static MarcRecord LoadOff(int docId)
        {
            MarcRecord rec = new MarcRecord();
            QRow qrow = QRow.Load("SELECT DOC_ID,RECTYPE,BIBLEVEL,ITEM FROM DOCOFF WHERE DOC_ID={0}", docId);
            if (!qrow.IsEmpty())
                rec = Load(qrow);
            return rec;
        }

        /// <summary>
        /// Finds the document through the INV row with this inventory id.
        /// </summary>
        public static MarcRecord LoadByInvId(int invId)
        {
            return Load(QRow.Load("SELECT d.* FROM DOC d JOIN INV i ON d.DOC_ID=i.DOC_ID WHERE i.INV_ID={0}", invId));
        }

        /// <summary>
        /// light selects the Biblio light form. Otherwise full and bold control the HTML output,
        /// which uses &lt;b&gt; for emphasis and &lt;br&gt; between parts.
        /// </summary>
        public string GetBiblio(bool light = false, bool full = true, bool bold = true)
        {
            Biblio b = new Biblio(this);
            return light ? b.GetBiblioLight() : b.GetBiblio(full, bold, "<b>", "</b>", "<br>");
        }

        public string GetBiblioBrief(bool bold = true)
        {
            Biblio b = new Biblio(this);
            return b.GetBiblio(false, bold, "<b>", "</b>", "<br>");
        }

        /// <summary>
        /// The first author is prefixed with ". ", and ".." is then collapsed so that an author
        /// ending in a period does not double it. For example, "Author A." and "Title" give "Author
        /// A. Title".
        /// </summary>
        public string GetBiblioShort()
        {
            var auths = GetAuthList(false);
            var title = GetDocTitle();
            if (auths.Count > 0)
                title = (auths[0] + ". " + title).Replace("..", ".");
            return title;
        }

        public string GetBiblioFull(bool bold = true)
        {
            Biblio b = new Biblio(this);
            return b.GetBiblio(true, bold, "<b>", "</b>", "<br>");
        }

        /// <summary>
        /// Returns "" when the id has no DOC row; unlike LoadEx, there is no DOCOFF fallback.
        /// </summary>
        public static string Biblio(int docId, bool light = false)
        {
            MarcRecord rec = Load(docId);
            return rec.IsEmpty() ? "" : rec.GetBiblio(light);
        }

        /// <summary>
        /// MarcTag.GetSubTagCode must produce seven characters, such as "461200a": link tag 461,
        /// then subfield 200a of each embedded record. Every 461 tag is read, so the results cover
        /// all linked records in order.
        /// </summary>
        public List<string> GetAllLinkedSubTags(string LinkedSubTag) // связанное поле - анализируемые подполя
        {
            List<string> strs = new List<string>();
            string stag = MarcTag.GetSubTagCode(LinkedSubTag, true);
            if (stag.Length != 7)
                return strs;
            string code = tt.Left(stag, 3);
            string sstags = stag.Substring(3);
            foreach (MarcTag mtag in GetTags(code))
            {
                var linkTagToRec = mtag.LinkTagToRec();
                List<string> subTags = linkTagToRec.GetAllSubTags(sstags);
                strs.AddRange(subTags);
            }
            return strs;
        }

        /// <summary>
        /// Reads the link layout directly, without building records. A "1" subfield opens an
        /// embedded field whose code is its first three characters, and the following subfields
        /// belong to that field until the next "1". For "461200a", only subfields a that follow a
        /// "1" starting with 200 are collected. The returned objects are the ones inside this
        /// record.
        /// </summary>
        public List<MarcSubtag> GetAllLinkedMarcSubTags(string LinkedSubTag) // связанное поле - анализируемые подполя
        {
            var msubs = new List<MarcSubtag>();
            if (!MarcTag.IsLinkSubTag(LinkedSubTag))
                return msubs;
            var code = LinkedSubTag.Substring(0, 3);
            var ltag = LinkedSubTag.Substring(3, 3);
            var sstag = LinkedSubTag.Substring(6, 1);
            foreach (var mtag in GetTags(code))
            {
                var mlinks = false;
                foreach (var msub in mtag)
                {
                    if (msub.Code == "1")
                        mlinks = tt.Left(msub.Val, 3) == ltag;
                    else if (mlinks && msub.Code == sstag)
                        msubs.Add(msub);
                }
            }
            return msubs;
        }

        /// <summary>
        /// A missing parent gives an empty record rather than null.
        /// </summary>
        public MarcRecord GetHighDoc()
        {
            int i = GetHighDocId();
            return i <= 0 ? new MarcRecord() : Load(i);
        }

        /// <summary>
        /// Returns -1 when this record has no bind value. Otherwise the parent is the document
        /// whose 001 equals that value.
        /// </summary>
        public int GetHighDocId()
        {
            string s = GetSubTag(MarcRecord.BindTag);
            return tt.IsEmpty(s) ? -1 : EvvoRix.GetDocIdBySubtag("0010", s);
        }

        public bool IsEmpty()
        {
            return Count == 0;
        }

        /// <summary>
        /// Returns nothing when this record has no 001. Otherwise it loads every document whose
        /// bind subfield equals this record's 001, skipping ids whose DOC row is gone.
        /// </summary>
        public List<MarcRecord> GetLowDocs()
        {
            List<MarcRecord> docs = new List<MarcRecord>();
            string s = GetSubTag("0010");
            if (tt.IsEmpty(s))
                return docs;
            foreach (int docId in EvvoRix.GetDocIdsBySubtag(MarcRecord.BindTag, s))
            {
                MarcRecord rec = Load(docId);
                if (!rec.IsEmpty())
                    docs.Add(rec);
            }
            return docs;
        }

        /// <summary>
        /// Appends even when a tag with the same code exists; SetTag is the replacing variant.
        /// </summary>
        public void AddTag(MarcTag mt)
        {
            Modify = true;
            Add(mt);
        }

        /// <summary>
        /// Replaces the first tag with the same code in place, or appends when none exists. Either
        /// way it returns the tag's index.
        /// </summary>
        public int SetTag(MarcTag mt)
        {
            int i = FindIndex(x => x.Code == mt.Code);
            if (i >= 0)
                this[i] = mt;
            else
            {
                AddTag(mt);
                i = Count - 1;
            }
            return i;
        }

        /// <summary>
        /// subtags holds one subfield per line, and each line is parsed by the MarcSubtag
        /// constructor. The tag is appended even if the code already exists.
        /// </summary>
        public MarcTag AddTag(string tag, string subtags)
        {
            if (!MarcTag.IsTag(tag, false))
                return null;
            MarcTag mtag = new MarcTag(tag);
            foreach (string s in tt.ToList(subtags, "\n", false, false))
                mtag.Add(new MarcSubtag(s));
            Add(mtag);
            return mtag;
        }

        /// <summary>
        /// tags holds one field per \r-separated line. The first five characters are the tag code
        /// and two indicators, and the rest goes to AddTag. Lines of five characters or fewer are
        /// skipped.
        /// </summary>
        public void AddTags(string tags)
        {
            foreach (string stag in tt.ToList(tags, "\r", false, false))
            {
                if (stag.Length > 5)
                    AddTag(stag.Substring(0, 5), stag.Substring(5));
            }
        }

        /// <summary>
        /// An existing 001 is kept. Otherwise the configured pattern, "[N]" by default, has [N]
        /// replaced by a new GUID in 32-digit "N" format.
        /// </summary>
        public void Set001()
        {
            if (!GetTag("001").IsEmpty())
                return;
            SetSubTag("0010", tt.GetProp("BiblioParams.PatternForTag001", "[N]", -1).Replace("[N]", Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// A missing leader, or one that is not 24 characters long, is replaced by a fixed default.
        /// Positions 6 and 7 are then overwritten with RecType and BibLevel. Example: "00000nam
        /// 2200217   4500" with RecType "a" and BibLevel "s" becomes "00000nas  2200217   4500".
        /// </summary>
        public void Set000()
        {
            MarcTag tag = GetTag("000");
            if (tag.IsEmpty() || tag.GetSubTag("0").Length != 24)
            {
                SetSubTag("0000", "00000nam  2200217   4500");
                tag = GetTag("000");
            }
            MarcSubtag msubtag = tag.GetMarcSubTag('0');
            msubtag.Val = msubtag.Val.Substring(0, 6) + RecType + BibLevel + msubtag.Val.Substring(8);
        }

        /// <summary>
        /// Order matters. The leader, 001 and 005 are filled first, then empty tags are dropped,
        /// then the tags are sorted so the stored ITEM is ordered by code. DocId 0 means a new row,
        /// and the insert assigns the id.
        /// </summary>
        public bool SaveRec()
        {
            Set000();
            Set001();
            SetSubTag("0050", tt.GetMarcDate());
            RemoveEmptyTags();
            SortTags();
            return DocId == 0 ? InsertRec() : UpdateRec();
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal. Null becomes "".
        /// </summary>
        static string SqlStr(string s)
        {
            return s == null ? "" : s.Replace("'", "''");
        }

        /// <summary>
        /// DocId is taken from the counter before the insert and stays set on the record. ITEM is
        /// sent as a parameter, while RECTYPE and BIBLEVEL are quoted into the SQL text.
        /// </summary>
        public bool InsertRec()
        {
            DocId = MarcRecord.GetNewDocId();
            string item = Unparse();
            string sql = string.Format("INSERT INTO DOC (DOC_ID,RECTYPE,BIBLEVEL,ITEM) VALUES({0},'{1}','{2}',@item)", DocId, SqlStr(RecType), SqlStr(BibLevel));
            return db.conn.ExecWithParam(sql, new System.Data.SqlClient.SqlParameter("@item", item)) > 0;
        }

        public bool UpdateRec()
        {
            string item = Unparse();
            string sql = string.Format("UPDATE DOC SET RECTYPE='{1}',BIBLEVEL='{2}',ITEM=@item WHERE DOC_ID={0}", DocId, SqlStr(RecType), SqlStr(BibLevel));
            return db.conn.ExecWithParam(sql, new System.Data.SqlClient.SqlParameter("@item", item)) > 0;
        }

        public static int GetNewDocId()
        {
            return db.conn.GetInt("declare @docId as int update DBRES set @docId=IRES=IRES+1 WHERE NAME='DOC_ID' select @docId AS DOC_ID") - 1;
        }

        /// <summary>
        /// Keywords are split on commas and semicolons. All of them go into the first keyword tag,
        /// or a new one, under the subfield letter that is the fourth character of mf.TagKeyWords,
        /// and the subfields are then sorted.
        /// </summary>
        public void AddKeyWords(string keyWords)
        {
            List<string> words = tt.ToList(keyWords, ",;", true, true);
            if (words.Count == 0)
                return;
            string stag = mf.TagKeyWords;
            MarcTag mtag = GetOrAddTag(stag);
            foreach (string val in words)
                mtag.Add(stag.Substring(3, 1), val, false);
            mtag.SortSubtags();
        }

        /// <summary>
        /// Each name gets its own new tag, so repeated calls add more tags instead of merging.
        /// </summary>
        public void AddAuthors(string authors)
        {
            List<string> names = tt.ToList(authors, ",;", true, true);
            if (names.Count == 0)
                return;
            string stag = mf.URT("700a", "701a");
            foreach (string name in names)
            {
                MarcTag marcTag = new MarcTag(tt.Left(stag, 3));
                marcTag.Add(stag.Substring(3, 1), name, false);
                Add(marcTag);
            }
        }

        /// <summary>
        /// The detached tag returned by GetTag for a missing code is given the code and attached,
        /// so the caller always receives a tag that belongs to this record.
        /// </summary>
        public MarcTag GetOrAddTag(string code)
        {
            MarcTag tag = GetTag(code);
            if (tag.IsNull())
            {
                tag.Code = code;
                AddTag(tag);
            }
            return tag;
        }

        /// <summary>
        /// The leader is built in place of tag 000, which is skipped. For control fields, the first
        /// seven characters, which are the code, indicators, subfield separator and "0", are
        /// dropped. For data fields only the code is dropped. Each field gets its terminator, and a
        /// 12-character directory entry (code, 4-digit length, 5-digit offset) is written. Lengths
        /// count characters; ToUTF8 converts them to bytes. With bInv, the inventory tags are added
        /// to this record itself.
        /// </summary>
        public string DocToMarc(bool bInv)
        {
            if (bInv)
                InvToMarc();
            List<string> tags = tt.ToList(Unparse(), spTag, false, false);
            StringBuilder directory = new StringBuilder();
            StringBuilder fields = new StringBuilder();
            int offset = 0;
            foreach (string tag in tags)
            {
                string code = tag.Substring(0, 3);
                if (code != "000")
                {
                    int startIndex = MarcTag.IsControlTag(tag, false) ? 7 : 3;
                    string field = tag.Substring(startIndex) + spTag;
                    directory.AppendFormat("{0}{1:D4}{2:D5}", code, field.Length, offset);
                    offset += field.Length;
                    fields.Append(field);
                }
            }
            fields.Append(spRec);
            directory.Append(spTag);
            // The leader is built as a 5-digit total length, "n", type and level, "  22", a
            // 5-digit base address (24 plus the directory including its terminator), "   450",
            // then "0" or a space: 24 characters in all. A total of 100000 characters or more
            // prints six digits, so the check below logs it.
            string marc = string.Format("{0:D5}n{1}{2}  22{3:D5}   450", 24 + directory.Length + fields.Length, RecType, BibLevel, 24 + directory.Length) + (mf.MARC21 ? "0" : " ") + directory + fields;
            if (tt.ToInt(marc.Substring(0, 5), 0) != marc.Length)
                tt.Logout("Wrong MARC format!", "MarcRecord.DocToMarc", "", "");
            return marc;
        }

        /// <summary>
        /// An invalid or off configuration falls back to ParityMarcInvDefault. The parity is
        /// checked before the DocId test, and a record without a positive DocId gets no tags. Each
        /// INV row of the document becomes one new tag, with one subfield per column whose value is
        /// on.
        /// </summary>
        public void InvToMarc()
        {
            string parity = tt.GetProp("MarcFormat.ParityMarcInv", "", -1);
            if (tt.IsOff(parity))
                parity = ParityMarcInvDefault;
            string tag = parity.Substring(0, 3);
            if (!tt.IsNumber(tag))
            {
                parity = ParityMarcInvDefault;
                tag = parity.Substring(0, 3);
                tt.Logout("Неверный формат параметра MarcFormat.ParityMarcInv. Используется значение по умолчанию!", "", "", "");
            }
            List<string> pairs = tt.ToList(parity.Substring(4), ",", true, true);
            if (DocId <= 0)
                return;
            QData qdata = QData.Load("SELECT * FROM INV WHERE DOC_ID={0}", DocId);
            foreach (QRow qrow in qdata)
            {
                MarcTag marcTag = new MarcTag(tag);
                foreach (string pair in pairs)
                {
                    string column = pair.Substring(1);
                    string code = pair.Substring(0, 1);
                    string val = tt.StringOf(qrow.AsObject(column));
                    if (tt.IsOn(val))
                        marcTag.Add(code, val, false);
                }
                AddTag(marcTag);
            }
        }

        /// <summary>
        /// The inverse of DocToMarc. A fixed 24-character leader is built that takes only leader
        /// positions 6 and 7 from the input. Directory entries are read from position 24 up to the
        /// directory terminator, at base address minus one. Each field is taken from base address
        /// plus offset, dropping its terminator. Control fields get "  " and subfield 0 so that
        /// they parse like internal control tags. On malformed input the error is logged and the
        /// partial item built so far is returned.
        /// </summary>
        public static string MarcToDocItem(string marcDoc)
        {
            StringBuilder item = new StringBuilder();
            try
            {
                item.AppendFormat("000  {0}0     n{1}  2200217   4500", spSubtag, marcDoc.Substring(6, 2));
                int entry = 24;
                int directoryEnd = tt.ToInt(marcDoc.Substring(12, 5), 0) - 1;
                int fieldCount = (directoryEnd - entry) / 12;
                for (int index = 0; index < fieldCount; ++index)
                {
                    int length = tt.ToInt(marcDoc.Substring(entry + 3, 4), 0);
                    int start = tt.ToInt(marcDoc.Substring(entry + 7, 5), 0);
                    item.Append(spTag);
                    string code = marcDoc.Substring(entry, 3);
                    item.Append(code);
                    if (MarcTag.IsControlTag(code, false))
                        item.Append("  ").Append(spSubtag).Append("0");
                    item.Append(marcDoc.Substring(start + directoryEnd + 1, length - 1));
                    entry += 12;
                }
                return item.ToString();
            }
            catch (Exception ex)
            {
                tt.Logout(string.Format("Обнаружена некорректная запись при загрузке документов! {0}", ex.Message), "", "", "");
                return item.ToString();
            }
        }

        /// <summary>
        /// Rewrites only the leader length and the directory, using UTF-8 byte counts, so the
        /// record can be written as UTF-8 bytes. The data part is copied unchanged. The base
        /// address stays as it is, because the directory is ASCII and its character and byte
        /// lengths agree. The record length adds 2 for the directory and record terminators.
        /// </summary>
        public static string ToUTF8(string marcDoc)
        {
            StringBuilder directory = new StringBuilder();
            int entry = 24;
            int directoryEnd = tt.ToInt(marcDoc.Substring(12, 5), 0) - 1;
            int fieldCount = (directoryEnd - entry) / 12;
            int offset = 0;
            for (int i = 0; i < fieldCount; ++i)
            {
                int length = tt.ToInt(marcDoc.Substring(entry + 3, 4), 0);
                int start = tt.ToInt(marcDoc.Substring(entry + 7, 5), 0);
                string code = marcDoc.Substring(entry, 3);
                string field = marcDoc.Substring(start + directoryEnd, length);
                int byteCount = Encoding.UTF8.GetByteCount(field);
                directory.AppendFormat("{0}{1:D4}{2:D5}", code, byteCount, offset);
                offset += byteCount;
                entry += 12;
            }
            int recordLength = offset + 24 + fieldCount * 12 + 2;
            string leader = recordLength.ToString("D5") + marcDoc.Substring(5, 19);
            return string.Format("{0}{1}{2}", leader, directory, marcDoc.Substring(24 + fieldCount * 12));
        }

        /// <summary>
        /// Expects text decoded from UTF-8, whose directory still holds byte lengths. It rebuilds
        /// the lengths and offsets in characters by scanning for field terminators in the data.
        /// Input shorter than 24 characters, or not ending in the record terminator, is returned
        /// unchanged. A missing final field terminator is inserted, which adds one to the length.
        /// When a field terminator cannot be found, the text is returned without a rebuilt
        /// directory.
        /// </summary>
        public static string FromUTF8(string marcDoc)
        {
            int recordLength = marcDoc.Length;
            if (recordLength < 24 || marcDoc[recordLength - 1] != spRec[0])
                return marcDoc;
            if (marcDoc[recordLength - 2] != dTag)
            {
                marcDoc = marcDoc.Substring(0, recordLength - 1) + spTag + spRec;
                ++recordLength;
            }
            StringBuilder directory = new StringBuilder();
            int entry = 24;
            int baseAddress = tt.ToInt(marcDoc.Substring(12, 5), 0);
            string data = marcDoc.Substring(baseAddress);
            int fieldCount = (baseAddress - entry - 1) / 12;
            int fieldEnd = 0;
            for (int index = 0; index < fieldCount; ++index)
            {
                int fieldStart = fieldEnd;
                fieldEnd = data.IndexOf(dTag, fieldEnd) + 1;
                if (fieldEnd == 0)
                    return marcDoc;
                string code = marcDoc.Substring(entry, 3);
                directory.AppendFormat("{0}{1:D4}{2:D5}", code, fieldEnd - fieldStart, fieldStart);
                entry += 12;
            }
            string leader = recordLength.ToString("D5") + marcDoc.Substring(5, 19);
            string marc = string.Format("{0}{1}{2}", leader, directory, marcDoc.Substring(24 + fieldCount * 12));
            if (marc.Length != recordLength)
                tt.Logout("Wrong Doc Length", "MarcRecord.FromUtf8", "", "");
            return marc;
        }

        /// <summary>
        /// The record counts as modified when its own flag is set or any tag reports a change.
        /// </summary>
        public bool IsModify()
        {
            return Modify || Find(x => x.IsModify()) != null;
        }

        /// <summary>
        /// Only raises the flag, based on the tags' modify fields. It never clears it.
        /// </summary>
        public void SetModify()
        {
            if (Modify)
                return;
            Modify = FindIndex(x => x.modify) >= 0;
        }

        /// <summary>
        /// Clears the flag on the record and on every tag. Parse calls it so that freshly loaded
        /// data counts as unchanged.
        /// </summary>
        public void ResetModify() //сброс признака корректировки
        {
            Modify = false;
            foreach (MarcTag tag in this)
            {
                tag.ResetModify();
            }
        }

        /// <summary>
        /// SetModify afterwards carries tag-level changes up to the record flag.
        /// </summary>
        public void RemoveEmptySubtags()
        {
            ForEach(x => x.RemoveEmptySubtags());
            SetModify();
        }

        /// <summary>
        /// Iterates backwards so that removal does not skip the next tag.
        /// </summary>
        public void RemoveEmptyTags()
        {
            for (int index = Count - 1; index >= 0; --index)
            {
                if (this[index].Count == 0)
                {
                    RemoveAt(index);
                    Modify = true;
                }
            }
        }

        /// <summary>
        /// Subfield 901t takes priority, and BibLevel is used only when it is null or empty.
        /// </summary>
        public string GetDocType()
        {
            string type = GetSubTag("901t");
            if (string.IsNullOrEmpty(type))
                type = BibLevel;
            return type;
        }

        /// <summary>
        /// Maps the type from GetDocType to a Russian display label. Codes c, e and y share one
        /// label, and unknown codes give the generic label at the end.
        /// </summary>
        public string GetDocTypeName()
        {
            string docType = GetDocType();
            if (docType == "m") return "Книга";
            if (docType == "n") return "Отдельный том";
            if (docType == "v") return "Многотомник";
            if (docType == "a")
            {
                string s = "Статья";
                if (mf.MARC21) s = tt.Append(s, "(мон.)", " ");
                return s;
            }
            if (docType == "b") return "Статья из журнала";
            if (docType == "d") return "Диссертация";
            if ("cey".IndexOf(docType) >= 0) return "Сост. часть";
            if (docType == "p") return "Патенты, ГОСТы";
            if (docType == "s") return "Номер журнала";
            if (docType == "u") return "Журнал";
            if (docType == "x") return "Подборка";
            return "Документ";
        }

        /// <summary>
        /// tag is the link code plus indicators, for example four or five characters. Each control
        /// field becomes a "1" subfield holding its code and first value. Each data field becomes a
        /// "1" subfield holding its code and indicators, followed by copies of its subfields.
        /// GetAllLinkedMarcSubTags and LinkTagToRec read this layout back.
        /// </summary>
        public MarcTag ToLinkTag(string tag)
        {
            MarcTag marcTag = new MarcTag(tag);
            marcTag.Inds = tag.Substring(3);
            foreach (MarcTag mtag in this)
            {
                if (MarcTag.IsControlTag(mtag.Code, false))
                {
                    marcTag.Add("1", mtag.Code + mtag[0].Val, false);
                }
                else
                {
                    marcTag.Add("1", mtag.Code + mtag.Inds, false);
                    foreach (MarcSubtag subtag in mtag)
                    {
                        marcTag.Add(subtag);
                    }
                }
            }
            return marcTag;
        }

        /// <summary>
        /// Tags left empty after normalizing are removed, iterating from the end. Modify is not
        /// changed here.
        /// </summary>
        public void Norm()
        {
            for (int i = Count - 1; i >= 0; --i)
            {
                this[i].Norm();
                if (this[i].IsEmpty())
                    RemoveAt(i);
            }
        }

        /// <summary>
        /// With bSmart and 901t equal to "s" or "n", the title is built from the linked host: for
        /// RUSMARC from 461's 200a and 200v, and otherwise from 245 and 773, loading the parent
        /// record when 773t is empty. When that yields nothing, the mf.TagTitle values joined by ";
        /// " are used. The first author is put in front and ".." is collapsed.
        /// </summary>
        public string GetTitle(bool bSmart = true)
        {
            string title = "";
            Biblio b = new Biblio(this);
            string author = b.GetFirstAuthor(false, false);
            if (bSmart)
            {
                var type = GetSubTag("901t");
                if (mf.RUSMARC)
                {
                    if (type == "s")
                        title = tt.Append(tt.ToStr(GetAllLinkedSubTags("461200a"), ". "), GetSubTag("200a"), " ");
                    else if (type == "n")
                    {
                        var h = tt.ToStr(GetAllLinkedSubTags("461200a"), ". ");
                        var v = tt.ToStr(GetAllLinkedSubTags("461200v"), ". ");
                        var t = GetSubTags("200a", ". ");
                        title = tt.Append(tt.Append(h, t, ". "), v, ". ");
                    }
                }
                else
                {
                    if (type == "s")
                        title = tt.MT(GetSubTag("245a"), GetSubTag("245n"), " ");
                    else if (type == "n")
                    {
                        var inc = GetSubTag("773t");
                        if (tt.IsEmpty(inc))
                        {
                            var host = GetHighDoc();
                            if (!host.IsEmpty()) inc = host.GetSubTag("245a");
                        }
                        var t = GetSubTag("245a");
                        if (tt.IsEmpty(t)) t = GetSubTags("245p", ". ");
                        var v = GetSubTag("245n");
                        if (tt.IsEmpty(v)) v = GetSubTags("773g", ". ");
                        title = tt.Append(tt.Append(inc, t, ". "), v, ". ");
                    }
                }
            }
            if (tt.IsOff(title))
                title = GetSubTags(mf.TagTitle, "; ");
            return tt.MT(author, title, ". ").Replace("..", ".");
        }

        /// <summary>
        /// For volumes, the host title and volume come first, and the record's own title is added
        /// after ": " only when it differs from the volume designation, which avoids printing the
        /// same text twice. Other types use the record's own title fields.
        /// </summary>
        public string GetDocTitle()
        {
            string title = "";
            string type = GetDocType();
            if (mf.MARC21)
            {
                string t = GetSubTag("245a");
                if (type == "n")
                {
                    var i = GetSubTag("773t");
                    var h = GetSubTag("773g");
                    if (tt.Equ(h, t))
                        title = tt.Append(i, h, ". ");
                    else
                        title = tt.Append(tt.Append(i, h, ". "), t, ": ");
                }
                else if (type == "s")
                    title = tt.Append(tt.Append(t, GetSubTag("260c"), ". "), GetSubTag("245n"), ". ");
                else
                    title = tt.Append(tt.Append(t, GetSubTag("245n"), ". "), GetSubTag("245p"), ": ");
            }
            else
            {
                var sub = GetSubTag("200a");
                var t = GetSubTag("210d");
                var linkToRec = LinkTagToRec("461");
                var p200a = linkToRec.GetSubTag("200a");
                var p200v = linkToRec.GetSubTag("200v");
                if (type == "n")
                {
                    if (tt.Equ(sub, p200v))
                        title = tt.Append(p200a, p200v, ". ");
                    else
                        title = tt.Append(tt.Append(p200a, p200v, ". "), sub, ": ");
                }
                else if (type == "s")
                {
                    title = tt.Append(tt.Append(p200a, t, ". "), p200v, ". ");
                    if (!tt.Equ(sub, p200v))
                        title = tt.Append(title, sub, ": ");
                }
                else
                    title = sub;
            }
            return title;
        }

        /// <summary>
        /// The primary field comes first, and the fallback is used when the primary is not on.
        /// </summary>
        public string GetShelfCode()
        {
            string s = "";
            if (mf.MARC21)
            {
                s = GetSubTag("090a");
                return tt.IsOn(s) ? s : GetSubTag("852j");
            }
            s = GetSubTag("852j");
            return tt.IsOn(s) ? s : GetSubTag("899j");
        }

        public string GetAuthSign()
        {
            string s = "";
            if (mf.MARC21)
            {
                s = GetSubTag("090x");
                return tt.IsOn(s) ? s : GetSubTag("852i");
            }
            s = GetSubTag("852i");
            return tt.IsOn(s) ? s : GetSubTag("899i");
        }

        /// <summary>
        /// Same as GetShelfCode, except that the last fallback joins all 899j values with HTML line
        /// breaks.
        /// </summary>
        public string GetShelfCodeForCard()
        {
            string s = "";
            if (mf.MARC21)
            {
                s = GetSubTag("090a");
                return tt.IsOn(s) ? s : GetSubTag("852j");
            }
            s = GetSubTag("852j");
            return tt.IsOn(s) ? s : GetSubTags("899j", "<br />");
        }

        /// <summary>
        /// Collects distinct non-empty shelf codes from the INV rows whose SIGLA_ID belongs to the
        /// given unit, then appends the record's own shelf code when it is not already listed.
        /// </summary>
        public List<string> GetShelfCodesByBP(int idp)
        {
            var sinfo = new List<string>();
            var ids = SysApi.GetIdsListForBp(idp);
            if (ids.Count() > 0)
                sinfo = QRow.GetStringList("SELECT DISTINCT SHELF FROM INV WHERE DOC_ID={0} AND SIGLA_ID IN({1}) AND (SHELF IS NOT NULL AND SHELF <> N'')", DocId, tt.ToIn(ids, ", ", "0"));
            var s = GetShelfCode();
            if (tt.IsOn(s) && sinfo.IndexOf(s) < 0)
                sinfo.Add(s);
            return sinfo;
        }

        /// <summary>
        /// Возвращает значения шифров книгохранения для полка книг 
        /// с учетом параметра конфигурации BiblioParams.ShowShelfCode
        /// </summary>
        /// <returns></returns>
        public List<string> GetShelfList()
        {
            // Behaviour by ShowShelfCode value: 0 or unset gives only the record's code, with no
            // query; 1 gives the inventory shelves, adding the record's code only when there are
            // none; 2 gives both; higher values give only the inventory shelves; negative values
            // give an empty list.
            var pInv = tt.ToInt(tt.GetProp("BiblioParams.ShowShelfCode", "", -1), 0);
            var swBook = GetShelfCode();
            var swInv = new List<string>();
            if (pInv > 0)
                swInv = QRow.GetStringList("SELECT DISTINCT SHELF FROM INV WHERE DOC_ID={0} AND (SHELF IS NOT NULL AND SHELF <> N'')", DocId);
            if (tt.IsOn(swBook) && (pInv == 0 || pInv == 2 || (pInv == 1 && swInv.Count() == 0))) swInv.Add(swBook);
            return swInv;
        }

        public string GetCodes(string sep = " - ")
        {
            return tt.MT(GetShelfCode(), GetAuthSign(), sep);
        }

        /// <summary>
        /// With bOnly, tags whose role subfield is empty or equals the author role are kept:
        /// subfield e for MARC21, subfield 4 otherwise. In RUSMARC the name gets g, or b when g is
        /// empty, appended. Empty names are skipped.
        /// </summary>
        public List<string> GetAuthList(bool bOnly = false)
        {
            var auths = new List<string>();
            string stag = mf.URT("100 700", "700 701");
            var atags = GetTags(stag);
            if (bOnly == true)
            {
                if (mf.MARC21)
                {
                    atags = atags.FindAll(x => tt.IsOff(x.GetSubTag('e')) || tt.Equ(x.GetSubTag('e'), "Автор"));
                }
                else
                {
                    atags = atags.FindAll(x => tt.IsOff(x.GetSubTag('4')) || tt.Equ(x.GetSubTag('4'), "070"));
                }
            }
            foreach (MarcTag atag in atags)
            {
                string a = atag.GetSubTag("a");
                if(mf.RUSMARC)
                    a = tt.Append(a, tt.FirstOf(atag.GetSubTag("g"), atag.GetSubTag("b")), " ");
                if(tt.IsOn(a))
                    auths.Add(a);
            }
            return auths;
        }

        /// <summary>
        /// Concatenates type, level and document type, for example "am" plus "m" gives "amm".
        /// </summary>
        public string GetStamp()
        {
            return RecType + BibLevel + GetDocType();
        }

        /// <summary>
        /// Every element is renamed to its local name, so the lookups below work with or without
        /// the MARCXML namespace. Each record element becomes one record. Its leader also sets
        /// RecType and BibLevel. Each controlfield becomes a new tag with subfield 0, and each
        /// datafield becomes a tag whose code is the tag attribute plus both indicators.
        /// </summary>
        public static List<MarcRecord> XmlToMarc(string xml)
        {
            List<MarcRecord> recs = new List<MarcRecord>();
            var xdoc = System.Xml.Linq.XDocument.Parse(xml);
            foreach (var xe in xdoc.Descendants().ToList())
                xe.Name = xe.Name.LocalName; // MARCXML slim namespace of WrapXml
            var xml_tops = xdoc.Descendants("record");
            foreach (var xml_top in xml_tops)
            {
                var rec = new MarcRecord();
                recs.Add(rec);
                var leader = tt.Elem(xml_top, "leader");
                if (tt.IsOn(leader))
                    rec.SetSubTag("0000", leader);
                rec.TypeFromLeader();
                foreach (var field in xml_top.Elements("controlfield"))
                {
                    rec.AddSubTag(tt.Attr(field, "tag") + "0", field.Value, true);
                }
                foreach (var field in xml_top.Elements("datafield"))
                {
                    var mtag = new MarcTag(tt.Attr(field, "tag") + tt.Attr(field, "ind1") + tt.Attr(field, "ind2"));
                    rec.Add(mtag);
                    foreach (var subf in field.Elements("subfield"))
                    {
                        mtag.Add(tt.Attr(subf, "code"), subf.Value, true);
                    }
                }
            }
            return recs;
        }
    }
}
