/*
 * Creates the concrete LOB stream for a LobDataType and can also wire in its connection and
 * row-locating names. The text and binary kinds of one store map to the same class, so they differ
 * only in the enum value. The connection-string overload uses SqlConnection for the SQL Server
 * kinds and OleDbConnection for all others. It opens that connection before returning the stream.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;

namespace LobStream
{
	public class LobStreamFactory
	{
		private LobStreamFactory()
		{
		}

		public static LobStream CreateLobStream(LobDataType lobDataType)
		{
			// Unknown leaves this null. The overloads below then fail with a
			// NullReferenceException when they assign the connection.
			LobStream lobStream = null;

			switch(lobDataType)
			{
				case LobDataType.SqlServerBinaryFromImage:
				{
					lobStream = new SqlLobStreamFromImage();
					break;
				}
				case LobDataType.SqlServerBinaryFromVarBinary:
				{
					lobStream = new SqlLobStreamFromVarBinary();
					break;
				}
				case LobDataType.AccessBinaryFromImage:
				{
					lobStream = new AccessLobStream();
					break;
				}
				case LobDataType.SqlServerTextFromImage:
				{
					lobStream = new SqlLobStreamFromImage();
					break;
				}
				case LobDataType.SqlServerTextFromVarBinary:
				{
					lobStream = new SqlLobStreamFromVarBinary();
					break;
				}
				case LobDataType.AccessTextFromImage:
				{
					lobStream = new AccessLobStream();
					break;
				}
			}

			return lobStream;
		}

		public static LobStream CreateLobStream(LobDataType lobDataType, System.Data.IDbConnection connection, string tableName, string keyColumn, string lobColumn, string lobID)
		{
			LobStream lobStream		= LobStreamFactory.CreateLobStream(lobDataType);
			lobStream.Connection	= connection;
			lobStream.TableName		= tableName;
			lobStream.KeyColumn		= keyColumn;
			lobStream.LobColumn		= lobColumn;
			lobStream.LobID			= lobID;

			return lobStream;
		}

		public static LobStream CreateLobStream(LobDataType lobDataType, string connectionString, string tableName, string keyColumn, string lobColumn, string lobID)
		{
			LobStream lobStream	= LobStreamFactory.CreateLobStream(lobDataType);

			// Only the empty string is rejected here.
			if (connectionString == string.Empty) 
				throw new System.Exception("connectionString parameter is empty.");

			switch (lobDataType)
			{
				case LobDataType.SqlServerBinaryFromImage:
				case LobDataType.SqlServerBinaryFromVarBinary:
				case LobDataType.SqlServerTextFromImage:
				case LobDataType.SqlServerTextFromVarBinary:
				{
					lobStream.Connection = new SqlConnection(connectionString);
					break;
				}
				default:
				{
					lobStream.Connection = new OleDbConnection(connectionString);
					break;
				}
			}
			// The connection is opened before the names are set. This order works because the
			// stream builds its commands lazily, on first use after these assignments.
			lobStream.Connection.Open();
			lobStream.TableName		= tableName;
			lobStream.KeyColumn		= keyColumn;
			lobStream.LobColumn		= lobColumn;
			lobStream.LobID			= lobID;

			return lobStream;
		}
	}
}
