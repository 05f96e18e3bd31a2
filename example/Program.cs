using System;
using System.Data;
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
				return 2;
			}
			string file = args[0];
			using (SqlServerStandIn.TdsServer server = new SqlServerStandIn.TdsServer())
			{
				foreach (LobDataType kind in new[] { LobDataType.SqlServerBinaryFromImage, LobDataType.SqlServerBinaryFromVarBinary })
				{
					string table = "Docs" + (int)kind;
					using (SqlConnection connection = new SqlConnection(server.ConnectionString))
					{
						connection.Open();
						new SqlCommand("create table " + table + " (id int, body " + (kind == LobDataType.SqlServerBinaryFromImage ? "image" : "varbinary(max)") + ")", connection).ExecuteNonQuery();
						SqlCommand insert = new SqlCommand("insert into " + table + " (id) values (@id)", connection);
						insert.Parameters.Add("@id", SqlDbType.Int).Value = 1;
						insert.ExecuteNonQuery();
					}

					using (LobStream stream = LobStreamFactory.CreateLobStream(kind, server.ConnectionString, table, "id", "body", "1"))
					{
						stream.ReadFrom(File.OpenRead(file));
						Console.WriteLine("{0}: stored, IsValid {1}, Length {2}", kind, stream.IsValid, stream.Length);
					}

					string copy = file + "." + kind;
					using (FileStream destination = File.Create(copy))
					{
						LobStreamFactory.CreateLobStream(kind, server.ConnectionString, table, "id", "body", "1").WriteTo(destination);
					}
					Console.WriteLine("{0}: copied to {1}, equal to {2}: {3}", kind, copy, file, File.ReadAllBytes(copy).SequenceEqual(File.ReadAllBytes(file)));
				}
			}

			return 0;
		}
	}
}
