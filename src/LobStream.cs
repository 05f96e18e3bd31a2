/*
 * A single LOB value, found by table, key column, LOB column and key value, is presented as a
 * seekable System.IO.Stream. Position is the cursor, and the lookup names are plain fields.
 * Subclasses supply the connection, the validation command, Length, Read and Write. WriteTo and
 * ReadFrom copy whole values by setting Position to 0 and then looping Read or Write in BufferSize
 * chunks. Because of that reset, a ReadFrom always starts the stored value over. Disposing the
 * stream closes its connection.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Data;

namespace LobStream
{
	public abstract class LobStream: System.IO.Stream, ILobStream
	{
		private bool disposed = false;
		/// <summary>
		/// This is the default chunk size in bytes for the WriteTo and ReadFrom overloads that take
		/// no buffer size.
		/// </summary>
		private long _bufferSize = 8040;
		private System.Int64 _position = 0;
		private bool _isValid = false;

		private string _tableName = string.Empty;
		private string _keyColumn = string.Empty;
		private string _lobColumn = string.Empty;
		private string _lobID = string.Empty;

		public abstract System.Data.IDbConnection Connection {get; set;}
		public abstract System.Data.IDbCommand Validate {get; set;}

		public virtual long BufferSize
		{
			get
			{
				return _bufferSize;
			}
			set
			{
				_bufferSize = value;
			}
		}

		public override long Length
		{
			get
			{
				throw new Exception("The property is not implemented.");
			}
		}

		public override long Position
		{
			get
			{
				return _position;
			}
			set
			{
				_position = value;
			}
		}

		public string TableName
		{
			get
			{
				return _tableName;
			}
			set
			{
				_tableName = value;
			}
		}

		public string KeyColumn
		{
			get
			{
				return _keyColumn;
			}
			set
			{
				_keyColumn = value;
			}
		}

		public string LobColumn
		{
			get
			{
				return _lobColumn;
			}
			set
			{
				_lobColumn = value;
			}
		}

		public string LobID
		{
			get
			{
				return _lobID;
			}
			set
			{
				_lobID = value;
			}
		}

		public virtual bool IsValid
		{
			get
			{
				// The validation query runs on every get. The key counts as valid only when
				// exactly one row matches, so zero or duplicate rows both give false. A value set
				// through the setter is overwritten by the next get.
				_isValid = (Convert.ToInt32(this.Validate.ExecuteScalar()) == 1) ? true : false;

				return (_isValid);
			}
			set
			{
				_isValid = value;
			}
		}

		public LobStream()
		{
		}
		
		public LobStream(System.Data.IDbConnection connection, string tableName, string keyColumn, string lobColumn, string lobID)
		{
			// The connection is assigned through the abstract property, so the subclass setter
			// decides which connection type is accepted.
			this.Connection		= connection;
			this.TableName		= tableName;
			this.KeyColumn		= keyColumn;
			this.LobColumn		= lobColumn;
			this.LobID			= lobID;
		}

		// override the Dispose(bool disposing) method allows you to close any open streams associated with stored LOBs
		//		(e.g. on the framework side for a BLOB you are storing on file system on t-side)

		protected override void Dispose(bool disposing)
		{
			// The flag turns every Dispose after the first, and the finalizer's call, into a
			// no-op. The connection is closed only on explicit disposal, not from the finalizer.
			if ( ! this.disposed ) 
			{
				try 
				{
					if ( disposing ) 
					{
						this.Connection.Close();
					} 
					this.disposed = true;
				}
				finally 
				{
					base.Dispose( disposing );
				}
			}
		}

		~LobStream()
		{
			Dispose(false);
		}
	
		public override bool CanSeek
		{
			get
			{
				return true;
			}
		}

		public override bool CanRead
		{
			get
			{
				return true;
			}
		}

		public override bool CanWrite
		{
			get
			{
				return true;
			}
		}

		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			System.Int64 positionTemp = 0;

			switch (origin)
			{
				case System.IO.SeekOrigin.Begin :
					// Begin counts from 0, Current from Position and End from Length. The offset
					// is then added and stored without clamping.
					positionTemp = 0;
					break;
				case System.IO.SeekOrigin.Current :
					positionTemp = this.Position;
					break;
				case System.IO.SeekOrigin.End :
					positionTemp = this.Length;
					break;
			}
			this.Position = positionTemp + offset;

			return (this.Position);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			throw new Exception("The Read method is not implemented.");
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new Exception("The Write method is not implemented.");
		}

		public override void Flush()
		{
		}

		public override void SetLength(long value)
		{
			throw new Exception("The SetLength method is not supported.");
		}

		public virtual void WriteTo(System.IO.Stream destination, bool closeWhenFinished, long bufferSize)
		{
			try  
			{
				byte[] buffer	= new byte[bufferSize];
				// Resetting Position means every call copies the whole value from its start,
				// wherever the cursor was.
				this.Position	= 0;
			
				// The loop runs until Read returns 0, and each Read advances Position. For
				// example, a 20000-byte value with the 8040 default arrives as 8040, 8040 and 3920
				// bytes, then 0.
				int bytesRead	= this.Read(buffer, 0, buffer.Length);

				while (bytesRead > 0) 
				{
					destination.Write(buffer, 0, bytesRead);
					bytesRead = this.Read(buffer, 0, buffer.Length);
				}
				destination.Flush();
			} 
			catch (System.Exception e) 
			{
				// Any failure, including one in the destination, is wrapped. The finally block
				// still runs, so closeWhenFinished closes this stream and its connection even on
				// error.
				throw new System.Exception("Write to stream operation failed.", e);
			}
			finally 
			{
				if (closeWhenFinished) 
					this.Close();
			}
		}

		public virtual void WriteTo(System.IO.Stream destination) 
		{
			// This overload closes this stream, and so its connection, once the copy ends.
			this.WriteTo(destination, true, this.BufferSize);
		}

		public virtual void ReadFrom(System.IO.Stream source, bool closeWhenFinished, long bufferSize)
		{
			try 
			{
				byte[] buffer	= new byte[bufferSize];
				// In the subclasses, a Write at Position 0 replaces the stored value rather than
				// appending to it. Starting at 0 therefore makes the source overwrite the whole
				// value.
				this.Position	= 0;
			
				int bytesRead	= source.Read(buffer, 0, buffer.Length);

				while (bytesRead > 0) 
				{
					this.Write(buffer, 0, bytesRead);
					bytesRead = source.Read(buffer, 0, buffer.Length);
				}
				this.Flush();
			} 
			catch (System.Exception e) 
			{
				throw new System.Exception("Read from stream operation failed.", e);
			}
			finally 
			{
				// Here closeWhenFinished closes the source, not this stream.
				if (closeWhenFinished) 
					source.Close();
			}
		}

		public virtual void ReadFrom(System.IO.Stream source) 
		{
			this.ReadFrom(source, true, this.BufferSize);
		}

		public virtual void ReadFrom(byte[] source)
		{
			// BinaryWriter hands the whole array to this stream's Write in one call with offset 0,
			// so the array becomes the new value. Closing the writer also closes this stream.
			System.IO.BinaryWriter writer	= new System.IO.BinaryWriter(this);
			writer.BaseStream.Position		= 0;
			writer.Write(source);
			writer.Flush();
			writer.Close();
		}

		public virtual byte[] ToByteArray()
		{
			// Reads Length bytes starting from position 0. Closing the reader also closes this
			// stream.
			System.IO.BinaryReader reader	= new System.IO.BinaryReader(this);
			reader.BaseStream.Position		= 0;
			byte[] byteArray			= reader.ReadBytes((int)this.Length);
			reader.Close();

			return byteArray;
		}

		public virtual void WriteTo([In, Out] byte[] bytes) 
		{
			// The caller's array must be at least as long as the stored value. A shorter array
			// raises an index error after a partial copy.
			byte[] storedBytes = this.ToByteArray();
			for (int i = 0; i < storedBytes.Length; i++)
			{
				bytes[i] = storedBytes[i];
			}
		}
	}
}
