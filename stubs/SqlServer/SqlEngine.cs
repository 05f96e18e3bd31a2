// Stand-in for the query engines of Microsoft SQL Server and of Access (behind OLE DB): in-memory
// tables, and only the SQL that LobStream sends in each dialect plus the setup statements (create
// table, insert with parameters). Anything else is refused with an error that names the statement.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
	/// <summary>
	/// One result set of one column: a count (int) or binary values.
	/// </summary>
	internal class ResultSet
	{
		public string ColumnName { get; set; }
		public bool IsInt { get; set; }
		public List<object> Values { get; set; } = new List<object>();
	}

	/// <summary>
	/// Runs the statements of a batch in turn over the tables it holds. Variables hold the
	/// parameters sent with the batch and receive what the batch assigns.
	/// </summary>
	internal class SqlEngine
	{
		private const string Name = @"\[?(?<{0}>\w+)\]?";
		private const string SqlServerWhere = @"\s+where\s+cast\(\s*\[?(?<key>\w+)\]?\s+as\s+varchar\(50\)\s*\)\s*=\s*cast\(\s*(?<id>@\w+)\s+as\s+varchar\(50\)\s*\)";
		private const string AccessWhere = @"\s+where\s+cstr\(\s*\[?(?<key>\w+)\]?\s*\)\s*=\s*cstr\(\s*(?<id>@\w+)\s*\)";
		private const string Where = "WHERE";
		private static readonly string FromWhere = @"\s+from\s+" + N("table") + Where;
		private static readonly string[] AccessStatements = { "count", "select", "update", "concatenate", "create", "insert" };
		private static readonly (string Kind, string Pattern)[] Statements =
		{
			("declare", @"declare\s+(?<var>@\w+)\s+\w+"),
			("if", @"if\s*\(\s*(?<var>@\w+)\s*=\s*(?<number>\d+)\s*\)"),
			("count", @"select\s+count\(\s*" + N("column") + @"\s*\)" + FromWhere),
			("substring", @"select\s+substring\(\s*" + N("lob") + @"\s*,\s*(?<start>@\w+)\s*,\s*(?<length>@\w+)\s*\)" + FromWhere),
			("datalength", @"select\s+(?<var>@\w+)\s*=\s*datalength\(\s*" + N("lob") + @"\s*\)" + FromWhere),
			("textvalid", @"select\s+(?<var>@\w+)\s*=\s*textvalid\(\s*'" + N("pointerTable") + @"\." + N("pointerLob") + @"'\s*,\s*textptr\(\s*" + N("lob") + @"\s*\)\s*\)" + FromWhere),
			("textptr", @"select\s+(?<var>@\w+)\s*=\s*textptr\(\s*" + N("lob") + @"\s*\)" + FromWhere),
			("select", @"select\s+" + N("lob") + FromWhere),
			("update", @"update\s+" + N("table") + @"\s+set\s+" + N("lob") + @"\s*=\s*(?<value>@\w+|null)" + Where),
			("append", @"update\s+" + N("table") + @"\s+set\s+" + N("lob") + @"\s*\.write\(\s*(?<value>@\w+)\s*,\s*null\s*,\s*null\s*\)" + Where),
			("readtext", @"readtext\s+" + N("table") + @"\." + N("lob") + @"\s+(?<pointer>@\w+)\s+(?<offset>@\w+)\s+(?<size>@\w+)"),
			("writetext", @"writetext\s+" + N("table") + @"\." + N("lob") + @"\s+(?<pointer>@\w+)\s+with\s+log\s+(?<value>@\w+)"),
			("updatetext", @"updatetext\s+" + N("table") + @"\." + N("lob") + @"\s+(?<pointer>@\w+)\s+null\s+null\s+with\s+log\s+(?<value>@\w+)"),
			("concatenate", @"update\s+" + N("table") + @"\s+set\s+" + N("lob") + @"\s*=\s*\(\s*\[?\k<lob>\]?\s*&\s*(?<value>@\w+)\s*\)" + Where),
			("create", @"create\s+table\s+" + N("table") + @"\s*\((?<columns>.*)\)"),
			("insert", @"insert\s+into\s+" + N("table") + @"\s*\((?<columns>[^)]*)\)\s*values\s*\((?<values>[^)]*)\)"),
		};

		private readonly (string Kind, Regex Pattern)[] _statements;
		private readonly int _keyLength;
		private readonly Dictionary<string, Table> _tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
		private long _lastRowId = 0;

		/// <summary>
		/// Takes Access SQL when access is true, else T-SQL. Access compares keys as whole text,
		/// T-SQL as text cut to 50 characters.
		/// </summary>
		public SqlEngine(bool access)
		{
			string where = access ? AccessWhere : SqlServerWhere;
			this._statements = Statements.Where(s => access ? AccessStatements.Contains(s.Kind) : s.Kind != "concatenate").Select(s => (s.Kind, P(s.Pattern.Replace(Where, where)))).ToArray();
			this._keyLength = access ? int.MaxValue : 50;
		}

		/// <summary>
		/// Runs the batch. An error stops it and is thrown with its message.
		/// </summary>
		public List<ResultSet> Execute(string sql, Dictionary<string, object> variables)
		{
			List<ResultSet> results = new List<ResultSet>();
			int at = 0;
			bool skip = false;

			while (sql.Substring(at).Trim().Length > 0)
			{
				(string kind, Match match) = this._statements.Select(s => (s.Kind, s.Pattern.Match(sql, at))).FirstOrDefault(s => s.Item2.Success);
				if (kind == null)
				{
					// Any statement outside the patterns above is refused here, whereas the real
					// engines run any statement that is valid in their dialect.
					throw new InvalidOperationException("The stand-in does not support this statement: " + sql);
				}
				at += match.Length;
				// The statement after a false IF is skipped.
				skip = skip ? false : this.Run(kind, match, variables, results);
			}

			return results;
		}

		private bool Run(string kind, Match m, Dictionary<string, object> variables, List<ResultSet> results)
		{
			string text(string group) => m.Groups[group].Value;
			object value(string group) => text(group).Equals("null", StringComparison.OrdinalIgnoreCase) ? null : Variable(variables, text(group));

			switch (kind)
			{
				case "declare":
					variables[text("var")] = null;
					return false;
				case "if":
					object tested = Variable(variables, text("var"));
					return !(tested != null && Convert.ToInt64(tested) == long.Parse(text("number")));
				case "create":
					if (this._tables.ContainsKey(text("table")))
					{
						throw new InvalidOperationException("There is already an object named '" + text("table") + "' in the database.");
					}
					Table created = new Table();
					// Only the first word of each column definition is kept, so types, sizes and
					// constraints are dropped and a cell takes a value of any type, unlike SQL
					// Server, which enforces column types.
					created.Columns = text("columns").Split(',').Select(c => c.Trim().Split(' ')[0].Trim('[', ']')).ToList();
					this._tables[text("table")] = created;
					return false;
				case "insert":
					Table table = this.FindTable(text("table"));
					string[] columns = text("columns").Split(',');
					string[] values = text("values").Split(',');
					if (columns.Length != values.Length)
					{
						// This message is given whichever side is longer, while SQL Server gives a
						// separate message when there are more columns than values.
						throw new InvalidOperationException("There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
					}
					Row row = new Row { Id = ++this._lastRowId, Values = new object[table.Columns.Count], HasPointer = new bool[table.Columns.Count] };
					for (int i = 0; i < columns.Length; i++)
					{
						int column = table.Column(columns[i].Trim().Trim('[', ']'));
						string parameter = values[i].Trim();
						// Each value must be a parameter name or NULL: a literal is looked up as a
						// variable and fails with "Must declare the scalar variable", whereas the
						// real engines accept literals in VALUES.
						row.Values[column] = parameter.Equals("null", StringComparison.OrdinalIgnoreCase) ? null : Variable(variables, parameter);
						// A cell inserted as NULL gets its text pointer at its first update.
						row.HasPointer[column] = row.Values[column] != null;
					}
					table.Rows.Add(row);
					return false;
				case "readtext":
				case "writetext":
				case "updatetext":
					return this.RunText(kind, m, variables, results);
			}

			Table target = this.FindTable(text("table"));
			int lob = m.Groups["lob"].Success ? target.Column(text("lob")) : -1;
			List<Row> rows = this.Matching(target, text("key"), Variable(variables, text("id")));
			switch (kind)
			{
				case "count":
					int key = target.Column(text("column"));
					results.Add(new ResultSet { IsInt = true, Values = { rows.Count(r => r.Values[key] != null) } });
					break;
				case "select":
					results.Add(new ResultSet { ColumnName = target.Columns[lob], Values = rows.Select(r => r.Values[lob]).ToList() });
					break;
				case "substring":
					long start = Convert.ToInt64(Variable(variables, text("start")));
					long length = Convert.ToInt64(Variable(variables, text("length")));
					results.Add(new ResultSet { Values = rows.Select(r => (object)Slice(Binary(r.Values[lob]), start - 1, length)).ToList() });
					break;
				case "datalength":
					// As in T-SQL, the variable keeps its value when no row matches.
					rows.ForEach(r => variables[text("var")] = r.Values[lob] == null ? null : (object)(long)Binary(r.Values[lob]).Length);
					break;
				case "textvalid":
					int pointerLob = this.FindTable(text("pointerTable")).Column(text("pointerLob"));
					rows.ForEach(r => variables[text("var")] = this.Cell(text("pointerTable"), pointerLob, Pointer(r, lob)) == null ? 0 : 1);
					break;
				case "textptr":
					rows.ForEach(r => variables[text("var")] = Pointer(r, lob));
					break;
				case "update":
					byte[] bytes = Binary(value("value"));
					rows.ForEach(r => { r.Values[lob] = bytes; r.HasPointer[lob] = true; });
					break;
				case "append":
					if (rows.Any(r => r.Values[lob] == null))
					{
						throw new InvalidOperationException("Mutator 'write()' on '" + text("lob") + "' cannot be called on a null value.");
					}
					rows.ForEach(r => r.Values[lob] = Binary(r.Values[lob]).Concat(Binary(value("value"))).ToArray());
					break;
				case "concatenate":
					// As in Access, Null & x is x.
					rows.ForEach(r => r.Values[lob] = r.Values[lob] == null ? Binary(value("value")) : Binary(r.Values[lob]).Concat(Binary(value("value")) ?? new byte[0]).ToArray());
					break;
			}

			return false;
		}

		private bool RunText(string kind, Match m, Dictionary<string, object> variables, List<ResultSet> results)
		{
			Table table = this.FindTable(m.Groups["table"].Value);
			int lob = table.Column(m.Groups["lob"].Value);
			Row row = this.Cell(m.Groups["table"].Value, lob, Variable(variables, m.Groups["pointer"].Value) as byte[]);
			if (row == null)
			{
				throw new InvalidOperationException("Text pointer value conflicts with the column name specified.");
			}
			byte[] bytes = Binary(kind == "readtext" ? row.Values[lob] : Variable(variables, m.Groups["value"].Value)) ?? new byte[0];

			switch (kind)
			{
				case "readtext":
					long offset = Convert.ToInt64(Variable(variables, m.Groups["offset"].Value));
					long size = Convert.ToInt64(Variable(variables, m.Groups["size"].Value));
					results.Add(new ResultSet { ColumnName = table.Columns[lob], Values = { Slice(bytes, offset, size) } });
					break;
				case "writetext":
					row.Values[lob] = bytes;
					break;
				case "updatetext":
					row.Values[lob] = (Binary(row.Values[lob]) ?? new byte[0]).Concat(bytes).ToArray();
					break;
			}

			return false;
		}

		private Table FindTable(string name)
		{
			if (!this._tables.TryGetValue(name, out Table table))
			{
				throw new InvalidOperationException("Invalid object name '" + name + "'.");
			}

			return table;
		}

		/// <summary>
		/// Rows whose key, as text, equals the value's text, both cut to the dialect's key length.
		/// </summary>
		private List<Row> Matching(Table table, string keyColumn, object id)
		{
			int key = table.Column(keyColumn);

			return table.Rows.Where(r => r.Values[key] != null && id != null && this.Key(r.Values[key]) == this.Key(id)).ToList();
		}

		/// <summary>
		/// The row whose cell a text pointer names, or null when the pointer names no valid one.
		/// </summary>
		private Row Cell(string tableName, int lob, byte[] pointer)
		{
			if (pointer == null || pointer.Length != 16 || BitConverter.ToInt32(pointer, 8) != lob)
			{
				return null;
			}

			return this.FindTable(tableName).Rows.FirstOrDefault(r => r.Id == BitConverter.ToInt64(pointer, 0) && r.HasPointer[lob]);
		}

		private static byte[] Pointer(Row row, int lob)
		{
			// A text pointer here is 16 bytes: the row id, then the column index, then four zero
			// bytes. SQL Server's TEXTPTR also gives a 16-byte binary value, but the server
			// defines its content.
			return row.HasPointer[lob] ? BitConverter.GetBytes(row.Id).Concat(BitConverter.GetBytes(lob)).Concat(new byte[4]).ToArray() : null;
		}

		private string Key(object value)
		{
			string text = Convert.ToString(value, CultureInfo.InvariantCulture);

			return text.Length > this._keyLength ? text.Substring(0, this._keyLength) : text;
		}

		private static byte[] Binary(object value)
		{
			if (value != null && !(value is byte[]))
			{
				throw new InvalidOperationException("Implicit conversion from data type " + value.GetType().Name + " to varbinary is not allowed.");
			}

			return (byte[])value;
		}

		private static byte[] Slice(byte[] bytes, long start, long length)
		{
			if (bytes == null)
			{
				return null;
			}
			long from = Math.Max(start, 0);
			long to = Math.Min(start + length, bytes.Length);

			return bytes.Skip((int)from).Take((int)Math.Max(to - from, 0)).ToArray();
		}

		private static object Variable(Dictionary<string, object> variables, string name)
		{
			if (!variables.TryGetValue(name, out object value))
			{
				throw new InvalidOperationException("Must declare the scalar variable \"" + name + "\".");
			}

			return value;
		}

		private static Regex P(string pattern)
		{
			return new Regex(@"\G\s*" + pattern + @"\s*;?", RegexOptions.IgnoreCase | RegexOptions.Singleline);
		}

		private static string N(string group)
		{
			return string.Format(Name, group);
		}

		/// <summary>
		/// Column names and rows. Each row has an id that its text pointers name.
		/// </summary>
		private class Table
		{
			public List<string> Columns { get; set; }
			public List<Row> Rows { get; } = new List<Row>();

			public int Column(string name)
			{
				int index = this.Columns.FindIndex(c => c.Equals(name, StringComparison.OrdinalIgnoreCase));
				if (index < 0)
				{
					throw new InvalidOperationException("Invalid column name '" + name + "'.");
				}

				return index;
			}
		}

		/// <summary>
		/// One row's cells, and for each cell whether it has a valid text pointer.
		/// </summary>
		private class Row
		{
			public long Id { get; set; }
			public object[] Values { get; set; }
			public bool[] HasPointer { get; set; }
		}
	}
}
