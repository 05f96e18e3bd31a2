/*
 * Base class for OLE DB stores. It holds an OleDbConnection and lazily builds a cached count query
 * over the key. Length is found by streaming the whole value into memory. Whole-value copies read
 * through the subclass's ReadData with sequential access, taking bufferSize bytes per GetBytes
 * call from offset Position. Subclasses supply ReadData and the write commands, and they reset
 * _length after writing.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;

namespace LobStream
{
	public abstract class OleDbLobStream: LobStream
	{
		private System.Data.OleDb.OleDbConnection _connection;
		private System.Data.OleDb.OleDbCommand _validate;
		protected System.Int64 _length = 0;

		public override System.Data.IDbConnection Connection
		{
			get
			{
				return _connection;
			}
			set
			{
				// The cast throws InvalidCastException for any connection that is not OLE DB.
				_connection = (OleDbConnection)value;
			}
		}

		public override System.Data.IDbCommand Validate
		{
			get
			{
				if (_validate == null)
				{
					// Both sides are compared as text through cstr, so numeric keys can match the
					// string LobID. The command is built once, so later changes to the names or
					// LobID are not picked up.
					string selectSql = string.Format("select count({1}) from {0} where cstr({1}) = cstr(@id)", this.TableName, this.KeyColumn);
					_validate = new System.Data.OleDb.OleDbCommand(selectSql, _connection);
					_validate.Parameters.Add("@id", OleDbType.VarWChar).Value = this.LobID ?? string.Empty;
				}

				return _validate;
			}
			set
			{
				_validate = (OleDbCommand)value;
			}
		}

		public abstract System.Data.OleDb.OleDbCommand ReadData { get; set; }

		public override long Length
		{
			get
			{
				if (_length == 0)
				{
					// The length is only known after reading the whole LOB, so it is
					// read into memory once and the size of that copy is kept until the next Write.

					long position = this.Position;
					MemoryStream mstream = new MemoryStream();
					// Passing false keeps this stream open. WriteTo moves Position, which is why
					// the saved position is restored afterwards.
					this.WriteTo(mstream, false, this.BufferSize);
					_length = mstream.Length;
					mstream.Close();
					this.Position = position;
				}

				return _length;
			}
		}

		public override void WriteTo(System.IO.Stream destination, bool closeWhenFinished, long bufferSize)
		{
			OleDbDataReader reader = null;
			try  
			{
				byte[] buffer	= new byte[bufferSize];
				this.Position	= 0;

				// SequentialAccess streams the column instead of loading the row at once. The
				// single reader.Read call positions the reader on the first row the key matches.
				reader = this.ReadData.ExecuteReader(CommandBehavior.SequentialAccess);
				reader.Read();

				// offset and count are incremented by number of bytes read 
				//
				long bytesRead = 0;

				// offset = Position
				//
				while ((bytesRead = reader.GetBytes(0, this.Position, buffer, 0, (int)bufferSize)) != 0) 
				{
					destination.Write(buffer, 0, (int)bytesRead);
					// Position is the read offset given to GetBytes, so adding bytesRead moves to
					// the next chunk. GetBytes returns 0 at the end, which ends the loop.
					this.Position = this.Position + bytesRead;
				}
				destination.Flush();
			} 
			catch (System.Exception e) 
			{
				throw new System.Exception("Write to stream operation failed.", e);
			}
			finally 
			{
				if (reader != null)
					reader.Close();
				if (closeWhenFinished) 
					this.Close();
			}
		}
	}
}
