/*
 * Works out where and whether a reader can order a document's copies, and keeps the order
 * bookkeeping for it. Loading a document reads its record, then builds the lending points (aBP)
 * and the copy groups (aSigla) that hold its copies, with each point listing its group ids.
 * OrderBook checks a chain of limits and either returns a negative reason code or picks a group
 * and inserts a BOOKSTATES order row. OrderTest, GetBookToOrderList and SelectBook run the same
 * checks without inserting. The remaining static helpers count copies and states for a document
 * straight from INV and BOOKSTATES.
 */
using System;
using System.Collections.Generic;

namespace EvvoRix
{
    public class DocDef                                                         // Структура документа: запись и описания
    {
        public MarcRecord Rec { get; set; }
        public List<BPDef> aBP { get; set; }
        public List<SiglaDef> aSigla { get; set; }
        public DocDef() {}
        public DocDef(MarcRecord rec)
        {
            Load(rec);
        }
        /// <summary>
        /// Rec, aBP and aSigla stay null when no record is found, so IsEmpty reports true and
        /// nothing else is loaded.
        /// </summary>
        public DocDef(int docId)
        {
            MarcRecord rec = MarcRecord.Load(docId);
            if (rec.IsEmpty()) return;
            Load(rec);
        }
        public bool IsEmpty() { return Rec == null; }
        /// <summary>
        /// Reads and writes the UID column of the DOCREF row for the document; these do not touch
        /// the loaded record.
        /// </summary>
        public static int GetUid(int docId) { return QRow.GetInt($"SELECT UID FROM DOCREF WHERE DOC_ID={docId}"); }
        public static void SetUid(int docId, int uid) { QRow.Exec($"UPDATE DOCREF SET UID={uid} WHERE DOC_ID={docId}"); }
        //======================================================================================
        public void Clear()
        {
            Rec = new MarcRecord();
            aSigla = new List<SiglaDef>();
            aBP = new List<BPDef>();
        }
        //======================================================================================
        private bool Load(MarcRecord rec)
        {
            // Clear runs first, so a record with DocId 0 leaves a blank Rec and two empty lists
            // rather than nulls.
            Clear();
            if (rec.DocId == 0) return false;
            Rec = rec;
            // Takes every point-to-group link for the groups that hold INV rows of this document,
            // ordered by point id.
            List<QRow> lr = QData.Load($@"SELECT IDP,IDS FROM POINTSIGLA WHERE IDS IN(SELECT DISTINCT SIGLA_ID FROM INV WHERE DOC_ID={Rec.DocId}) " +
                                                              $@" ORDER BY IDP");
            // Each group and each point is loaded once and reused; a group linked to several
            // points appears once in aSigla but in each point's aIds. Example: rows (1,10),
            // (1,11), (2,10) give groups 10 and 11, point 1 with [10,11] and point 2 with [10].
            foreach (QRow qr in lr)
            {
                int idp = qr.AsInt(0);
                int ids = qr.AsInt(1);
                SiglaDef sd = aSigla.Find(x => x.IDS == ids);
                if (sd == null) { sd = new SiglaDef(); sd.Load(ids); sd.BindDoc(Rec.DocId); aSigla.Add(sd); }
                BPDef pd = aBP.Find(x => x.IDP == idp);
                if (pd == null) { pd = new BPDef(); pd.Load(idp); aBP.Add(pd); }
                pd.aIds.Add(ids);
            }
            // The order of each aIds list decides which group OrderBook tries first.
            aBP.ForEach(bp => bp.aIds.Sort((x, y) => SiglaDef.Comparison(x, y)));
            return true;
        }
        //=====================================================================================================================//
        public static int OrderTest(int docId, int idp, ReaderDef rdr)
        {
            DocDef d = new DocDef(docId);
            // Builds a fresh DocDef from the database, so the check sees current data rather than
            // an instance already in memory.
            return d.OrderBook(idp, rdr, true);
        }
        public int OrderTest(int idp, ReaderDef rdr)
        {
            return OrderBook(idp, rdr, true);
        }
        //=====================================================================================================================//
        public int OrderBook(int idp, ReaderDef rdr, bool testOnly = false)
        {
            if (IsEmpty()) return -1;                                           // Нет записи: пунктов нет
            // The preorder check (-9) runs only in test mode, so an already selected document can
            // still be ordered for real.
            if (testOnly && IsDocSelected(rdr.RDR_ID)) return -9;
            BPDef bpd = aBP.Find(x => x.IDP == idp);                            // Ищем запрошенный пункт книговыдачи
            if (bpd == null) return -1;                                         // Если нет, выходим
            if (!ReaderDef.IsBPAccessibleForReader(rdr.RDR_ID, idp)) return -1;         // Пункт не доступен читателю
            string cs = $@"SELECT count(*) FROM BOOKSTATES WHERE RDR_ID={tt.ToSql(rdr.RDR_ID)} AND " +
                         $"IDP={idp} AND STATE IN(2,6,7,9)";
            // Counts this reader's rows at this point in the listed states against the category
            // limit MAXORDER; reaching the limit gives -5.
            if (db.conn.GetInt(cs) >= rdr.Rdc.MAXORDER) return -5;              // Проверка ограничения читателя на заказ
            string state = "2,4,6,7,8,9,11,12";
            // A row for this reader and document in any listed state blocks the order with -4,
            // whatever point it is at.
            if (db.conn.GetInt($"SELECT IDBS FROM BOOKSTATES WHERE RDR_ID={tt.ToSql(rdr.RDR_ID)} AND DOC_ID={Rec.DocId} AND STATE IN({state})") > 0) return -4;
            if (rdr.Debtor) return -6;                                          // Читатель должник
            // ret starts at -3 and holds unless a last-item group is rejected, which turns it into
            // -2.
            int ids = 0; BS newState = BS.ORDER; int ret = -3;
            foreach (int iIds in bpd.aIds)                                      // Проверяем всех экземпляры всех шифров нужного пункта
            {
                SiglaDef sd = aSigla.Find(x => x.IDS == iIds);
                if (sd == null) continue;
                // A group qualifies when it is ready to order, or when it holds the last item and
                // either that item already has a state at a point with STATUS 1 or the requested
                // point itself has the bpReadingRoom status.
                if (sd.ReadyToOrder || (sd.LastItem && (IsItemHandedOnReadingRoom(Rec.DocId, iIds) || (sd.LastItem && bpd.STATUS == BPDef.bpReadingRoom))))
                {
                    ids = sd.IDS;
                    // The first qualifying group wins; a group with STORAGE set changes the new
                    // state to ORDER_IN_STORAGE.
                    if (!sd.STORAGE) break;
                    newState = BS.ORDER_IN_STORAGE; break;
                }
                else if (sd.LastItem) ret = -2;
            }
            if (ids == 0) return ret;
            BSDef bs = new BSDef { IDP = idp, DOC_ID = Rec.DocId, RDR_ID = rdr.RDR_ID, STATE = newState, IDS = ids, CHSDATE = DateTime.Now };
            if (!testOnly)
            {
                bs.Insert();
                // For a storage order, a second log entry with state ORDER is written before the
                // entry for the inserted row.
                if (bs.STATE == BS.ORDER_IN_STORAGE)
                {
                    BSDef bsRS = new BSDef(bs) { STATE = BS.ORDER };
                    MarcStat mx = new MarcStat();
                    mx.BSLogout(bsRS);
                }
                MarcStat m = new MarcStat();
                m.BSLogout(bs);
            }
            return bs.IDBS;
        }
        /// <summary>
        /// Indexed by the negated OrderBook code, e.g. -5 maps to index 5, the order limit message.
        /// OrderBook itself yields 1 to 6 and 9 this way.
        /// </summary>
        static public string[] OrderBookMessage = { "Заказ выполнен", "Пункт книговыдачи не доступен читателю", "Последний экземпляр не выдается",
                                                     "Нет свободных экземпляров", "Книга уже заказана или выдана", "Достигнут лимит допустимого количества заказанных книг", 
                                                     "У читателя есть задолженность", "Читатель не зарегистрирован", 
                                                     "Книга доступна в читальном зале", "Книга отобрана для заказа", "Книга доступна в читальном зале"};
        /// <summary>
        /// Sums the group counters over all groups when idp is 0, otherwise over the groups of that
        /// point only; an unknown point adds nothing.
        /// </summary>
        public BookToOrderInfo GetCountInfo(int idp)
        {
            BookToOrderInfo boi = new BookToOrderInfo();
            if (idp == 0)
            {
                foreach(SiglaDef sd in aSigla)
                {
                    boi.totalCount += sd.TotalItems; boi.handCount += sd.HandItems; boi.freeCount += sd.FreeItems;
                    boi.orderCount += sd.OrderItems; boi.toOrderCount += sd.ToOrderItems;
                }
            }
            else
            {
                BPDef pDef = aBP.Find(x=>x.IDP == idp);
                if(pDef != null)
                {
                    foreach(int ids in pDef.aIds)
                    {
                        SiglaDef sd = aSigla.Find(x => x.IDS == ids);
                        if (sd != null)
                        {
                            boi.totalCount += sd.TotalItems; boi.handCount += sd.HandItems; boi.freeCount += sd.FreeItems;
                            boi.orderCount += sd.OrderItems; boi.toOrderCount += sd.ToOrderItems;
                        }
                    }
                }
            }
            return boi;
        }
        //=====================================================================================================================//
        
        public List<BookToOrderInfo> GetBookToOrderList(ReaderDef rdr)
        {
            List<BookToOrderInfo> lBOI = new List<BookToOrderInfo>();
            // Only points whose BRANCH_ID is in the reader's aBranch are listed; a null aBranch
            // gives an empty list.
            foreach(BPDef b in aBP) {
                if (rdr.aBranch != null && rdr.aBranch.IndexOf(b.BRANCH_ID) >= 0)
                {                                   // Есть доступ
                    BookToOrderInfo boi = GetCountInfo(b.IDP);
                    int test = OrderTest(b.IDP, rdr);
                    // A positive result is kept as idbs and leaves errCode untouched; anything
                    // else is negated into errCode, and code 0 gets a fixed message in place of
                    // index 0.
                    if (test>0) boi.idbs = test; else boi.errCode = -test;
                    boi.docId = Rec.DocId;
                    boi.idp = b.IDP; boi.bp = b.SHORTNAME; 
                    boi.errMessage = OrderBookMessage[boi.errCode]; if (boi.errCode == 0) boi.errMessage = "Отобрать";
                    lBOI.Add(boi);
                }
            }
            return lBOI;
        }
        //=====================================================================================================================//
        public static bool IsItemHandedOnReadingRoom(int docId, int ids)
        {
            // True when the document's group has any BOOKSTATES row, in any state, at a point with
            // STATUS 1.
            string cs = $"SELECT 1 FROM BOOKSTATES WHERE DOC_ID={docId} AND IDS={ids} AND IDP IN(SELECT IDP FROM BOOKPOINTS WHERE STATUS=1)";
            return !db.conn.IsEmpty(cs);
        }
        //=====================================================================================================================//
        public bool IsDocSelected(string rdrId)
        {
            // Looks for a PREORDERS row for this document and reader at any point.
            string cs = $"SELECT DOC_ID FROM PREORDERS WHERE DOC_ID={Rec.DocId} AND RDR_ID={tt.ToSql(rdrId)}";
            return !db.conn.IsEmpty(cs);
        }
        //======================================================================================
        public static bool SelectBook(int docId, ReaderDef rdr, int idp)
        {
            DocDef dd = new DocDef(docId);
            if (dd.IsEmpty()) return false;
            // Only a test result of 0 allows the preorder, so a document already selected by this
            // reader (-9) is not inserted again.
            if (dd.OrderTest(idp, rdr) != 0) return false;
            string cs = $"INSERT INTO PREORDERS (RDR_ID,DOC_ID,IDP,PREORDDATE) VALUES" +
                        $"({tt.ToSql(rdr.RDR_ID)},{docId},{idp},{tt.ToSql(DateTime.Now, false)})";
            // Succeeds only when exactly one row is reported as inserted.
            if (db.conn.Exec(cs) != 1) return false;
            return true;
        }
        //======================================================================================
        public static int GetTotalItems(int docId, int idp = 0)
        {
            // Sums CNT over the document's INV rows; with a point id, only rows whose group is
            // linked to that point are counted.
            if (idp == 0) return db.conn.GetInt(string.Format("SELECT SUM(CNT) FROM INV WHERE DOC_ID={0}", docId));
            else return db.conn.GetInt($"SELECT SUM(CNT) FROM INV WHERE DOC_ID={docId} AND SIGLA_ID IN(SELECT IDS FROM POINTSIGLA WHERE IDP={idp})");
        }
        //======================================================================================
        public static int GetBookedItems(int docId, int idp = 0, bool bOnlyHand = false)
        {
            // bOnlyHand appends a STATE=4 condition to the query text.
            string add = bOnlyHand ? "AND STATE=4" : "";
            if (idp == 0) return db.conn.GetInt($"SELECT count(*) FROM BOOKSTATES WHERE DOC_ID={docId} {add}");
            else return db.conn.GetInt($"SELECT count(*) FROM BOOKSTATES WHERE DOC_ID={docId} "+
                                                $"AND IDS IN(SELECT IDS FROM POINTSIGLA WHERE IDP={idp} {add})");
        }
        //======================================================================================
        public static List<TermCnt> KsuDistrib(int docId)
        {
            string cs = $"SELECT T990t, SUM(CNT) FROM INV " +
                        $" WHERE DOC_ID={docId} GROUP BY T990t ORDER BY T990t";
            List<TermCnt> ltc = QData.Load(cs).ConvertAll(x => new TermCnt(x.AsString(0), x.AsInt(1)));
            // Terms for which tt.IsOff holds are relabelled in place with a fixed label; their
            // counts stay as separate rows.
            ltc.FindAll(x => tt.IsOff(x.Term)).ForEach(x => x.Term = "Без КСУ");
            return ltc;
        }
        //======================================================================================
        public static List<ItemsPerSiglas> GetItemsPerSiglas(int docId, bool bUseOrders = false)
        {
            // bUseOrders widens the set of states counted as taken from the single state 4 to a
            // list of states.
            string addState = bUseOrders ? "2,4,6,7,9,10,12" : "4";
            // Copies are summed per group and T090f, then joined to a count of BOOKSTATES rows per
            // group; groups without such rows get 0 through ISNULL.
            string cs = $@"SELECT i.CNT, i.SIGLA_ID, i.T090f, ISNULL(bs.HCNT, 0) AS HCNT FROM " +
                        $"(SELECT SUM(i.CNT) AS CNT, i.SIGLA_ID, i.T090f FROM INV i WHERE DOC_ID = {docId} GROUP BY SIGLA_ID, T090f) AS i "+
                        $"LEFT JOIN(SELECT COUNT(*) AS HCNT, IDS FROM BOOKSTATES WHERE DOC_ID = {docId} AND STATE IN({addState}) GROUP BY IDS) AS bs ON bs.IDS = i.SIGLA_ID";
            return QData.Load(cs).ConvertAll(qr => new ItemsPerSiglas { ids = qr.AsInt("SIGLA_ID"), Name = (qr["T090f"]), TotalCnt = qr.AsInt("CNT"), HandCnt = qr.AsInt("HCNT") });
        }
    }
}
