/*
 * A varbinary column is read and written with plain SQL against the keyed row. Read fetches one
 * chunk at a time with SUBSTRING, clipped to Length. Write replaces the value when Position is 0
 * and appends to it with .write otherwise. Commands are built once and cached with the names and
 * LobID current at that time. Each Write clears the cached length, so the next Read asks for
 * DATALENGTH again.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace LobStream
{
	public class SqlLobStreamFromVarBinary: SqlLobStream
	{
		private System.Data.SqlClient.SqlCommand _readData;

		private System.Data.SqlClient.SqlCommand _readDataChunk;
		private System.Data.SqlClient.SqlCommand _insertData;
		private System.Data.SqlClient.SqlCommand _appendData;

		public override System.Data.SqlClient.SqlCommand ReadData 
		{
			get 
			{
				if (_readData == null)
				{
					// The inherited WriteTo uses this command for whole-value copies, which read
					// sequentially and bypass the SUBSTRING path.
					string selectSql = "select {1} from {0} where cast({2} as varchar(50)) = cast(@id as varchar(50))";
					selectSql = string.Format(selectSql, this.TableName, this.LobColumn, this.KeyColumn);
					_readData = new System.Data.SqlClient.SqlCommand(selectSql, (SqlConnection) this.Connection);
					_readData.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = this.LobID ?? string.Empty;
				}

				return _readData;
			}
			set
			{
				_readData = value;
			}
		}

		public System.Data.SqlClient.SqlCommand ReadDataChunk
		{
			get
			{
				if (_readDataChunk == null)
				{
					// The query returns one slice of the keyed row's value as a single column.
					// @start is one-based.
					string readChunkSql = "select substring({1}, @start, @length) from {0} where cast({2} as varchar(50)) = cast(@id as varchar(50))";
					readChunkSql = string.Format(readChunkSql, this.TableName, this.LobColumn, this.KeyColumn);
					_readDataChunk = new System.Data.SqlClient.SqlCommand(readChunkSql, (SqlConnection) this.Connection);
					_readDataChunk.Parameters.Add("@start", SqlDbType.BigInt);
					_readDataChunk.Parameters.Add("@length", SqlDbType.BigInt);
					_readDataChunk.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = this.LobID ?? string.Empty;
				}

				return _readDataChunk;
			}
			set
			{
				_readDataChunk = value;
			}
		}

		public System.Data.SqlClient.SqlCommand WriteData 
		{
			get 
			{
				// Truncate if we're calling Write at position 0.

				string writeSql = string.Empty;

				// The command is chosen from Position on every get. At 0, @bytes becomes the whole
				// value; otherwise it is appended.
				if (this.Position == 0)
				{
					if (_insertData == null)
					{
						writeSql = string.Format("update {0} set {1} = @bytes where cast({2} as varchar(50)) = cast(@id as varchar(50))", this.TableName, this.LobColumn, this.KeyColumn);
						_insertData = new System.Data.SqlClient.SqlCommand(writeSql, (SqlConnection) this.Connection);
						_insertData.Parameters.Add("@bytes", SqlDbType.Image);
						_insertData.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = this.LobID ?? string.Empty;
					}

					return _insertData;
				}
				else
				{
					if (_appendData == null)
					{
						// With a null offset and a null length, .write appends @bytes at the end
						// of the current value.
						writeSql = string.Format("update {0} set {1} .write(@bytes, null, null) where cast({2} as varchar(50)) = cast(@id as varchar(50))", this.TableName, this.LobColumn, this.KeyColumn);
						_appendData = new System.Data.SqlClient.SqlCommand(writeSql, (SqlConnection) this.Connection);
						_appendData.Parameters.Add("@bytes", SqlDbType.Image);
						_appendData.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = this.LobID ?? string.Empty;
					}

					return _appendData;
				}
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int bytesRead			= 0;
			System.Int64 position	= this.Position;
			System.Int64 length		= this.Length;

			// Call Read directly for low level read access.
			//
			if (offset != 0) 
			{
				throw new System.Exception("Offset parameter must be zero. Only full buffers are read.");
			}

			// SELECT SUBSTRING() always returns zero for bytes remaining when the end of 
			// an image has been reached despite count size.
			//
			bytesRead = count;
			// The count is clipped to the bytes that remain. For example, with length 100,
			// position 96 and count 8040, bytesRead becomes 4. At position 100 it is 0 and Read
			// returns 0, which ends BinaryReader's loop in ToByteArray.
			if ((position + count) >= length)
			{
				bytesRead = Convert.ToInt32(length - position);
			}

			if (bytesRead > 0)
			{
				// Adding 1 turns the zero-based Position into SUBSTRING's one-based start, so
				// position 0 reads from byte 1.
				this.ReadDataChunk.Parameters["@start"].Value = position + 1;
				this.ReadDataChunk.Parameters["@length"].Value = bytesRead;
				using (SqlDataReader reader = this.ReadDataChunk.ExecuteReader(CommandBehavior.SingleResult))
				{
					reader.Read();
					// The slice is copied from its first byte into buffer at offset, which is
					// always 0 here.
					reader.GetBytes(0, 0, buffer, offset, bytesRead);
				}
			}
			this.Position = this.Position + bytesRead;
			return bytesRead;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// The Write method of the Stream class can specify the offset parameter for this, 
			// otherwise Position can do this.

			// Call Write directly for low level write access.
			//
			if (offset != 0) 
			{
				throw new System.Exception("Offset parameter must be zero. Only full buffers are written.");
			}

			// Setting Size limits the bytes sent to count, so a partly filled buffer from ReadFrom
			// sends only its first count bytes.
			WriteData.Parameters["@bytes"].Size = count;
			WriteData.Parameters["@bytes"].Value = buffer;
			this.WriteData.ExecuteNonQuery();
			// Clearing the cached length makes the next Read or Length query DATALENGTH again,
			// because the value just changed.
			this._length = 0;
			this.Position = this.Position + count;
		}
	}
}
