/*
 * Maps rows of the INV table, where each row is a document copy or a batch of copies, onto InvDef
 * fields. It loads them by id, code or a raw condition and finds a shelf code, falling back to the
 * document record when the row has none. Insert fills in defaults before the row is written. Small
 * holder types for keys, ids, counts and terms follow. LTProc runs a queue in LONGTIMEPROC: SetLTP
 * adds a job, GetLTP takes the oldest unstarted one, StartLTP stamps SDATE and DoneLTP stamps
 * FDATE with the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoRix
{
    public class InvDef
    {
		public int INV_ID;
		public int DOC_ID;
		public string T990t;
		public string T090h;
		public string T090e;
		public string T090f;
		public string T090w;
		public string T876c;
		public string T876p;
		public string T020d;
		public string T020e;
		public string T990n;
		public string RFID;
		public string SHELF;
		public int CNT;
		public DateTime REGDATE;
		public string INVMODE;
		public string CUSTOM1;
		public string CUSTOM2;
		public string CUSTOM3;
		public string CUSTOM4;
		public string CUSTOM5;
		public int INT1;
		public DateTime DATE1;
		public DateTime DATE2;
		public string SOURCE;
		public int SIGLA_ID;
		public DateTime CHECKDATE;
		public string GRCODE;
        /// <summary>
        /// Members are reset through tt.ClearMembers, so a fresh object is the starting point for
        /// LoadRowToMembers and Insert.
        /// </summary>
        public InvDef() { tt.ClearMembers(this); }
        public string GetIdentifSign(int invId, out int codeType)
        {
            // Returns the first of T090e, T876p and RFID that passes the tt.IsOn check, with
            // codeType set to its column index 0, 1 or 2. Because codeType is also 0 when nothing
            // is found, callers must check the returned string.
            codeType = 0;
            QRow qr = QRow.Load("SELECT T090e, T876p, RFID FROM INV WHERE INV_ID={0}", invId);
            for (int i = 0; i < qr.Count(); i++) if (tt.IsOn(qr.AsString(i))) { codeType = i; return qr.AsString(i); }
            return "";
        }
        public bool IsIdentified()
        {
            // The three columns are joined with NULLs turned into empty strings, and the tt.IsOn
            // check runs on the joined text.
            return tt.IsOn(QRow.GetString("SELECT isnull(T090e,'') + isnull(T876p,'')  + isnull(RFID,'') FROM INV WHERE INV_ID={0}", INV_ID));
        }
        public static int GetInvId(string code, bool barCodeIsInv)
        {
            // barCodeIsInv picks the T090e column for the lookup, otherwise T876p.
            string cond = barCodeIsInv ? "T090e" : "T876p";
            return db.conn.GetInt($"SELECT INV_ID FROM INV WHERE {cond}={tt.ToSql(code)}");
        }
        public static int GetDocId(int invId) { return db.conn.GetInt("SELECT DOC_ID FROM INV WHERE INV_ID=" + invId.ToString()); }
        //======================================================================================
        public static InvDef LoadByCond(string cond)
        {
            InvDef id = new InvDef();
            // cond goes into the WHERE clause as given, and the column list comes from the InvDef
            // members.
            string cs = $"SELECT {tt.MembersToString(id)} FROM INV WHERE {cond}";
            db.conn.LoadRowToMembers(cs, id);
            return id;
        }
        //======================================================================================
        public static List<InvDef> LoadDocInvs(int docId)
        {
            return QData.Load($"SELECT {tt.MembersToString<InvDef>()} FROM INV WHERE DOC_ID={docId}").ConvertAll(x => x.ToObject<InvDef>());
        }
        //======================================================================================
        public static InvDef Load(int invId) { return LoadByCond($"INV_ID={invId}"); }
        /// <summary>
        /// A code is matched against T876p or RFID only, not T090e.
        /// </summary>
        public static InvDef LoadByCode(string code) { return LoadByCond($"T876p={tt.ToSql(code)} OR RFID={tt.ToSql(code)}"); }
        //======================================================================================
        public static string GetShelfCode(int invId, MarcRecord rec = null)
        {
            return Load(invId).GetShelfCode(rec);
        }
        /// <summary>
        /// INV_ID 0 is taken as no row and gives an empty code. A shelf stored on the row wins;
        /// otherwise the document record supplies the code, and it is loaded only when rec is not
        /// passed in.
        /// </summary>
        public string GetShelfCode(MarcRecord rec = null)
        {
            if (INV_ID == 0) return "";
            if (tt.IsOn(SHELF)) return SHELF;
            if (rec == null) rec = MarcRecord.Load(DOC_ID);
            return rec.GetShelfCode();
        }
        public static string GetShelfCode(QRow qInv, MarcRecord rec = null)
        {
            // Needs SHELF and DOC_ID in the row; passing rec avoids loading the record again for
            // each row.
            if (tt.IsOn(qInv["SHELF"])) return qInv["SHELF"];
            if (rec == null) rec = MarcRecord.Load(qInv.AsInt("DOC_ID"));
            return rec.GetShelfCode();
        }
        //======================================================================================
        public int Insert()
        {
            // Without a positive DOC_ID nothing is written and 0 is returned.
            if (DOC_ID <= 0) return 0;
            // INVMODE becomes "I" when T090e passes the tt.IsOn check, otherwise "U".
            INVMODE = tt.IsOn(T090e) ? "I" : "U";
            // CNT below 1 becomes 1, and an empty REGDATE becomes the current time.
            if (CNT <= 0) CNT = 1; if (tt.IsEmpty(REGDATE)) REGDATE = DateTime.Now;
            // Keeps group id and name in step: the name is filled from a positive id, or the id
            // from a name when the id is 0.
            if (SIGLA_ID > 0 && tt.IsOff(T090f)) T090f = SiglaDef.GetNameById(SIGLA_ID);
            else if (SIGLA_ID == 0 && tt.IsOn(T090f)) SIGLA_ID = SiglaDef.GetIdByName(T090f);
            // INV_ID is left out of the column list.
            string cs = db.BuildInsertQueryFromFields("INV", this, "INV_ID");
            return db.conn.Insert(cs);
        }
    }
    //======================================================================================
    public enum kvType { Text }
    //======================================================================================
    public class KeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public kvType ValueType { get; set; }
        public string dType { get; set; }
        public KeyValue() { Key = ""; Value = ""; ValueType = kvType.Text; dType = ""; }
        public KeyValue(string key, string value, kvType type = kvType.Text, string dtype = "") { Key = key; Value = value; ValueType = type; dType = dtype; }
        public string ToString(string sep = "=") { return Key + sep + Value; }
    }
    //======================================================================================
    public class IdName
    {
        public int Id; public string Name;
        public IdName(int id, string name) { Id = id; Name = name; }
    }
    //======================================================================================
    public class KeyVal
    {
        public string Key;
        public string Val;
        public KeyVal(string key, string val) { Key = key; Val = val; }
    }
    //======================================================================================
    public class IdCnt
    {
        public int Id;
        public int Cnt;
        public IdCnt(int id, int cnt) { Id = id; Cnt = cnt; }
    }
    //======================================================================================
    public class TermCnt
    {
        public string Term;
        public int Cnt;
        public TermCnt(string term, int cnt) { Term = term; Cnt = cnt; }
    }
    //======================================================================================
    public class CodeDate
    {
        public string Code;
        /// <summary>
        /// Date is set when the object is built, not when Code changes.
        /// </summary>
        public DateTime Date = DateTime.Now;
        public CodeDate(string code) { Code = code; }
    }
    //======================================================================================
    public class MString
    {
        public string str { get; set; }
        public MString(object s) { str = s.ToString(); }
    }
    //======================================================================================
    /// <summary>
    /// LONGTIMEPROC.OPCODE values.
    /// </summary>
    public enum LTP { RebuildDict = 1, RefreshAllDicts = 2, RebuildAllDicts = 3, BuildIdxAll = 4 }
    //======================================================================================
    public static class LTProc
    {
        static public void RebuildDict(string name) { SetLTP(LTP.RebuildDict, 0, name); }
        static public void RefreshAllDicts(int docId) { SetLTP(LTP.RefreshAllDicts, docId); }
        static public void RebuildAllDicts(int docId) { SetLTP(LTP.RebuildAllDicts, docId); }
        static public void BuildIdxAll(int docId) { SetLTP(LTP.BuildIdxAll, 0); }
        /// <summary>
        /// Queues one job row; StartLTP and DoneLTP later fill SDATE, FDATE and the result on that
        /// row.
        /// </summary>
        static public void SetLTP(LTP opCode, int docId = 0, string name = "", string tparam = "", int iparam = 0, string rparam = "", int staffId = 0)
        {
            string cs = $"INSERT INTO LONGTIMEPROC(OPCODE,DOC_ID,NAME,TPARAM,IPARAM,RPARAM, STAFF_ID) VALUES " +
                        $"({(int)opCode},{tt.ToSql(docId)},{tt.ToSql(name)},{tt.ToSql(tparam)},{iparam},{tt.ToSql(rparam)},{staffId})";
            db.conn.Exec(cs);
        }
        /// <summary>
        /// Jobs with no SDATE count as waiting, and the lowest ID is served first.
        /// </summary>
        static public QRow GetLTP() { return QRow.Load($"SELECT TOP 1 * FROM LONGTIMEPROC WHERE SDATE IS NULL ORDER BY ID"); }
        static public void StartLTP(QRow qltp) { QRow.Exec("UPDATE LONGTIMEPROC SET SDATE={0} WHERE ID={1}", tt.ToSql(DateTime.Now, false), qltp.AsInt("ID")); }
        static public void DoneLTP(QRow qltp, int retCode, string msg = "", string rparam = "")
        {
            QRow.Exec("UPDATE LONGTIMEPROC SET FDATE={0}, RETCODE={1}, MSG={2}, RPARAM={3} WHERE ID={4}",
                            tt.ToSql(DateTime.Now, false), retCode ,tt.ToSql(msg), tt.ToSql(rparam), qltp.AsInt("ID"));
        }
        static public void DoneLTP(QRow qltp, QRow qret)
        {
            // A missing result row or a NULL RESULT is stored as retCode -1 with a fixed message.
            if (qret == null || qret.IsNull("RESULT")) { DoneLTP(qltp, -1, "Unknown error"); return; }
            DoneLTP(qltp, qret.AsInt("RESULT"), qret.AsString("MSG"));
        }
        static public void MoveToEnd(QRow qltp)
        {
            if (qltp.IsEmpty()) return;
            // Re-inserts a copy of the job and deletes the original in one batch, so the job is
            // queued behind the others. SDATE is copied too, so a job that was already started
            // stays out of GetLTP.
            db.conn.Exec($@"INSERT INTO LONGTIMEPROC(OPCODE,DOC_ID,NAME,TPARAM,IPARAM,QDATE,SDATE,STAFF_ID) " +
                         $@"SELECT OPCODE,DOC_ID,NAME,TPARAM,IPARAM,QDATE,SDATE,STAFF_ID FROM LONGTIMEPROC WHERE ID={qltp.AsInt("ID")} " +
                         $@"DELETE FROM LONGTIMEPROC WHERE ID={qltp.AsInt("ID")} ");
        }
    }
}
