/*
 * Base class for SQL Server stores. It holds a SqlConnection and lazily builds a cached count
 * query over the key. Length comes from DATALENGTH, read through an output parameter. Keys are
 * compared after casting both sides to varchar(50), and LobID is sent as a varchar of at most 50
 * characters. Whole-value copies read through the subclass's ReadData with sequential access,
 * chunked by Position.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace LobStream
{
	public abstract class SqlLobStream: LobStream
	{
		private System.Data.SqlClient.SqlConnection _connection;
		private System.Data.SqlClient.SqlCommand _validate;
		protected System.Int64 _length = 0;

		public override System.Data.IDbConnection Connection
		{
			get
			{
				return _connection;
			}
			set
			{
				// The cast throws InvalidCastException for any connection that is not a
				// SqlConnection.
				_connection = (SqlConnection)value;
			}
		}

		public override System.Data.IDbCommand Validate
		{
			get
			{
				if (_validate == null)
				{
					// The query is built on first use and then cached, so it keeps the names and
					// LobID that were current at that time.
					string selectSql = string.Format("select count({1}) from {0} where cast({1} as varchar(50)) = cast(@id as varchar(50))", this.TableName, this.KeyColumn);
					_validate = new System.Data.SqlClient.SqlCommand(selectSql, _connection);
					_validate.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = this.LobID ?? string.Empty;
				}

				return _validate;
			}
			set
			{
				_validate = (SqlCommand)value;
			}
		}

		public abstract System.Data.SqlClient.SqlCommand ReadData { get; set; }

		public override long Length
		{
			get
			{
				// Zero doubles as "not yet computed". An empty or NULL value is therefore queried
				// again on each access, while a nonzero length is cached until the next Write.
				if (_length == 0)
				{
					// With no matching row, @length is not assigned and stays NULL, so the length
					// comes out as 0.
					string selectSql = "select @length = DATALENGTH({0}) from {1} where cast({2} as varchar(50)) = cast(@id as varchar(50))";
					selectSql = string.Format(selectSql, this.LobColumn, this.TableName, this.KeyColumn);
					System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(selectSql, (SqlConnection) this.Connection);
					cmd.Parameters.Add("@id", SqlDbType.VarChar, 50).Value = this.LobID ?? string.Empty;
					SqlParameter parmLength = cmd.Parameters.Add("@length", SqlDbType.BigInt);
					parmLength.Direction = ParameterDirection.Output;
					cmd.ExecuteNonQuery();
					// The value may be null or DBNull for a missing row or a NULL column, and both
					// are treated as length 0.
					if ((parmLength.Value == null) || (parmLength.Value == System.DBNull.Value))
					{
						_length = 0;
					}
					else
					{
						_length = Convert.ToInt64(parmLength.Value);
					}
				}

				return _length;
			}
		}

		public override void WriteTo(System.IO.Stream destination, bool closeWhenFinished, long bufferSize)
		{
			SqlDataReader reader = null;
			try  
			{
				byte[] buffer	= new byte[bufferSize];
				this.Position	= 0;

				// SequentialAccess lets GetBytes stream the column in chunks. Each call reads from
				// offset Position into the start of the buffer.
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
					// Advancing Position moves the next GetBytes to the following chunk. A return
					// of 0 marks the end of the value and ends the loop.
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
