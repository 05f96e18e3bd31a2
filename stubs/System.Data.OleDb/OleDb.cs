// Stand-in for the OLE DB provider (System.Data.OleDb) with the Access database engine behind it:
// the classes and members that LobStream and its setup call, over in-memory databases, one for
// each Data Source, kept for the life of the process. Other interface members throw
// NotSupportedException.
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using SqlServerStandIn;

namespace System.Data.OleDb
{
	/// <summary>
	/// The OLE DB types that the callers name.
	/// </summary>
	public enum OleDbType
	{
		VarBinary = 204,
		VarWChar = 202
	}

	/// <summary>
	/// An error from the database engine.
	/// </summary>
	public class OleDbException: DbException
	{
		public OleDbException(string message): base(message)
		{
		}
	}

	/// <summary>
	/// A connection to the in-memory database that the connection string's Data Source names.
	/// </summary>
	public class OleDbConnection: IDbConnection
	{
		private static readonly Dictionary<string, SqlEngine> Databases = new Dictionary<string, SqlEngine>(StringComparer.OrdinalIgnoreCase);
		private SqlEngine _database;

		public OleDbConnection(string connectionString)
		{
			this.ConnectionString = connectionString;
		}

		public string ConnectionString { get; set; }

		public ConnectionState State
		{
			get
			{
				return this._database == null ? ConnectionState.Closed : ConnectionState.Open;
			}
		}

		/// <summary>
		/// The open reader, if any: while it is open the connection runs no other command.
		/// </summary>
		internal OleDbDataReader Reader { get; set; }

		internal SqlEngine Database
		{
			get
			{
				if (this._database == null)
				{
					throw new InvalidOperationException("The connection is not open.");
				}

				return this._database;
			}
		}

		/// <summary>
		/// Finds the database that Data Source names, making it on first use.
		/// </summary>
		public void Open()
		{
			string dataSource = (string)new DbConnectionStringBuilder { ConnectionString = this.ConnectionString }["Data Source"];
			lock (Databases)
			{
				if (!Databases.ContainsKey(dataSource))
				{
					Databases[dataSource] = new SqlEngine(true);
				}
				this._database = Databases[dataSource];
			}
		}

		public void Close()
		{
			this.Reader = null;
			this._database = null;
		}

		public void Dispose()
		{
			this.Close();
		}

		public int ConnectionTimeout => throw new NotSupportedException();
		string IDbConnection.Database => throw new NotSupportedException();
		public IDbTransaction BeginTransaction() => throw new NotSupportedException();
		public IDbTransaction BeginTransaction(IsolationLevel il) => throw new NotSupportedException();
		public void ChangeDatabase(string databaseName) => throw new NotSupportedException();
		public IDbCommand CreateCommand() => throw new NotSupportedException();
	}

	/// <summary>
	/// A statement with named parameters, run by the connection's database engine.
	/// </summary>
	public class OleDbCommand: IDbCommand
	{
		private readonly OleDbConnection _connection;

		public OleDbCommand(string commandText, OleDbConnection connection)
		{
			this.CommandText = commandText;
			this._connection = connection;
		}

		public string CommandText { get; set; }

		public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

		public OleDbDataReader ExecuteReader(CommandBehavior behavior)
		{
			List<ResultSet> results = this.Execute();
			this._connection.Reader = new OleDbDataReader(results.Count > 0 ? results[0].Values : new List<object>(), this._connection);

			return this._connection.Reader;
		}

		public int ExecuteNonQuery()
		{
			this.Execute();

			return -1;
		}

		public object ExecuteScalar()
		{
			List<ResultSet> results = this.Execute();

			return results.Count > 0 && results[0].Values.Count > 0 ? results[0].Values[0] : null;
		}

		private List<ResultSet> Execute()
		{
			SqlEngine database = this._connection.Database;
			if (this._connection.Reader != null)
			{
				throw new InvalidOperationException("There is already an open DataReader associated with this Connection which must be closed first.");
			}
			Dictionary<string, object> variables = this.Parameters.Items.ToDictionary(p => p.Name, p => p.EngineValue, StringComparer.OrdinalIgnoreCase);
			try
			{
				lock (database)
				{
					return database.Execute(this.CommandText, variables);
				}
			}
			catch (InvalidOperationException e)
			{
				throw new OleDbException(e.Message);
			}
		}

		public void Dispose()
		{
		}

		IDataReader IDbCommand.ExecuteReader(CommandBehavior behavior) => throw new NotSupportedException();
		IDataReader IDbCommand.ExecuteReader() => throw new NotSupportedException();
		IDataParameterCollection IDbCommand.Parameters => throw new NotSupportedException();
		IDbConnection IDbCommand.Connection { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public IDbTransaction Transaction { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public int CommandTimeout { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public CommandType CommandType { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public UpdateRowSource UpdatedRowSource { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
		public void Cancel() => throw new NotSupportedException();
		public IDbDataParameter CreateParameter() => throw new NotSupportedException();
		public void Prepare() => throw new NotSupportedException();
	}

	/// <summary>
	/// A command's parameters, found by name.
	/// </summary>
	public class OleDbParameterCollection
	{
		internal List<OleDbParameter> Items { get; } = new List<OleDbParameter>();

		public OleDbParameter this[string parameterName]
		{
			get
			{
				return this.Items.First(p => p.Name == parameterName);
			}
		}

		public OleDbParameter Add(string parameterName, OleDbType oleDbType)
		{
			OleDbParameter parameter = new OleDbParameter { Name = parameterName, OleDbType = oleDbType };
			this.Items.Add(parameter);

			return parameter;
		}
	}

	/// <summary>
	/// A parameter's value as the engine gets it: text for VarWChar, and for VarBinary the bytes
	/// cut to Size when Size is set.
	/// </summary>
	public class OleDbParameter
	{
		internal string Name { get; set; }
		internal OleDbType OleDbType { get; set; }
		public object Value { get; set; }
		public int Size { get; set; }

		internal object EngineValue
		{
			get
			{
				if (this.Value == null || this.Value == DBNull.Value)
				{
					return null;
				}
				if (this.OleDbType == OleDbType.VarWChar)
				{
					return Convert.ToString(this.Value);
				}
				byte[] bytes = (byte[])this.Value;

				// A copy, as the provider sends the bytes on and the caller may reuse its buffer.
				return bytes.Take(this.Size > 0 ? this.Size : bytes.Length).ToArray();
			}
		}
	}

	/// <summary>
	/// Reads the rows of a one-column result.
	/// </summary>
	public class OleDbDataReader: IDisposable
	{
		private readonly List<object> _values;
		private readonly OleDbConnection _connection;
		private int _row = -1;

		internal OleDbDataReader(List<object> values, OleDbConnection connection)
		{
			this._values = values;
			this._connection = connection;
		}

		public bool Read()
		{
			this._row++;

			return this._row < this._values.Count;
		}

		/// <summary>
		/// Copies up to length bytes of the value from dataOffset on; 0 at the end, and for NULL.
		/// </summary>
		public long GetBytes(int i, long dataOffset, byte[] buffer, int bufferOffset, int length)
		{
			if (this._row < 0 || this._row >= this._values.Count)
			{
				throw new InvalidOperationException("No data exists for the row/column.");
			}
			byte[] value = (byte[])this._values[this._row] ?? new byte[0];
			int count = (int)Math.Max(0, Math.Min(length, value.Length - dataOffset));
			if (count > 0)
			{
				Array.Copy(value, dataOffset, buffer, bufferOffset, count);
			}

			return count;
		}

		public void Close()
		{
			this._connection.Reader = null;
		}

		public void Dispose()
		{
			this.Close();
		}
	}
}
