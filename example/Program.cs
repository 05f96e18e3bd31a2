/*
 * For each of three binary kinds, it makes a table whose row 1 has a NULL body. It stores the
 * file's bytes there through one LobStream, then copies them back out through a second stream and
 * prints whether the copy matches the file byte for byte. The SQL Server kinds go to an in-process
 * TdsServer that lives for the whole run, and the Access kind goes through OLE DB to example.mdb.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Linq;

namespace LobStream.Example
{
	/// <summary>
	/// Stores FILE through each stream kind in a stand-in database, then copies it back out to
	/// FILE.&lt;LobDataType&gt; and tells whether the copy equals FILE.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length != 1)
			{
				Console.Error.WriteLine("usage: dotnet run --project example -- FILE");
				// Exit code 2 marks wrong usage; a finished run returns 0.
				return 2;
			}
			string file = args[0];
			using (SqlServerStandIn.TdsServer server = new SqlServerStandIn.TdsServer())
			{
				foreach (LobDataType kind in new[] { LobDataType.SqlServerBinaryFromImage, LobDataType.SqlServerBinaryFromVarBinary, LobDataType.AccessBinaryFromImage })
				{
					// The kind's numeric value keeps each kind's table name apart, so the runs
					// never collide on one database.
					string table = "Docs" + (int)kind;
					string create = "create table " + table + " (id int, body " + (kind == LobDataType.SqlServerBinaryFromVarBinary ? "varbinary(max)" : "image") + ")";
					// Only id is inserted, so body starts as NULL, and the key "1" later given to
					// the factory finds exactly this row.
					string insert = "insert into " + table + " (id) values (@id)";
					string connectionString = kind == LobDataType.AccessBinaryFromImage ? "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=example.mdb" : server.ConnectionString;
					if (kind == LobDataType.AccessBinaryFromImage)
					{
						using (OleDbConnection connection = new OleDbConnection(connectionString))
						{
							connection.Open();
							new OleDbCommand(create, connection).ExecuteNonQuery();
							OleDbCommand command = new OleDbCommand(insert, connection);
							command.Parameters.Add("@id", OleDbType.VarWChar).Value = "1";
							command.ExecuteNonQuery();
						}
					}
					else
					{
						using (SqlConnection connection = new SqlConnection(connectionString))
						{
							connection.Open();
							new SqlCommand(create, connection).ExecuteNonQuery();
							SqlCommand command = new SqlCommand(insert, connection);
							command.Parameters.Add("@id", SqlDbType.Int).Value = 1;
							command.ExecuteNonQuery();
						}
					}

					using (LobStream stream = LobStreamFactory.CreateLobStream(kind, connectionString, table, "id", "body", "1"))
					{
						stream.ReadFrom(File.OpenRead(file));
						Console.WriteLine("{0}: stored, IsValid {1}, Length {2}", kind, stream.IsValid, stream.Length);
					}

					string copy = file + "." + kind;
					using (FileStream destination = File.Create(copy))
					{
						// This stream is not in a using block; WriteTo with only a destination
						// closes the stream's connection, as LobStreamTests checks.
						LobStreamFactory.CreateLobStream(kind, connectionString, table, "id", "body", "1").WriteTo(destination);
					}
					Console.WriteLine("{0}: copied to {1}, equal to {2}: {3}", kind, copy, file, File.ReadAllBytes(copy).SequenceEqual(File.ReadAllBytes(file)));
				}
			}

			return 0;
		}
	}
}
