using System;
using System.Data;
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
		public const int Missing = 999;
		private static readonly SqlServerStandIn.TdsServer Server = new SqlServerStandIn.TdsServer();
		private static int _tables = 0;

		public static string ConnectionString(LobDataType lobDataType)
		{
			return Server.ConnectionString;
		}

		/// <summary>
		/// Makes a new table (id, body) with the rows given and returns its name.
		/// </summary>
		public static string Table(LobDataType lobDataType, params (int Id, byte[] Body)[] rows)
		{
			string table = "Docs" + Interlocked.Increment(ref _tables);
			string bodyType = lobDataType == LobDataType.SqlServerBinaryFromImage ? "image" : "varbinary(max)";
			using (SqlConnection connection = new SqlConnection(Server.ConnectionString))
			{
				connection.Open();
				new SqlCommand("create table " + table + " (id int, body " + bodyType + ")", connection).ExecuteNonQuery();
				foreach ((int id, byte[] body) in rows)
				{
					SqlCommand insert = new SqlCommand("insert into " + table + " (id, body) values (@id, @body)", connection);
					insert.Parameters.Add("@id", SqlDbType.Int).Value = id;
					insert.Parameters.Add("@body", SqlDbType.Image).Value = (object)body ?? DBNull.Value;
					insert.ExecuteNonQuery();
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
			new Random(seed).NextBytes(bytes);

			return bytes;
		}
	}
}
