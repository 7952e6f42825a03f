// Stand-in for SQL Server, part of stubs/SqlServer (not the real product): runs the
// T-SQL that Database/NQueue.sql and NQueue's tests use by handing each statement to
// SQLite (Microsoft.Data.Sqlite). Knows CREATE TABLE/PROCEDURE, DECLARE, SET, SELECT
// (with @variable assignment and TOP), INSERT, UPDATE, DELETE, IF/ELSE, BEGIN/END,
// RETURN and RAISERROR; datetimes are kept as sortable text on SQL Server's 1/300 s grid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	enum SqlType { Int, BigInt, Bit, DateTime, NVarChar, Guid }

	class ResultSet
	{
		public List<string> Names = new List<string>();
		public List<SqlType> Types = new List<SqlType>();
		public List<object[]> Rows = new List<object[]>();
	}

	class SqlError : Exception
	{
		public int Number, Class;
		public SqlError(string message, int number = 50000, int @class = 16) : base(message) { Number = number; Class = @class; }
	}

	/// <summary>What a statement hands back to the TDS session.</summary>
	interface IOutput
	{
		void Result(ResultSet result);
		void Done(long rowCount, bool isSelect);
		void Error(SqlError error);
	}

	abstract class Stmt { }
	class SimpleStmt : Stmt { public string Text; }
	class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }
	class IfStmt : Stmt { public string Condition; public Stmt Then, Else; }

	class Procedure
	{
		public string Name;
		public List<(string Name, string Type, string Default)> Parameters = new List<(string, string, string)>();
		public List<Stmt> Body;
	}

	static class Dates
	{
		static readonly DateTime Epoch = new DateTime(1900, 1, 1);
		public const string Format = "yyyy-MM-dd HH:mm:ss.fffffff";

		public static void ToTds(DateTime d, out int days, out int ticks)
		{
			days = (d.Date - Epoch).Days;
			long t = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
			if (t >= 300L * 86400) { days++; t = 0; }
			ticks = (int)t;
		}

		public static DateTime FromTds(int days, int ticks) =>
			Epoch.AddDays(days).AddTicks((long)Math.Round(ticks * (double)TimeSpan.TicksPerSecond / 300));

		/// <summary>The text a datetime is stored as: on the datetime grid, so it compares by value and comes back as it went in.</summary>
		public static string Text(DateTime d)
		{
			ToTds(d, out int days, out int ticks);
			return FromTds(days, ticks).ToString(Format, CultureInfo.InvariantCulture);
		}

		public static DateTime Parse(string s) => DateTime.Parse(s, CultureInfo.InvariantCulture);
	}

	class Database
	{
		public readonly string File;
		public readonly Dictionary<string, Procedure> Procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
		public readonly HashSet<string> BigIntIdentities = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		public Database(string file)
		{
			File = file;
			foreach (var f in new[] { file, file + "-wal", file + "-shm" })
				if (System.IO.File.Exists(f)) System.IO.File.Delete(f);
			using (var cn = Open())
			using (var cmd = new SqliteCommand("PRAGMA journal_mode=WAL", cn))
				cmd.ExecuteNonQuery();
		}

		public SqliteConnection Open()
		{
			var cn = new SqliteConnection("Data Source=" + File + ";Pooling=False");
			cn.Open();
			cn.CreateFunction("getdate", () => Dates.Text(DateTime.Now), false);
			cn.CreateFunction("newid", () => Guid.NewGuid().ToString(), false);
			cn.CreateFunction("dateadd", (string part, object number, object date) =>
			{
				if (number == null || date == null) return null;
				DateTime d = Dates.Parse((string)date);
				double n = Convert.ToDouble(number, CultureInfo.InvariantCulture);
				switch (part.ToLowerInvariant())
				{
					case "minute": case "mi": case "n": d = d.AddMinutes(n); break;
					// Only minute dateparts are supported, whereas SQL Server's DATEADD also takes
					// year, month, day, hour, second and its other dateparts.
					default: throw new SqlError("DATEADD part not supported: " + part);
				}
				return Dates.Text(d);
			}, false);
			return cn;
		}

		/// <summary>Runs a script of batches separated by GO lines.</summary>
		public void RunScript(string script)
		{
			using (var cn = Open())
			{
				var batch = new Batch(this, cn, null);
				foreach (string text in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
					if (text.Trim().Length > 0)
						batch.RunText(text);
			}
		}
	}

	/// <summary>Runs statements on one connection, with the variables of one batch or procedure call.</summary>
	class Batch
	{
		readonly Database _db;
		readonly SqliteConnection _cn;
		readonly IOutput _out;
		readonly Dictionary<string, object> _vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		long _rowCount;
		public int? ReturnValue;

		public Batch(Database db, SqliteConnection cn, IOutput output) { _db = db; _cn = cn; _out = output; }

		public void Set(string name, object value) =>
			_vars[name] = value is DateTime d ? Dates.Text(d) : value is bool b ? (b ? 1L : 0L) : value is Guid g ? g.ToString() : value;

		/// <summary>A batch's text: a CREATE PROCEDURE, or statements.</summary>
		public void RunText(string text)
		{
			text = Regex.Replace(text, @"^(\s*--[^\n]*\n)+", "");
			var m = Regex.Match(text, @"^\s*CREATE\s+PROC(EDURE)?\s+([\w.]+)(.*?)\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			if (m.Success)
			{
				var proc = new Procedure { Name = m.Groups[2].Value, Body = Parser.Parse(m.Groups[4].Value) };
				foreach (string p in Parser.SplitTopLevel(m.Groups[3].Value, ','))
				{
					var pm = Regex.Match(p, @"^\s*(@\w+)\s+(\w+(?:\s*\([^)]*\))?)(?:\s*=\s*(.+?))?(?:\s+OUT(PUT)?)?\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
					if (pm.Success) proc.Parameters.Add((pm.Groups[1].Value, pm.Groups[2].Value, pm.Groups[3].Success ? pm.Groups[3].Value : null));
				}
				// A procedure whose name already exists is replaced, whereas SQL Server's CREATE
				// PROCEDURE fails with an error saying that the object already exists.
				lock (_db.Procedures) _db.Procedures[proc.Name] = proc;
				_out?.Done(0, false);
				return;
			}
			Run(Parser.Parse(text));
		}

		public void Call(Procedure proc, Dictionary<string, object> arguments)
		{
			foreach (var p in proc.Parameters)
				_vars[p.Name] = arguments.TryGetValue(p.Name, out object v) ? Coerce(v, p.Type)
					: p.Default == null ? null : Coerce(Evaluate(p.Default), p.Type);
			Run(proc.Body);
		}

		/// <summary>Runs statements until RETURN; false when one failed (the batch stops there).</summary>
		public bool Run(List<Stmt> statements)
		{
			foreach (Stmt s in statements)
			{
				if (ReturnValue.HasValue) return true;
				// Any error stops the rest of the batch or procedure. SQL Server goes on after a
				// statement-terminating error, such as a constraint violation or a RAISERROR with
				// severity 16.
				try { Execute(s); }
				catch (SqlError e) { _out?.Error(e); return false; }
				catch (SqliteException e) { _out?.Error(new SqlError(e.Message, 50000 + e.SqliteErrorCode)); return false; }
				catch (FormatException e) { _out?.Error(new SqlError(e.Message, 241)); return false; }
			}
			return true;
		}

		void Execute(Stmt s)
		{
			switch (s)
			{
				case BlockStmt b:
					foreach (Stmt inner in b.Body) { if (ReturnValue.HasValue) return; Execute(inner); }
					return;
				case IfStmt i:
					object c = Evaluate(i.Condition);
					if (c != null && Convert.ToInt64(c) != 0) Execute(i.Then);
					else if (i.Else != null) Execute(i.Else);
					return;
			}
			string text = ((SimpleStmt)s).Text.Trim();
			string first = Regex.Match(text, @"^\w+").Value.ToUpperInvariant();
			switch (first)
			{
				case "DECLARE":
					foreach (string d in Parser.SplitTopLevel(text.Substring(7), ','))
					{
						var m = Regex.Match(d, @"^\s*(@\w+)\s+(\w+(?:\s*\([^)]*\))?)(?:\s*=\s*(.+))?$", RegexOptions.Singleline);
						if (!m.Success) throw new SqlError("Incorrect syntax near DECLARE: " + d);
						_vars[m.Groups[1].Value] = m.Groups[3].Success ? Coerce(Evaluate(m.Groups[3].Value), m.Groups[2].Value) : null;
					}
					return;
				case "SET":
					var set = Regex.Match(text, @"^SET\s+(@\w+)\s*=\s*(.+)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
					if (set.Success) { _vars[set.Groups[1].Value] = Evaluate(set.Groups[2].Value); _rowCount = 1; }
					return; // SET options such as NOCOUNT change nothing here
				case "RETURN":
					string rest = text.Substring(6).Trim();
					ReturnValue = rest.Length == 0 ? 0 : Convert.ToInt32(Evaluate(rest) ?? 0);
					return;
				case "RAISERROR":
					var args = Parser.SplitTopLevel(text.Substring(9).Trim().TrimStart('(').TrimEnd(')'), ',');
					var error = new SqlError(Convert.ToString(Evaluate(args[0]), CultureInfo.InvariantCulture), 50000,
						args.Count > 1 ? Convert.ToInt32(Evaluate(args[1])) : 16);
					// A severity of 10 or below is dropped without sending anything, whereas SQL
					// Server sends it to the client as an informational message.
					if (error.Class > 10) throw error;
					return;
			}
			var assign = Regex.Match(text, @"^SELECT\s+(TOP\s*\(?\s*\d+\s*\)?\s+)?(@\w+\s*=.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
			if (assign.Success)
			{
				// SELECT @a = x, @b = y FROM ...: every row assigns, the last one stays
				string list = assign.Groups[2].Value, tail = "";
				int from = Parser.IndexOfTopLevelWord(list, "FROM");
				if (from < 0) from = Parser.IndexOfTopLevelWord(list, "WHERE");
				if (from >= 0) { tail = list.Substring(from); list = list.Substring(0, from); }
				var names = new List<string>();
				var exprs = new List<string>();
				foreach (string item in Parser.SplitTopLevel(list, ','))
				{
					var m = Regex.Match(item, @"^\s*(@\w+)\s*=(.*)$", RegexOptions.Singleline);
					names.Add(m.Groups[1].Value);
					exprs.Add(m.Groups[2].Value);
				}
				var result = Query("SELECT " + assign.Groups[1].Value + string.Join(", ", exprs) + " " + tail);
				foreach (object[] row in result.Rows)
					for (int i = 0; i < names.Count; i++) _vars[names[i]] = row[i];
				_rowCount = result.Rows.Count;
				return;
			}
			using (var cmd = Command(text))
			using (var reader = cmd.ExecuteReader())
			{
				if (reader.FieldCount > 0)
				{
					var result = Read(reader);
					_rowCount = result.Rows.Count;
					_out?.Result(result);
					_out?.Done(_rowCount, true);
				}
				else
				{
					_rowCount = Math.Max(reader.RecordsAffected, 0);
					_out?.Done(_rowCount, false);
				}
			}
		}

		object Evaluate(string expression)
		{
			var result = Query("SELECT " + expression);
			return result.Rows.Count == 0 ? null : result.Rows[0][0];
		}

		ResultSet Query(string sql)
		{
			using (var cmd = Command(sql))
			using (var reader = cmd.ExecuteReader())
				return Read(reader);
		}

		SqliteCommand Command(string sql)
		{
			var cmd = _cn.CreateCommand();
			cmd.CommandText = Regex.Replace(Translate(sql), @"(?<![\w@])@\w+", m => m.Value.ToLowerInvariant());
			cmd.CommandTimeout = 60;
			foreach (var v in _vars)
				cmd.Parameters.AddWithValue(v.Key.ToLowerInvariant(), v.Value ?? DBNull.Value);
			cmd.Parameters.AddWithValue("@__rowcount", _rowCount);
			return cmd;
		}

		/// <summary>T-SQL to SQLite, for what this database uses.</summary>
		string Translate(string sql)
		{
			sql = Regex.Replace(sql, @"'(\d{4}-\d{2}-\d{2}(?:[ T]\d{2}:\d{2}(?::\d{2}(?:\.\d{1,7})?)?)?)'", m => "'" + Dates.Text(Dates.Parse(m.Groups[1].Value)) + "'");
			sql = Regex.Replace(sql, @"@@ROWCOUNT", "@__rowcount", RegexOptions.IgnoreCase);
			// SQLite's last_insert_rowid() keeps the connection's last inserted rowid across
			// statements and scopes, unlike SCOPE_IDENTITY(), which covers the current scope only.
			sql = Regex.Replace(sql, @"SCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"DATEADD\s*\(\s*(\w+)\s*,", "dateadd('$1',", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"^(\s*DELETE)\s+(?!FROM\b)", "$1 FROM ", RegexOptions.IgnoreCase);
			var top = Regex.Match(sql, @"^(\s*SELECT\s+)TOP\s*\(?\s*(\d+)\s*\)?", RegexOptions.IgnoreCase);
			if (top.Success)
				sql = sql.Substring(0, top.Index) + top.Groups[1].Value + sql.Substring(top.Index + top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[2].Value;
			if (Regex.IsMatch(sql, @"^\s*CREATE\s+TABLE", RegexOptions.IgnoreCase))
			{
				sql = Regex.Replace(sql, @"(\w+)\s+(BIGINT|INT)\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?\s+PRIMARY\s+KEY", m =>
				{
					if (m.Groups[2].Value.Equals("BIGINT", StringComparison.OrdinalIgnoreCase)) _db.BigIntIdentities.Add(m.Groups[1].Value);
					return m.Groups[1].Value + " INTEGER PRIMARY KEY AUTOINCREMENT";
				}, RegexOptions.IgnoreCase);
				// Sized string columns lose their length here. A value longer than the declared
				// size is stored whole, whereas SQL Server rejects it as truncated.
				sql = Regex.Replace(sql, @"\b(N?VARCHAR)\s*\(\s*(\d+|MAX)\s*\)", "$1 COLLATE NOCASE", RegexOptions.IgnoreCase);
			}
			return sql;
		}

		ResultSet Read(SqliteDataReader reader)
		{
			var result = new ResultSet();
			var declared = new string[reader.FieldCount];
			for (int i = 0; i < reader.FieldCount; i++)
			{
				result.Names.Add(reader.GetName(i));
				try { declared[i] = reader.GetDataTypeName(i).ToUpperInvariant(); } catch (Exception) { declared[i] = ""; }
			}
			while (reader.Read())
			{
				var row = new object[reader.FieldCount];
				for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
				result.Rows.Add(row);
			}
			for (int i = 0; i < declared.Length; i++)
				result.Types.Add(TypeOf(declared[i], result.Names[i], result.Rows.Select(r => r[i]).FirstOrDefault(v => v != null)));
			return result;
		}

		SqlType TypeOf(string declared, string name, object sample)
		{
			if (declared.Contains("BIGINT")) return SqlType.BigInt;
			if (declared == "INTEGER" && _db.BigIntIdentities.Contains(name)) return SqlType.BigInt;
			if (declared.Contains("INT") && declared != "INTEGER") return SqlType.Int;
			if (declared.Contains("BIT")) return SqlType.Bit;
			if (declared.Contains("DATETIME")) return SqlType.DateTime;
			if (declared.Contains("UNIQUEIDENTIFIER")) return SqlType.Guid;
			if (declared.Contains("CHAR")) return SqlType.NVarChar;
			switch (sample)
			{
				case long l: return l < int.MinValue || l > int.MaxValue ? SqlType.BigInt : SqlType.Int;
				case string _: return SqlType.NVarChar;
				default: return declared == "TEXT" ? SqlType.NVarChar : SqlType.Int;
			}
		}

		/// <summary>A value as a column or variable of the declared T-SQL type holds it.</summary>
		public static object Coerce(object value, string type)
		{
			if (value == null) return null;
			type = type.ToUpperInvariant();
			if (type.Contains("DATETIME"))
				return value is DateTime d ? Dates.Text(d) : Dates.Text(Dates.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)));
			// INT values are kept as 64-bit numbers with no range check, and a BIT keeps a value
			// such as 5 as it is. SQL Server raises an arithmetic overflow for an INT outside its
			// range and turns any nonzero BIT into 1.
			if (type.Contains("INT") || type == "BIT")
				return value is bool b ? (b ? 1L : 0L) : Convert.ToInt64(value, CultureInfo.InvariantCulture);
			if (value is Guid g) return g.ToString();
			if (value is DateTime dt) return Dates.Text(dt);
			return value is string ? value : Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}

	/// <summary>Splits T-SQL into statements: ';' ends one, BEGIN ... END groups them, IF cond stmt [ELSE stmt].</summary>
	static class Parser
	{
		struct Token { public string Text; public int Start, End; }

		static readonly HashSet<string> StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{ "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "RETURN", "RAISERROR", "BEGIN", "IF", "CREATE" };

		static List<Token> Tokenize(string s)
		{
			var tokens = new List<Token>();
			int i = 0;
			while (i < s.Length)
			{
				char c = s[i];
				int start = i;
				if (char.IsWhiteSpace(c)) { i++; continue; }
				if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
				if (c == '/' && i + 1 < s.Length && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 2; continue; }
				if (c == '\'')
				{
					i++;
					while (i < s.Length) { if (s[i] == '\'') { if (i + 1 < s.Length && s[i + 1] == '\'') i += 2; else break; } else i++; }
					i++;
				}
				else if (char.IsLetterOrDigit(c) || c == '@' || c == '_' || c == '#')
				{
					while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '@' || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '.')) i++;
				}
				else i++;
				tokens.Add(new Token { Text = s.Substring(start, Math.Min(i, s.Length) - start), Start = start, End = Math.Min(i, s.Length) });
			}
			return tokens;
		}

		public static List<Stmt> Parse(string text)
		{
			var tokens = Tokenize(text);
			int pos = 0;
			var list = ParseList(text, tokens, ref pos, false);
			return list;
		}

		static bool Is(List<Token> t, int pos, string word) => pos < t.Count && t[pos].Text.Equals(word, StringComparison.OrdinalIgnoreCase);

		static List<Stmt> ParseList(string text, List<Token> t, ref int pos, bool untilEnd)
		{
			var list = new List<Stmt>();
			while (pos < t.Count)
			{
				if (t[pos].Text == ";") { pos++; continue; }
				if (untilEnd && Is(t, pos, "END")) { pos++; return list; }
				list.Add(ParseStatement(text, t, ref pos));
			}
			return list;
		}

		static Stmt ParseStatement(string text, List<Token> t, ref int pos)
		{
			if (Is(t, pos, "BEGIN"))
			{
				pos++;
				return new BlockStmt { Body = ParseList(text, t, ref pos, true) };
			}
			if (Is(t, pos, "IF"))
			{
				int start = ++pos, depth = 0;
				while (pos < t.Count && !(depth == 0 && pos > start && StatementWords.Contains(t[pos].Text)))
				{
					if (t[pos].Text == "(") depth++;
					if (t[pos].Text == ")") depth--;
					pos++;
				}
				var stmt = new IfStmt { Condition = text.Substring(t[start].Start, t[pos - 1].End - t[start].Start) };
				stmt.Then = ParseStatement(text, t, ref pos);
				while (pos < t.Count && t[pos].Text == ";") pos++;
				if (Is(t, pos, "ELSE")) { pos++; stmt.Else = ParseStatement(text, t, ref pos); }
				return stmt;
			}
			int first = pos, level = 0;
			while (pos < t.Count)
			{
				string w = t[pos].Text;
				if (w == "(") level++;
				if (w == ")") level--;
				if (level == 0 && pos > first && (w == ";" || w.Equals("ELSE", StringComparison.OrdinalIgnoreCase) || w.Equals("END", StringComparison.OrdinalIgnoreCase))) break;
				pos++;
			}
			return new SimpleStmt { Text = text.Substring(t[first].Start, t[pos - 1].End - t[first].Start) };
		}

		public static List<string> SplitTopLevel(string s, char separator)
		{
			var parts = new List<string>();
			int depth = 0, start = 0;
			bool quoted = false;
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '\'') quoted = !quoted;
				if (quoted) continue;
				if (c == '(') depth++;
				if (c == ')') depth--;
				if (c == separator && depth == 0) { parts.Add(s.Substring(start, i - start)); start = i + 1; }
			}
			parts.Add(s.Substring(start));
			return parts.Where(p => p.Trim().Length > 0).ToList();
		}

		public static int IndexOfTopLevelWord(string s, string word)
		{
			int depth = 0;
			foreach (Token token in Tokenize(s))
			{
				if (token.Text == "(") depth++;
				if (token.Text == ")") depth--;
				if (depth == 0 && token.Text.Equals(word, StringComparison.OrdinalIgnoreCase)) return token.Start;
			}
			return -1;
		}
	}
}
