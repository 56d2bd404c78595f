// Part of the SQL Server stand-in (see Program.cs): T-SQL rewritten for SQLite, just where the
// two differ.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlServerStub
{
	/// <summary>
	/// A token of a T-SQL batch: 's' a string literal (N prefix dropped), 'w' a word (names,
	/// keywords, numbers, @variables, dotted names), 'b' a [bracketed] name, ' ' white space,
	/// 'p' one punctuation character.
	/// </summary>
	class Tok
	{
		public string Text;
		public char Kind;

		public bool Sig { get { return Kind != ' '; } }
		public bool IsVar { get { return Kind == 'w' && Text.StartsWith("@"); } }
		public bool Is(string s) { return Kind != 's' && string.Equals(Text, s, StringComparison.OrdinalIgnoreCase); }

		static readonly HashSet<string> StatementStarts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{ "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "CREATE", "DROP", "ALTER", "BEGIN", "COMMIT", "ROLLBACK", "IF", "EXEC" };

		/// <summary>
		/// Here object_id is the table name, not the integer SQL Server gives. Only tables ('U')
		/// and views ('V') are listed.
		/// </summary>
		const string SysObjects = "(SELECT name, name AS object_id, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type FROM sqlite_master WHERE type IN ('table','view'))";
		const string SysColumns = "(SELECT m.name AS object_id, p.name AS name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table','view'))";

		public static List<Tok> Parse(string sql)
		{
			var list = new List<Tok>();
			int i = 0;
			while (i < sql.Length)
			{
				char c = sql[i];
				int start = i;
				if (char.IsWhiteSpace(c))
				{
					while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
					list.Add(new Tok { Text = sql.Substring(start, i - start), Kind = ' ' });
				}
				else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
				{
					while (i < sql.Length && sql[i] != '\n') i++;
					list.Add(new Tok { Text = " ", Kind = ' ' });
				}
				else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\'' && !(list.Count > 0 && list[list.Count - 1].Kind == 'w')))
				{
					if (c != '\'') start = ++i;
					i++;
					while (i < sql.Length && (sql[i] != '\'' || (i + 1 < sql.Length && sql[i + 1] == '\'' && ++i > 0))) i++;
					i = Math.Min(i + 1, sql.Length);
					list.Add(new Tok { Text = sql.Substring(start, i - start), Kind = 's' });
				}
				else if (c == '[')
				{
					while (i < sql.Length && sql[i] != ']') i++;
					i = Math.Min(i + 1, sql.Length);
					list.Add(new Tok { Text = sql.Substring(start, i - start), Kind = 'b' });
				}
				else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '.')
				{
					while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '.' || sql[i] == '$')) i++;
					list.Add(new Tok { Text = sql.Substring(start, i - start), Kind = 'w' });
				}
				else
				{
					i++;
					list.Add(new Tok { Text = c.ToString(), Kind = 'p' });
				}
			}
			return list;
		}

		public static string StripNPrefix(string sql)
		{
			return string.Concat(Parse(sql).Select(t => t.Text));
		}

		public static string FirstWord(List<Tok> st)
		{
			var t = st.FirstOrDefault(x => x.Sig);
			return t == null ? "" : t.Text.ToUpperInvariant();
		}

		// Statements end at ';' or where a new one begins at the top level, as T-SQL allows.
		public static List<List<Tok>> Split(List<Tok> toks)
		{
			var res = new List<List<Tok>>();
			var cur = new List<Tok>();
			int depth = 0;
			bool insertHasSource = false;
			Tok prev = null;
			foreach (var t in toks)
			{
				if (t.Kind == 'p' && t.Text == "(") depth++;
				if (t.Kind == 'p' && t.Text == ")") depth--;
				bool flush = false;
				if (depth == 0 && t.Kind == 'p' && t.Text == ";")
				{
					Flush(res, ref cur);
					insertHasSource = false;
					prev = null;
					continue;
				}
				if (depth == 0 && t.Kind == 'w' && StatementStarts.Contains(t.Text) && cur.Any(x => x.Sig))
				{
					bool inInsert = FirstWord(cur) == "INSERT" && !insertHasSource;
					bool union = prev != null && (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT"));
					bool view = prev != null && prev.Is("AS") && FirstWord(cur) == "CREATE";
					if (t.Is("SELECT") && (inInsert || union || view))
						insertHasSource = true;
					else
						flush = true;
				}
				if (depth == 0 && t.Is("VALUES"))
					insertHasSource = true;
				if (flush)
				{
					Flush(res, ref cur);
					insertHasSource = false;
				}
				cur.Add(t);
				if (t.Sig) prev = t;
			}
			Flush(res, ref cur);
			return res;
		}

		static void Flush(List<List<Tok>> res, ref List<Tok> cur)
		{
			if (cur.Any(x => x.Sig))
				res.Add(cur);
			cur = new List<Tok>();
		}

		static int Next(List<Tok> t, int i) { do i++; while (i < t.Count && !t[i].Sig); return i; }
		static int Prev(List<Tok> t, int i) { do i--; while (i >= 0 && !t[i].Sig); return i; }
		static bool At(List<Tok> t, int i, string s) { return i >= 0 && i < t.Count && t[i].Is(s); }

		static int Match(List<Tok> t, int open)
		{
			int depth = 0;
			for (int i = open; i < t.Count; i++)
			{
				if (t[i].Kind == 'p' && t[i].Text == "(") depth++;
				if (t[i].Kind == 'p' && t[i].Text == ")" && --depth == 0) return i;
			}
			return t.Count - 1;
		}

		static int MatchBack(List<Tok> t, int close)
		{
			int depth = 0;
			for (int i = close; i >= 0; i--)
			{
				if (t[i].Kind == 'p' && t[i].Text == ")") depth++;
				if (t[i].Kind == 'p' && t[i].Text == "(" && --depth == 0) return i;
			}
			return 0;
		}

		// ISNULL(x, 'text') is a string, as is a literal: '+' next to one joins strings.
		static bool IsNullCallOfText(List<Tok> t, int open, int close)
		{
			int name = Prev(t, open);
			return (At(t, name, "ISNULL") || At(t, name, "IFNULL")) && t[Prev(t, close)].Kind == 's';
		}

		static bool StringOperand(List<Tok> t, int i, bool left)
		{
			if (i < 0 || i >= t.Count) return false;
			if (t[i].Kind == 's') return true;
			if (left && t[i].Text == ")")
				return IsNullCallOfText(t, MatchBack(t, i), i);
			if (!left && (t[i].Is("ISNULL") || t[i].Is("IFNULL")))
			{
				int open = Next(t, i);
				return IsNullCallOfText(t, open, Match(t, open));
			}
			return false;
		}

		// UPDATE T SET @v = COL = expr: drops "@v =" and gives the variable and the column.
		public static void TakeAssignment(List<Tok> st, out string var, out string col)
		{
			var = col = null;
			int set = st.FindIndex(x => x.Is("SET"));
			int v = Next(st, set);
			if (set < 0 || v >= st.Count || !st[v].IsVar) return;
			int eq1 = Next(st, v), c = Next(st, eq1), eq2 = Next(st, c);
			if (!At(st, eq1, "=") || !At(st, eq2, "=")) return;
			var = st[v].Text;
			col = st[c].Text;
			for (int i = v; i <= eq1; i++)
				st[i] = new Tok { Text = "", Kind = ' ' };
		}

		// "T WHERE cond" of an UPDATE statement.
		public static string UpdateTarget(List<Tok> st)
		{
			int upd = st.FindIndex(x => x.Is("UPDATE")), set = st.FindIndex(x => x.Is("SET")), where = st.FindIndex(x => x.Is("WHERE"));
			string table = string.Concat(st.Skip(upd + 1).Take(set - upd - 1).Select(x => x.Text)).Trim();
			return where < 0 ? table : table + " " + string.Concat(st.Skip(where).Select(x => x.Text));
		}

		// T of an INSERT [INTO] T statement.
		public static string InsertTarget(List<Tok> st)
		{
			int i = Next(st, st.FindIndex(x => x.Is("INSERT")));
			if (At(st, i, "INTO")) i = Next(st, i);
			return st[i].Text.Trim('[', ']');
		}

		public static string Rewrite(List<Tok> src, Func<string, string> batchVar, string identity)
		{
			var t = src.Select(x => new Tok { Text = x.Text, Kind = x.Kind }).ToList();
			string limit = null;
			for (int i = 0; i < t.Count; i++)
			{
				var k = t[i];
				if (k.Kind == 's')
					continue;
				// Only a TOP right after the statement's first SELECT becomes LIMIT. A TOP in a
				// subquery is left as written, although SQL Server accepts it there.
				if (k.Is("TOP") && At(t, Prev(t, i), "SELECT") && Prev(t, Prev(t, i)) < 0)
				{
					int n = Next(t, i);
					limit = t[n].Text;
					k.Text = t[n].Text = "";
				}
				else if (k.Is("+") && (StringOperand(t, Prev(t, i), true) || StringOperand(t, Next(t, i), false)))
					k.Text = "||";
				else if (k.Is("=") && At(t, Next(t, i), "ANY"))
				{
					k.Text = "IN";
					t[Next(t, i)].Text = "";
				}
				else if ((k.Is("NVARCHAR") || k.Is("VARCHAR")) && At(t, Next(t, Next(t, i)), "MAX"))
				{
					int close = Match(t, Next(t, i));
					for (int j = i + 1; j <= close; j++) t[j].Text = "";
					k.Text = "TEXT";
				}
				else if (k.Is("IDENTITY"))
				{
					// The seed and increment are dropped, so SQLite numbers rows from its own
					// sequence. SQL Server would start at the given seed and step by the given
					// increment.
					int open = Next(t, i), close = At(t, open, "(") ? Match(t, open) : i;
					for (int j = i + 1; j <= close; j++) t[j].Text = "";
					int type = Prev(t, i);
					if (At(t, type, "INT")) t[type].Text = "INTEGER";
					int pk = Next(t, close), key = Next(t, pk);
					if (At(t, pk, "PRIMARY") && At(t, key, "KEY"))
					{
						k.Text = "";
						t[key].Text += " AUTOINCREMENT";
					}
					else
						k.Text = "PRIMARY KEY AUTOINCREMENT";
				}
				else if (k.Is("ISNULL"))
					k.Text = "IFNULL";
				else if (k.Is("sys.objects"))
					k.Text = SysObjects;
				else if (k.Is("sys.columns"))
					k.Text = SysColumns;
				else if (k.Is("scope_identity") && At(t, Next(t, i), "("))
				{
					int close = Match(t, Next(t, i));
					for (int j = i + 1; j <= close; j++) t[j].Text = "";
					k.Text = identity;
				}
				else if (k.IsVar && batchVar(k.Text) != null)
					k.Text = batchVar(k.Text);
			}
			var sb = new StringBuilder(string.Concat(t.Select(x => x.Text)));
			if (limit != null)
				sb.Append(" LIMIT ").Append(limit);
			return sb.ToString();
		}
	}
}
