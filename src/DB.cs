/*
 * Wraps one SqlConnection with helpers that take SQL text. The scalar, list, row and non-query
 * helpers open the connection on demand through TryConnect and log failures through tt.Logout.
 * They then return neutral values (null, "", an empty list, -1, or true for IsEmpty) instead of
 * throwing. Reflection helpers map a single result row onto public properties or fields by exact
 * column name, and build INSERT, UPDATE and DELETE text from an object's values. The static conn
 * resolves the current instance through the GetDbConn delegate, which must be assigned first, as
 * SetSingleConnection does. Most helpers serialize on lockObj, but rs itself takes no lock.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Reflection;

namespace EvvoRix {
    public class db {
        public delegate db GetDbFunc();
        /// <summary>
        /// conn invokes this delegate without a check, so reading db.conn while it is null throws
        /// NullReferenceException.
        /// </summary>
        static public GetDbFunc GetDbConn { get; set; }
        private string marcformat;
        public bool MARC21 {
            get {
                return MarcFormat == "marc21";
            }
        }

        public bool RUSMARC {
            get {
                return MarcFormat == "rusmarc";
            }
        }

        public void ResetFormat() {
            marcformat = "";
        }

        public void SetFormat(string format) {
            marcformat = format;
        }

        /// <summary>
        /// The value is read from DBRES once and cached. Anything other than "rusmarc", including
        /// "" from a failed query, becomes "marc21". ResetFormat clears the cache so the next read
        /// queries again. SetFormat stores its argument without this normalization, so an unknown
        /// value makes both MARC21 and RUSMARC false.
        /// </summary>
        public string MarcFormat {
            get {
                if (!string.IsNullOrEmpty(marcformat)) {
                    return marcformat;
                }
                string query = "SELECT TRES FROM DBRES WHERE NAME = N'MarcFormat'";
                marcformat = GetString(query).ToLower();
                if (marcformat != "rusmarc") {
                    marcformat = "marc21";
                }
                return marcformat;
            }
        }

        /// <summary>
        /// Fit picks its query rewriting by this flag.
        /// </summary>
        public bool MSSQL { get; set; } = true; // false - for PostgreSQL

        public bool POSTGRES {
            get {
                return !MSSQL;
            }
        }

        public SqlConnection Connection { get; set; } // for MSSQL ONLY
        /// <summary>
        /// A negative value keeps SqlCommand's default timeout. Zero or more is applied by
        /// GetSqlCommand.
        /// </summary>
        public int CmdTimeOut { get; set; } // -1 отсутствует 

        public string DbId { get; set; } = "";
        public object lockObj = new object();

        public db() {
            Connection = new SqlConnection();
            CmdTimeOut = -1;
        }

        public db(string connectionString) {
            SetConnectionString(connectionString);
            CmdTimeOut = -1;
        }

        private static db SingleConn { get; set; }

        /// <summary>
        /// useful for thin client apps, but not for apache app, cause it is thick
        /// </summary>
        public static void SetSingleConnection(string connectionString) {
            // Every later db.conn caller then shares this one instance, its connection and its
            // lockObj.
            SingleConn = new db(connectionString);
            GetDbConn = () => SingleConn;
            SingleConn.TryConnect();
        }

        /// <summary>
        /// An open connection is closed first, because SqlConnection refuses a ConnectionString
        /// change while open. A rejected string is logged with its password masked and gives false.
        /// </summary>
        public bool SetConnectionString(string connectionString) {
            if (Connection == null) {
                Connection = new SqlConnection();
            }
            else if (Connection.State == ConnectionState.Open) {
                Connection.Close();
            }
            try {
                Connection.ConnectionString = connectionString;
                return true;
            }
            catch (Exception ex) {
                tt.Logout(ex.Message, "db.SetConnectionString", "Connection String: " + RemovePassword(connectionString), "");
                return false;
            }
        }

        /// <summary>
        /// Returns true at once when already open, so the helpers can call it before every command.
        /// </summary>
        public bool TryConnect() {
            if (Connection == null)
                return false;

            if (string.IsNullOrEmpty(Connection.ConnectionString))
                return false;

            if (Connection.State == ConnectionState.Open)
                return true;

            try {
                Connection.Open();
                return true;
            }
            catch (Exception ex) {
                tt.Logout(ex.Message, "db.TryConnect");
                return false;
            }
        }

        public static db conn {
            get {
                return GetDbConn();
            }
        }

        public void Disconnect() {
            if (Connection == null)
                return;

            try {
                if (Connection.State == ConnectionState.Open) {
                    Connection.Close();
                }
            }
            catch (Exception ex) {
                tt.Logout(ex.Message, "db.Disconnect");
            }
        }

        public bool IsConnected() {
            if (Connection == null)
                return false;
            return Connection.State == ConnectionState.Open;
        }

        public SqlCommand GetSqlCommand(string query) {
            SqlCommand cmd = new SqlCommand(query, Connection);
            if (CmdTimeOut >= 0) {
                cmd.CommandTimeout = CmdTimeOut;
            }
            return cmd;
        }

        /// <summary>
        /// ExecuteScalar gives the first column of the first row, null when there are no rows, and
        /// DBNull for SQL NULL. An exception gives null.
        /// </summary>
        public object GetObject(string query) {
            object obj = null;
            lock (lockObj)
                try {
                    TryConnect();
                    SqlCommand cmd = GetSqlCommand(query);
                    if (CmdTimeOut >= 0) {
                        cmd.CommandTimeout = CmdTimeOut;
                    }
                    obj = cmd.ExecuteScalar();
                }
                catch (Exception ex) {
                    tt.Logout(ex.Message, "db.GetObject", "", query);
                    return null;
                }
            return obj;
        }

        /// <summary>
        /// The direct (int) unboxing accepts only an Int32 column. A bigint or decimal value fails
        /// the cast, is logged, and gives null.
        /// </summary>
        public int? GetIntOrNull(string query) {
            object obj = GetObject(query);
            if (obj == null || obj.GetType().Name == "DBNull") {
                return null;
            }

            try {
                return (int)obj;
            }
            catch (Exception ex) {
                tt.Logout(ex.Message, "db.GetInt", "", query);
                return null;
            }
        }

        /// <summary>
        /// Column 0 is converted to int; NULL values are skipped. Returns an empty list when the
        /// query fails.
        /// </summary>
        public List<int> GetIntList(string query) {
            lock (lockObj) {
                List<int> ls = new List<int>();
                SqlDataReader rs = this.rs(query);
                if (rs == null) {
                    return ls;
                }

                while (rs.Read()) {
                    if (!rs.IsDBNull(0)) {
                        ls.Add(Convert.ToInt32(rs[0]));
                    }
                }
                rs.Close();
                return ls;
            }
        }

        public List<string> GetStringList(string query) {
            lock (lockObj) {
                List<string> ls = new List<string>();
                SqlDataReader rs = this.rs(query);
                if (rs == null) {
                    return ls;
                }
                while (rs.Read()) {
                    if (!rs.IsDBNull(0)) {
                        ls.Add((string)rs[0]);
                    }
                }
                rs.Close();
                return ls;
            }
        }

        /// <summary>
        /// No row, NULL and errors all become 0, so 0 cannot be told apart from a stored zero.
        /// </summary>
        public int GetInt(string query) {
            int? result = GetIntOrNull(query);
            return result ?? 0;
        }


        /// <summary>
        /// DBNull.ToString() is "", so SQL NULL, no row and errors all give "".
        /// </summary>
        public string GetString(string query) {
            object obj = GetObject(query);
            return (obj == null) ? "" : (obj.ToString());
        }

        /// <summary>
        /// Not locked itself. The list and row helpers call it inside their own lock and close the
        /// reader before leaving. Other callers must close the reader they receive.
        /// </summary>
        public SqlDataReader rs(string query) {
            try {
                TryConnect();
                return GetSqlCommand(query).ExecuteReader();
            }
            catch (Exception ex) {
                tt.Logout(ex.Message, "db.rs", "", query);
                return null;
            }
        }

        /// <summary>
        /// ExecuteNonQuery reports -1 for statements without a row count, such as DDL. That is
        /// clamped to 0, so -1 here means only failure.
        /// </summary>
        public int Exec(string query) {
            lock (lockObj)
                try {
                    TryConnect();
                    int res = GetSqlCommand(query).ExecuteNonQuery();
                    if (res < 0) {
                        res = 0;
                    }
                    return res;
                }
                catch (Exception ex) {
                    tt.Logout(ex.Message, "db.Exec", "", query);
                    return -1;
                }
        }

        public int ExecWithParam(string query, SqlParameter param) {
            lock (lockObj) {
                try {
                    TryConnect();
                    var cmd = GetSqlCommand(query);
                    if (param != null) {
                        cmd.Parameters.Add(param);
                    }
                    int res = cmd.ExecuteNonQuery();
                    if (res < 0) {
                        res = 0;
                    }
                    return res;
                }
                catch (Exception ex) {
                    tt.Logout(ex.Message, "db.Exec", "", query);
                    return -1;
                }
            }
        }

        /// <summary>
        /// A failed query counts as empty. Callers such as IsTableExists that negate the result
        /// therefore read errors as "absent".
        /// </summary>
        public bool IsEmpty(string query) {
            lock (lockObj)
                try {
                    TryConnect();
                    object obj = GetSqlCommand(query).ExecuteScalar();
                    return (obj == null || obj.GetType().Name == "DBNull");
                }
                catch (Exception ex) {
                    tt.Logout(ex.Message, "db.GetObject", "", query);
                    return true;
                }
        }

        /// <summary>
        /// Only the first row is read. No row or a failed query gives an empty dictionary, which
        /// the LoadRow callers treat as "not found".
        /// </summary>
        public Dictionary<string, object> LoadRowToDict(string query) {
            lock (lockObj) {
                Dictionary<string, object> props = new Dictionary<string, object>();
                SqlDataReader rs = this.rs(query);
                if (rs == null) {
                    return props;
                }
                if (!rs.Read()) {
                    rs.Close();
                    return props;
                }
                for (int i = 0; i < rs.FieldCount; ++i) {
                    // Column names become keys. Of duplicate names in the select list, the last
                    // one is kept.
                    props[rs.GetName(i)] = rs[i];
                }
                rs.Close();
                return props;
            }
        }

        /// <summary>
        /// Matches columns to public properties by exact name. Date columns must hold dates or float
        /// day numbers, because the double cast throws for other types. Booleans are set only from int
        /// values, and other property types are left unchanged. Returns false when no row is found,
        /// leaving obj untouched.
        /// </summary>
        public bool LoadRowToProperties(string query, object obj) {
            Dictionary<string, object> dict = LoadRowToDict(query);
            if (dict.Count == 0)
                return false;

            foreach (var pi in obj.GetType().GetProperties()) {
                object val;
                // check if obj has the column name and get its value
                if (!dict.TryGetValue(pi.Name, out val) || val.GetType().Name.ToLower() == "dbnull") {
                    continue;
                }

                if (pi.PropertyType.Name == "DateTime") {
                    // A DateTime is kept as is. Any other value is cast to double and read as an
                    // OLE Automation day, so 2.5 becomes noon on 1 Jan 1900.
                    val = val is DateTime ? val : DateTime.FromOADate((double)val);
                    pi.SetValue(obj, val, null);
                } else if (pi.PropertyType.Name == "Boolean") {
                    if (val.GetType().Name.ToLower() == "int32") {
                        bool b = ((int)val) != 0;
                        pi.SetValue(obj, b, null);
                    }
                } else if (pi.PropertyType.Name == "String" || pi.PropertyType.Name == "Int32"
                    || pi.PropertyType.Name == "Double" || pi.PropertyType.IsEnum) {
                    // The value is assigned as read, so the column's runtime type must match the
                    // property type or SetValue throws.
                    pi.SetValue(obj, val, null);
                }
            }
            return true;
        }

        /// <summary>
        /// Same mapping as LoadRowToProperties but for public fields. There is no enum branch here,
        /// so enum fields are left unchanged.
        /// </summary>
        public bool LoadRowToMembers(string query, object obj) {
            Dictionary<string, object> dict = LoadRowToDict(query);
            if (dict.Count == 0)
                return false;

            foreach (var fi in obj.GetType().GetFields()) {
                object val;
                // check if obj has the column name and get its value
                if (!dict.TryGetValue(fi.Name, out val) || val.GetType().Name.ToLower() == "dbnull") {
                    continue;
                }

                if (fi.FieldType.Name == "DateTime") {
                    val = val is DateTime ? val : DateTime.FromOADate((double)val);
                    fi.SetValue(obj, val);
                } else if (fi.FieldType.Name == "Boolean") {
                    if (val.GetType().Name.ToLower() == "int32") {
                        bool b = ((int)val) != 0;
                        fi.SetValue(obj, b);
                    }
                } else if (fi.FieldType.Name == "String" ||
                    fi.FieldType.Name == "Int32" || fi.FieldType.Name == "Double") {
                    fi.SetValue(obj, val);
                }
            }
            return true;
        }
        /// <summary>
        /// The appended select returns the identity generated in this scope. A table without an
        /// identity yields NULL, which GetInt turns into 0.
        /// </summary>
        public int Insert(string query) {
            string q = query + " ; SELECT CAST(scope_identity() AS int)";
            return GetInt(q);
        }

        /// <summary>
        /// Renders a field as SQL literal text. An unset DateTime gives "null" and dates otherwise
        /// become OA day numbers. Types other than string, int, double and DateTime give "".
        /// </summary>
        public static string GetFieldValue(FieldInfo mi, object obj) {
            string val = "";
            switch (mi.FieldType.Name) {
                case "String":
                    val = ((string)mi.GetValue(obj)).ToSql();
                    break;
                case "Int32":
                    val = mi.GetValue(obj).ToString();
                    break;
                case "Double":
                    val = tt.ToStr((double)mi.GetValue(obj), false, true);
                    break;
                case "DateTime":
                    DateTime dt = (DateTime)mi.GetValue(obj);
                    if (tt.IsEmpty(dt)) {
                        val = "null";
                    } else {
                        val = tt.ToStr(dt.ToOADate(), false, true);
                    }
                    break;
            }
            return val;
        }

        public static string GetPropertyValue(PropertyInfo pi, object obj) {
            string val = "";
            switch (pi.PropertyType.Name) {
                case "String":
                    val = ((string)pi.GetValue(obj)).ToSql();
                    break;
                case "Int32":
                    val = pi.GetValue(obj).ToString();
                    break;
                case "Double":
                    val = tt.ToStr((double)pi.GetValue(obj), false, true);
                    break;
                case "DateTime":
                    DateTime dt = (DateTime)pi.GetValue(obj);
                    if (tt.IsEmpty(dt)) {
                        val = "null";
                    } else {
                        val = tt.ToStr(dt.ToOADate(), false, true);
                    }
                    break;
            }
            return val;
        }

        /// <summary>
        /// For each property, values that render as "null" are skipped, as are ones tt.IsOff
        /// rejects, and an id above zero adds an ID column. An object with Name "x", Count 5 and an
        /// unset date gives INSERT INTO T(Name, Count) VALUES(&lt;literal of x&gt;, 5). With
        /// nothing left, it returns "".
        /// </summary>
        public static string BuildInsertQuery(string table, object obj, string excludeColumn = "", int id = 0) {
            List<string> columns = new List<string>();
            List<string> values = new List<string>();

            foreach (var pi in obj.GetType().GetProperties()) {
                if (pi.Name == excludeColumn)
                    continue;

                string val = GetPropertyValue(pi, obj);
                if (tt.Equ(val, "null"))
                    continue;

                if (tt.IsOff(val))
                    continue;

                values.Add(val);
                columns.Add(pi.Name);
            }

            if (id > 0) {
                columns.Add("ID");
                values.Add(id.ToString());
            }

            if (columns.Count == 0)
                return "";

            // compose query
            return string.Format("INSERT INTO {0}({1}) VALUES({2})", table, tt.ToStr(columns, ", "), tt.ToStr(values, ", "));
        }

        /// <summary>
        /// Field-based twin of BuildInsertQuery, using GetFieldValue.
        /// </summary>
        public static string BuildInsertQueryFromFields(string table, object obj, string excludeColumn = "", int id = 0) {
            List<string> columns = new List<string>();
            List<string> values = new List<string>();

            foreach (var pi in obj.GetType().GetFields()) {
                if (pi.Name == excludeColumn)
                    continue;

                string val = GetFieldValue(pi, obj);
                if (tt.Equ(val, "null"))
                    continue;

                if (tt.IsOff(val))
                    continue;

                values.Add(val);
                columns.Add(pi.Name);
            }

            if (id > 0) {
                columns.Add("ID");
                values.Add(id.ToString());
            }

            if (columns.Count == 0)
                return "";

            // compose query
            return string.Format("INSERT INTO {0}({1}) VALUES({2})", table, tt.ToStr(columns, ", "), tt.ToStr(values, ", "));
        }

        /// <summary>
        /// Returns -1 when nothing can be inserted, otherwise Exec's affected-row count, not a new
        /// identity.
        /// </summary>
        public int Insert(string table, object obj, string excludeColumn = "") {
            string query = BuildInsertQuery(table, obj, excludeColumn, 0);
            if (tt.IsOff(query))
                return -1;

            return Exec(query);
        }

        /// <summary>
        /// Sets every public field of obj, skipping those of a type that renders no value. A string
        /// cond is used as a raw WHERE clause. For an object cond, each field gives an equality test,
        /// or "is null" when it renders as null (an empty string or unset date). With no cond, every
        /// row of the table is updated.
        /// </summary>
        public int Update(string table, object obj, object cond = null) {
            List<string> columns = new List<string>();
            List<string> condList = new List<string>();

            foreach (var fi in obj.GetType().GetFields()) {
                string val = GetFieldValue(fi, obj);
                if (tt.IsOff(val))
                    continue;
                columns.Add(fi.Name + " = " + val);
            }

            if (cond != null) {
                if (cond is string) {
                    condList.Add(cond.ToString());
                } else {
                    foreach (var fi in cond.GetType().GetFields()) {
                        string val = GetFieldValue(fi, cond);
                        // A value rendered as null becomes "is null", because "= null" never
                        // matches in SQL.
                        if (!tt.Equ(val, "null"))
                            condList.Add(fi.Name + " = " + val);
                        else
                            condList.Add(fi.Name + " is null");
                    }
                }
            }

            // Without a condition no WHERE is added, so every row of the table is updated.
            string query = "UPDATE " + table + " SET " + tt.ToStr(columns, ", ");
            if (condList.Count > 0) {
                query += " WHERE " + tt.ToStr(condList, " AND ");
            }
            return Exec(query);
        }

        /// <summary>
        /// cond must not be null, because GetCondClause reads its type.
        /// </summary>
        public int Remove (string table, object cond) {
            string condClause = GetCondClause(cond);
            string query = tt.MT("DELETE FROM " + table, condClause, " WHERE ");
            return Exec(query);
        }

        /// <summary>
        /// CR characters are removed, then the text is split on lines holding only GO. The appended
        /// "\n" lets a final GO line match. "A\r\nGO\r\nB" gives batches "A" and "B\n". Execution
        /// stops at the first failing batch, and the earlier batches stay applied.
        /// </summary>
        public bool ExecScript(string script) {
            script = script.Replace("\r", "");
            var ls = tt.ToList1(script + "\n", "\nGO\n");
            foreach (var st in ls) {
                if (tt.IsEmpty(st))
                    continue;
                int res = Exec(st);
                if (res < 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// TOP 0 returns the column metadata without any rows. table is concatenated as raw SQL.
        /// </summary>
        public List<string> GetTableColumns(string table) {
            lock (lockObj) {
                List<string> cols = new List<string>();
                SqlDataReader rs = this.rs("SELECT TOP 0 * FROM " + table);
                if (rs == null) {
                    return cols;
                }

                for (int i = 0; i < rs.FieldCount; ++i) {
                    cols.Add(rs.GetName(i));
                }
                rs.Close();
                return cols;
            }
        }

        /// <summary>
        /// In sys.objects, type U marks a user table and V a view.
        /// </summary>
        public bool IsTableExists(string table) {
            string query =
                string.Format("SELECT 1 FROM sys.objects WHERE name = {0} AND type = N'U'", table.ToSql());
            return !IsEmpty(query);
        }

        public bool IsTableOrViewExists(string name) {
            string query =
                string.Format("SELECT 1 FROM sys.objects WHERE name = {0} AND type in(N'U', N'V')", name.ToSql());
            return !IsEmpty(query);
        }

        public bool IsColumnExists(string table, string column) {
            string query = string.Format("select c.name from sys.columns c"
                + " join sys.objects o on o.object_id=c.object_id where o.name={0} AND c.name={1}"
                + " and o.type in (N'U', N'V')", table.ToSql(), column.ToSql());
            return !IsEmpty(query);
        }

        /// <summary>
        /// "Server=s;Password=abc;Db=d" becomes "Server=s;password=xxxxxxxx;Db=d". Everything from
        /// the keyword up to the next ";" is replaced, and with no later ";" the rest is dropped.
        /// </summary>
        public string RemovePassword(string s) {
            int pos = s.ToLower().IndexOf("password");
            if (pos < 0)
                return s;

            string res = s.Substring(0, pos) + "password=xxxxxxxx;";
            int pos1 = s.ToLower().IndexOf(";", pos + 8);
            if (pos1 >= 0) {
                res += s.Substring(pos1 + 1);
            }
            return res;
        }

        public string GetConnectionString() {
            if (Connection == null)
                return "";
            return Connection.ConnectionString;
        }

        /// <summary>
        /// Each public field of cond gives an equality test, or "is null" when it renders as null.
        /// The tests are joined with AND. With no fields the result is "".
        /// </summary>
        public string GetCondClause(object cond) {
            List<string> condList = new List<string>();
            foreach (var fi in cond.GetType().GetFields()) {
                string val = GetFieldValue(fi, cond);
                if (tt.Equ(val, "null")) {
                    condList.Add(fi.Name + " is null");
                } else {
                    condList.Add(fi.Name + " = " + val);
                }
            }
            return condList.Count == 0 ? "" : tt.ToStr(condList, " AND ");
        }

        /// <summary>
        /// Returns the ID of the first matching row, or 0.
        /// </summary>
        public int GetId(string table, object cond) {
            string condClause = GetCondClause(cond);
            return GetInt(tt.MT("SELECT ID FROM " + table, condClause, " WHERE "));
        }

        public string Fit(string query) {
            if (MSSQL)
                return Fit_MSSQL(query);
            else
                return Fit_POSTGRES(query);
        }

        /// <summary>
        /// Doubled quotes are parked as \x01 so they do not split the text. A balanced query splits
        /// on ' into an odd number of pieces. Each even-index piece ends just before an opening
        /// quote, so appending N turns every literal into N'...'. "A='x'" gives pieces "A=", "x"
        /// and "", which become "A=N'x'". Queries with no quotes or unbalanced quotes come back
        /// unchanged.
        /// </summary>
        private string Fit_MSSQL(string query) {
            query = query.Replace("''", "\x01"); // stab for '' symbol
            List<string> ls = tt.ToList(query, "'", false, false);
            if (ls.Count < 3 || ls.Count % 2 != 1)
                return query.Replace("\x01", "''"); // all right!!

            for (int i = 0; i < ls.Count - 1; i += 2) {
                ls[i] = ls[i] + "N";
            }
            return tt.ToStr(ls, "'").Replace("\x01", "''");
        }

        private string Fit_POSTGRES(string query) {
            // Так как язык запросов PostgreSql практически совпадает с MSSQL,
            // то здесь пока ничего не нужно делать.
            return query;
        }

        /// <summary>
        /// Only the start of a transaction throws on failure. Commit and RollBack ignore Exec's
        /// result. These are plain statements on the shared connection, so they group only commands
        /// sent over that same open connection.
        /// </summary>
        public void BeginTransaction() {
            if (Exec("BEGIN TRANSACTION") < 0) {
                throw new Exception("BEGIN TRANSACTION FAILED");
            }
        }

        public void Commit() {
            Exec("COMMIT");
        }

        public void RollBack() {
            Exec("ROLLBACK");
        }
    } // db
} // EvvoRix
