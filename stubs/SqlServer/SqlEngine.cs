// Part of the SQL Server stand-in (see Program.cs): runs T-SQL batches on SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
	/// <summary>
	/// One SQLite database shared by every session; a batch runs under a lock, statement by
	/// statement, and its results come back as TDS tokens.
	/// </summary>
	public class SqlEngine
	{
		const ushort CmdSelect = 0xC1, CmdInsert = 0xC3, CmdDelete = 0xC4, CmdUpdate = 0xC5;

		readonly SqliteConnection conn;
		readonly object sync = new object();

		// dd.DropTable: IF OBJECT_ID(@name, N'U') IS NOT NULL BEGIN ... DROP TABLE ... EXEC(@sql) END
		static readonly Regex DropIfExists = new Regex(@"^\s*IF\s+OBJECT_ID\s*\(\s*(?<name>@\w+|'(?:[^']|'')*')\s*,\s*'U'\s*\)\s+IS\s+NOT\s+NULL\s+BEGIN\b.*\bDROP\s+TABLE\b.*\bEND\s*;?\s*$",
			RegexOptions.Singleline | RegexOptions.IgnoreCase);

		public SqlEngine(string dbFile)
		{
			// Every login uses this one file whatever database it names, unlike SQL Server, which
			// keeps databases apart.
			conn = new SqliteConnection("Data Source=" + dbFile);
			conn.Open();
		}

		public byte[] Execute(string batch, Dictionary<string, object> prms, bool rpc)
		{
			var w = new TokenWriter();
			byte doneToken = rpc ? TokenWriter.DoneInProcToken : TokenWriter.DoneToken;
			bool failed = false;
			// Batches from all sessions run one at a time on one connection, whereas SQL Server
			// runs sessions concurrently.
			lock (sync)
			{
				var run = new BatchRun { Params = prms ?? new Dictionary<string, object>() };
				try
				{
					foreach (var st in Statements(batch, run))
						Run(st, run, w, doneToken);
				}
				catch (Exception ex)
				{
					// The first error ends the whole batch, whereas SQL Server lets many errors
					// end only the failing statement.
					w.Error(ex.Message.Replace("SQLite error\n", "").Trim());
					w.Done(doneToken, TokenWriter.DoneError | TokenWriter.DoneMore, 0, 0);
					failed = true;
				}
			}
			ushort status = failed ? TokenWriter.DoneError : (ushort)0;
			if (rpc)
				w.ReturnStatus(failed ? 1 : 0).Done(TokenWriter.DoneProcToken, status, 0, 0);
			else
				w.Done(TokenWriter.DoneToken, status, 0, 0);
			return w.ToArray();
		}

		class BatchRun
		{
			public Dictionary<string, object> Params;
			public Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			public object Identity;
		}

		List<List<Tok>> Statements(string batch, BatchRun run)
		{
			var m = DropIfExists.Match(Tok.StripNPrefix(batch));
			if (m.Success)
			{
				string name = m.Groups["name"].Value;
				name = name.StartsWith("@") ? Convert.ToString(run.Params[name]) : name.Substring(1, name.Length - 2).Replace("''", "'");
				name = name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
				return new List<List<Tok>> { Tok.Parse("DROP TABLE IF EXISTS [" + name + "]") };
			}
			return Tok.Split(Tok.Parse(batch));
		}

		void Run(List<Tok> st, BatchRun run, TokenWriter w, byte doneToken)
		{
			string kind = Tok.FirstWord(st);
			if (kind == "DECLARE")
			{
				run.Vars[st.First(t => t.IsVar).Text] = null;
				w.Done(doneToken, TokenWriter.DoneMore, 0, 0);
				return;
			}
			// UPDATE T SET @v = COL = expr WHERE ...: @v gets the new value of COL.
			string assignVar = null, assignCol = null;
			if (kind == "UPDATE")
				Tok.TakeAssignment(st, out assignVar, out assignCol);

			string sql = Tok.Rewrite(st, name => run.Vars.ContainsKey(name) ? Literal(run.Vars[name]) : null, Literal(run.Identity));
			using (var cmd = new SqliteCommand(sql, conn))
			{
				foreach (var p in run.Params)
					if (Regex.IsMatch(sql, Regex.Escape(p.Key) + @"\b", RegexOptions.IgnoreCase))
						cmd.Parameters.Add(new SqliteParameter(p.Key, p.Value ?? DBNull.Value));
				using (var r = cmd.ExecuteReader())
				{
					if (r.FieldCount > 0)
					{
						WriteResult(r, w, doneToken);
						return;
					}
				}
			}
			ushort curCmd = kind == "INSERT" ? CmdInsert : kind == "UPDATE" ? CmdUpdate : kind == "DELETE" ? CmdDelete : (ushort)0;
			if (curCmd == 0)
			{
				w.Done(doneToken, TokenWriter.DoneMore, 0, 0);
				return;
			}
			long changes = (long)Scalar("SELECT changes()");
			if (curCmd == CmdInsert && changes > 0 && HasIdentity(Tok.InsertTarget(st)))
				run.Identity = Scalar("SELECT last_insert_rowid()");
			if (assignVar != null)
				run.Vars[assignVar] = Scalar(string.Format("SELECT {0} FROM {1}", assignCol, Tok.UpdateTarget(st)));
			w.Done(doneToken, (ushort)(TokenWriter.DoneMore | TokenWriter.DoneCount), curCmd, changes);
		}

		// An IDENTITY column is made AUTOINCREMENT by Tok.Rewrite.
		bool HasIdentity(string table)
		{
			using (var cmd = new SqliteCommand("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = @t COLLATE NOCASE AND sql LIKE '%AUTOINCREMENT%'", conn))
			{
				cmd.Parameters.Add(new SqliteParameter("@t", table));
				return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
			}
		}

		object Scalar(string sql)
		{
			using (var cmd = new SqliteCommand(sql, conn))
			{
				object v = cmd.ExecuteScalar();
				return v is DBNull ? null : v;
			}
		}

		static string Literal(object v)
		{
			if (v == null)
				return "NULL";
			if (v is string)
				return "'" + ((string)v).Replace("'", "''") + "'";
			return Convert.ToString(v, CultureInfo.InvariantCulture);
		}

		// Column types: INT, FLOAT or NVARCHAR from the declared type, else from the values.
		static void WriteResult(SqliteDataReader r, TokenWriter w, byte doneToken)
		{
			var names = new List<string>();
			var rows = new List<object[]>();
			for (int i = 0; i < r.FieldCount; i++)
				names.Add(r.GetName(i));
			// Columns are reported only as INT, FLOAT or NVARCHAR, so dates come back as text and
			// decimals as FLOAT, rather than with SQL Server's own column types.
			var declared = Enumerable.Range(0, r.FieldCount).Select(i => (r.GetDataTypeName(i) ?? "").ToUpperInvariant()).ToList();
			while (r.Read())
			{
				var row = new object[r.FieldCount];
				for (int i = 0; i < row.Length; i++)
					row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
				rows.Add(row);
			}
			var types = new List<byte>();
			for (int i = 0; i < names.Count; i++)
			{
				object sample = rows.Select(x => x[i]).FirstOrDefault(x => x != null);
				types.Add(TypeOf(declared[i], sample));
			}
			w.ColMetaData(names, types);
			foreach (var row in rows)
			{
				for (int i = 0; i < row.Length; i++)
					if (row[i] != null)
						row[i] = types[i] == TokenWriter.TypeInt ? Convert.ToInt32(row[i])
							: types[i] == TokenWriter.TypeFloat ? (object)Convert.ToDouble(row[i], CultureInfo.InvariantCulture)
							: Convert.ToString(row[i], CultureInfo.InvariantCulture);
				w.Row(row, types);
			}
			w.Done(doneToken, (ushort)(TokenWriter.DoneMore | TokenWriter.DoneCount), CmdSelect, rows.Count);
		}

		static byte TypeOf(string declared, object sample)
		{
			if (declared.Contains("INT"))
				return TokenWriter.TypeInt;
			if (declared.Contains("FLOA") || declared.Contains("REAL") || declared.Contains("DOUB"))
				return TokenWriter.TypeFloat;
			if (declared.Contains("CHAR") || declared.Contains("TEXT") || sample == null)
				return TokenWriter.TypeNVarChar;
			if (sample is long || sample is int || sample is short || sample is byte || sample is bool)
				return TokenWriter.TypeInt;
			if (sample is double || sample is float || sample is decimal)
				return TokenWriter.TypeFloat;
			return TokenWriter.TypeNVarChar;
		}
	}
}
