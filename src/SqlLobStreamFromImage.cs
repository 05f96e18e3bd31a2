/*
 * An image column is read and written through SQL Server text pointers. Each TextPointer get
 * re-runs a batch that sets the column to NULL if textvalid reports its pointer as not valid, then
 * fetches the row's pointer. Read uses that pointer with READTEXT, bounded by Length. Write uses
 * WRITETEXT at position 0 to replace the value and UPDATETEXT elsewhere to append. Commands are
 * built once and cached. Every Write clears the cached length, so the next Read queries DATALENGTH
 * again.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace LobStream
{
	public class SqlLobStreamFromImage : SqlLobStream
	{
		private System.Data.SqlClient.SqlCommand _readData;
		private System.Data.SqlClient.SqlCommand _readDataChunk;
		private System.Data.SqlClient.SqlCommand _insertData;
		private System.Data.SqlClient.SqlCommand _appendData;
		private System.Data.SqlClient.SqlCommand _getTextPointer;
		private System.Data.SqlClient.SqlParameter _textPointer;

		public override System.Data.SqlClient.SqlCommand ReadData 
		{
			get 
			{
				if (_readData == null)
				{
					// The inherited WriteTo uses this command for whole-value copies, which bypass
					// Read and the text pointer.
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
					// READTEXT returns @size bytes starting at the zero-based @offset within the
					// value the pointer addresses.
					string readChunkSql = string.Format("READTEXT [{0}].[{1}] @pointer @offset @size", this.TableName, this.LobColumn);
					_readDataChunk = new System.Data.SqlClient.SqlCommand(readChunkSql, (SqlConnection) this.Connection);
					_readDataChunk.Parameters.Add("@pointer", SqlDbType.VarBinary, 16);
					_readDataChunk.Parameters.Add("@offset", SqlDbType.Int);
					_readDataChunk.Parameters.Add("@size", SqlDbType.Int);
				}

				return _readDataChunk;
			}
			set
			{
				_readDataChunk = value;
			}
		}

		// Truncate if we're calling Write at position 0.

		public System.Data.SqlClient.SqlCommand WriteData 
		{
			get 
			{
				string writeSql = string.Empty;

				// The command is chosen from Position on every get. At 0 the value is replaced;
				// anywhere else the bytes are appended. Sequential writes from 0 therefore rebuild
				// the value chunk by chunk.
				if (this.Position == 0)
				{
					if (_insertData == null)
					{
						writeSql = string.Format("WRITETEXT [{0}].[{1}] @pointer WITH LOG @bytes", this.TableName, this.LobColumn);
						// Doubled brackets are collapsed, so a name that was already bracketed
						// ends up bracketed once. For example, "[Docs]" becomes "[[Docs]]" after
						// formatting and then "[Docs]" again.
						writeSql = writeSql.Replace("[[", "[");
						writeSql = writeSql.Replace("]]", "]");
						_insertData = new System.Data.SqlClient.SqlCommand(writeSql, (SqlConnection) this.Connection);
						_insertData.Parameters.Add("@pointer", SqlDbType.VarBinary, 16);
						_insertData.Parameters.Add("@bytes", SqlDbType.Image);
					}

					return _insertData;
				}
				else
				{
					if (_appendData == null)
					{
						// A null insert offset and a null delete length make UPDATETEXT append
						// @bytes at the end of the current value.
						writeSql = string.Format("UPDATETEXT [{0}].[{1}] @pointer null null WITH LOG @bytes", this.TableName, this.LobColumn);
						writeSql = writeSql.Replace("[[", "[");
						writeSql = writeSql.Replace("]]", "]");
						_appendData = new System.Data.SqlClient.SqlCommand(writeSql, (SqlConnection) this.Connection);
						_appendData.Parameters.Add("@pointer", SqlDbType.VarBinary, 16);
						_appendData.Parameters.Add("@bytes", SqlDbType.Image);
					}

					return _appendData;
				}
			}
		}

		public System.Data.SqlClient.SqlParameter TextPointer
		{
			get
			{
				if (_getTextPointer == null)
				{
					string selectPointerSql = string.Empty;
					selectPointerSql += "declare @valid int;";
					// The batch declares @valid, checks the current pointer with textvalid, sets
					// the column to NULL when that check returns 0, and then selects textptr into
					// the output parameter.
					selectPointerSql += "select @valid = textvalid('{1}.{0}', textptr({0})) from {1} where cast({2} as varchar(50)) = cast(@id as varchar(50))";
					selectPointerSql += "if(@valid = 0)update {1} set {0} = null where cast({2} as varchar(50)) = cast(@id as varchar(50))";
					selectPointerSql += "select @pointer = textptr({0}) from {1} where cast({2} as varchar(50)) = cast(@id as varchar(50))";

					selectPointerSql = string.Format(selectPointerSql, this.LobColumn, this.TableName, this.KeyColumn);
					_getTextPointer = new System.Data.SqlClient.SqlCommand(selectPointerSql, (SqlConnection) this.Connection);
					_getTextPointer.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = this.LobID ?? string.Empty;
					_textPointer = _getTextPointer.Parameters.Add("@pointer", SqlDbType.VarBinary, 16); 
					_textPointer.Direction = System.Data.ParameterDirection.Output;
				}

				// The batch runs on every get, so each access costs a round trip and sees the
				// row's current pointer. If no row matches, the output parameter is not assigned.
				_getTextPointer.ExecuteNonQuery();

				return _textPointer;
			}
			set
			{
				_textPointer = value;
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int bytesRead			= 0;
			System.Int64 position	= this.Position;
			// Length is read before the pointer check. It gives the cached value or a fresh
			// DATALENGTH.
			System.Int64 length		= this.Length;

			// When no image stored 
			//
			if ((this.TextPointer.Value ?? System.DBNull.Value) == System.DBNull.Value) {return 0;}

			// A DBNull pointer means no image is stored, and in that case Read has already
			// returned 0. The count is clipped to the bytes that remain. For example, with length
			// 20000, position 16080 and count 8040, bytesRead becomes 3920. At the end of the
			// value it is 0 and nothing is fetched.
			bytesRead = count;
			if ((position + count) >= length)
			{
				bytesRead = Convert.ToInt32(length - position);
			}

			if (bytesRead > 0)
			{
				// Reading TextPointer here runs the pointer batch again, a second time in this
				// call.
				this.ReadDataChunk.Parameters["@pointer"].Value	= this.TextPointer.Value;
				this.ReadDataChunk.Parameters["@offset"].Value	= position;
				this.ReadDataChunk.Parameters["@size"].Value	= bytesRead;
				using (SqlDataReader reader = this.ReadDataChunk.ExecuteReader(CommandBehavior.SingleResult))
				{
					reader.Read();
					// READTEXT returns the chunk as a single column, which is copied from its
					// first byte into buffer at offset.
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
				throw new System.Exception("Offset parameter must be zero. Only complete buffers are written.");
			}

			// The pointer is fetched just before the write, so WRITETEXT or UPDATETEXT address the
			// row's current value.
			this.WriteData.Parameters["@pointer"].Value = this.TextPointer.Value; // _textPointer should never be null on an INSERT

			// Setting Size limits the bytes sent to count, so a partly filled buffer from ReadFrom
			// sends only its first count bytes.
			this.WriteData.Parameters["@bytes"].Size = count;
			this.WriteData.Parameters["@bytes"].Value = buffer;
			this.WriteData.ExecuteNonQuery();
			// Clearing the cached length makes the next Read or Length query DATALENGTH again,
			// because the value was just replaced or extended.
			this._length = 0;
			this.Position = this.Position + count;
		}
	}
}
