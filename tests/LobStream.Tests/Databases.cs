/*
 * Gives the tests their data. It supplies a connection string for each kind and builds a new,
 * uniquely named table per call, filled with the given rows through SqlClient or OLE DB. It also
 * opens a LobStream keyed on a row id and makes repeatable random bodies, so each test works only
 * on tables it made itself.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Threading;

namespace LobStream.Tests
{
	/// <summary>
	/// The SQL Server stand-in, started once for all tests, and a new table for each test made
	/// through the provider with parameterized SQL, as an application would.
	/// </summary>
	internal static class Databases
	{
		/// <summary>
		/// The server is created with the class's static state on first use, so one listener serves
		/// every test in the run.
		/// </summary>
		private static readonly SqlServerStandIn.TdsServer Server = new SqlServerStandIn.TdsServer();
		private static int _tables = 0;

		public static string ConnectionString(LobDataType lobDataType)
		{
			// Every Access table lives in the one tests.mdb database; the other kinds share the
			// single server.
			return lobDataType == LobDataType.AccessBinaryFromImage ? "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=tests.mdb" : Server.ConnectionString;
		}

		/// <summary>
		/// Makes a new table (id, body) with the rows given and returns its name.
		/// </summary>
		public static string Table(LobDataType lobDataType, params (int Id, byte[] Body)[] rows)
		{
			// Interlocked keeps names unique when xUnit runs test classes in parallel; the first
			// call gives Docs1 and the next Docs2.
			string table = "Docs" + Interlocked.Increment(ref _tables);
			string create = "create table " + table + " (id int, body " + (lobDataType == LobDataType.SqlServerBinaryFromVarBinary ? "varbinary(max)" : "image") + ")";
			string insert = "insert into " + table + " (id, body) values (@id, @body)";
			if (lobDataType == LobDataType.AccessBinaryFromImage)
			{
				using (OleDbConnection connection = new OleDbConnection(ConnectionString(lobDataType)))
				{
					connection.Open();
					new OleDbCommand(create, connection).ExecuteNonQuery();
					foreach ((int id, byte[] body) in rows)
					{
						OleDbCommand command = new OleDbCommand(insert, connection);
						// The int id is declared VarWChar, so it is passed as text.
						command.Parameters.Add("@id", OleDbType.VarWChar).Value = id;
						command.Parameters.Add("@body", OleDbType.VarBinary).Value = (object)body ?? DBNull.Value;
						command.ExecuteNonQuery();
					}
				}
			}
			else
			{
				using (SqlConnection connection = new SqlConnection(Server.ConnectionString))
				{
					connection.Open();
					new SqlCommand(create, connection).ExecuteNonQuery();
					foreach ((int id, byte[] body) in rows)
					{
						SqlCommand command = new SqlCommand(insert, connection);
						command.Parameters.Add("@id", SqlDbType.Int).Value = id;
						// Image serves both column types, because the TdsServer refuses (max)
						// parameters other than image and ntext, so varbinary(max) cannot be
						// declared here.
						command.Parameters.Add("@body", SqlDbType.Image).Value = (object)body ?? DBNull.Value;
						command.ExecuteNonQuery();
					}
				}
			}

			return table;
		}

		public static LobStream Open(LobDataType lobDataType, string table, int id)
		{
			return LobStreamFactory.CreateLobStream(lobDataType, ConnectionString(lobDataType), table, "id", "body", id.ToString());
		}

		public static byte[] Bytes(int length, int seed)
		{
			byte[] bytes = new byte[length];
			// A seeded Random gives the same bytes for the same seed, so expected values are
			// repeatable.
			new Random(seed).NextBytes(bytes);

			return bytes;
		}
	}
}
