using System;
using System.Data;
using System.Data.OleDb;
using System.IO;

namespace LobStream
{
	/// <summary>
	/// OLE DB stream for Access tables. Keys are compared as text through cstr on both sides.
	/// </summary>
	public class AccessLobStream: OleDbLobStream
	{
		private System.Data.OleDb.OleDbCommand _readData;
		private System.Data.OleDb.OleDbCommand _insertData;
		private System.Data.OleDb.OleDbCommand _appendData;

		public override System.Data.OleDb.OleDbCommand ReadData 
		{
			get 
			{
				if (_readData == null)
				{
					string selectSql = "select {1} from {0} where cstr({2}) = cstr(@id)";
					selectSql = string.Format(selectSql, this.TableName, this.LobColumn, this.KeyColumn);
					_readData = new System.Data.OleDb.OleDbCommand(selectSql, (OleDbConnection) this.Connection);
					_readData.Parameters.Add("@id", OleDbType.VarWChar).Value = this.LobID ?? string.Empty;
				}

				return _readData;
			}
			set
			{
				_readData = value;
			}
		}

		public System.Data.OleDb.OleDbCommand WriteData 
		{
			get 
			{
				// Truncate if we're calling Write at position 0.

				string writeSql = string.Empty;

				if (this.Position == 0)
				{
					if (_insertData == null)
					{						
						writeSql = string.Format("update {0} set {1} = @bytes where cstr({2}) = cstr(@id)", this.TableName, this.LobColumn, this.KeyColumn);
						_insertData = new System.Data.OleDb.OleDbCommand(writeSql, (OleDbConnection) this.Connection);
						_insertData.Parameters.Add("@bytes", OleDbType.VarBinary);
						_insertData.Parameters.Add("@id", OleDbType.VarWChar).Value = this.LobID ?? string.Empty;
					}

					return _insertData;
				}
				else
				{
					if (_appendData == null)
					{
						// Access has no append command, so the column is rewritten as the old
						// value joined with the new chunk using &. Each append sends the whole
						// stored value through the engine again.
						writeSql = string.Format("update {0} set {1} = ({1} & @bytes) where cstr({2}) = cstr(@id)", this.TableName, this.LobColumn, this.KeyColumn);
						_appendData = new System.Data.OleDb.OleDbCommand(writeSql, (OleDbConnection) this.Connection);
						_appendData.Parameters.Add("@bytes", OleDbType.VarBinary);
						_appendData.Parameters.Add("@id", OleDbType.VarWChar).Value = this.LobID ?? string.Empty;
					}

					return _appendData;
				}
			}
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			long bytesRead = 0;

			// Call Read directly for low level read access.
			//
			if (offset != 0) 
			{
				throw new System.Exception("Offset parameter must be zero. Only full buffers are read.");
			}

			// If necessary implement a manual read chunk method.  For now we
			// can use the inbuilt BLOB chunk read of OLE DB using a Command object.

			try 
			{
				// Each call re-runs the full select and skips ahead to Position with GetBytes.
				// Reading n chunks therefore costs n queries.
				bytesRead = count;
				if (bytesRead > 0)
				{	
					using (OleDbDataReader reader = this.ReadData.ExecuteReader(CommandBehavior.SequentialAccess))
					{
						reader.Read();
						// GetBytes returns 0 once Position is past the end, which ends the WriteTo and
						// ReadFrom loops.
						bytesRead = reader.GetBytes(0, this.Position, buffer, 0, (int)bytesRead);
					}
				}
				// Position moves by the bytes actually returned, not by the amount requested.
				this.Position = this.Position + bytesRead;
				return (int)bytesRead;
			}
			catch (System.Data.OleDb.OleDbException e)
			{
				throw new System.Exception("Read operation failed", e);
			}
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

			// If necessary implement a manual write chunk method. For now we
			// can use the inbuilt BLOB chunk write of OLE DB using a Command object.

			try 
			{
				this.WriteData.Parameters["@bytes"].Size = count;
				this.WriteData.Parameters["@bytes"].Value = buffer;
				this.WriteData.ExecuteNonQuery();
				this._length = 0;
				this.Position = this.Position + count;
			}
			catch (System.Data.OleDb.OleDbException e)
			{
				throw new System.Exception("Write operation failed", e);
			}
		}
	}
}
