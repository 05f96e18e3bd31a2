/*
 * Declares what a LOB stream exposes: the connection and validation query, the table, key column,
 * LOB column and key value that locate one row, and whole-value copies to and from streams and
 * arrays.
 */
using System.Runtime.InteropServices;

namespace LobStream
{
	public interface ILobStream
	{
		System.Data.IDbConnection Connection {get; set;}
		System.Data.IDbCommand Validate {get; set;}
		bool IsValid {get; set;}

		string TableName {get; set;}
		string KeyColumn {get; set;}
		string LobColumn {get; set;}
		string LobID {get; set;}

		void WriteTo(System.IO.Stream destination, bool closeWhenFinished, long bufferSize);
		void WriteTo(System.IO.Stream destination);
		void WriteTo([In, Out] byte[] bytes);
		void ReadFrom(System.IO.Stream source, bool closeWhenFinished, long bufferSize);
		void ReadFrom(System.IO.Stream source);
		byte[] ToByteArray();
	}
}
