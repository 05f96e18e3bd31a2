// Stand-in for Microsoft SQL Server: a TDS listener on loopback that System.Data.SqlClient can
// log in to and run batches and parameterized commands against, over the in-memory tables of
// SqlEngine. No TLS, no MARS, no transactions, and any login is accepted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
	/// <summary>
	/// Listens on a free loopback port from construction on; each client is served on its own
	/// thread.
	/// </summary>
	public class TdsServer: IDisposable
	{
		private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
		private readonly SqlEngine _engine = new SqlEngine(false);

		public TdsServer()
		{
			this._listener.Start();
			new Thread(this.Accept) { IsBackground = true }.Start();
		}

		public int Port
		{
			get
			{
				return ((IPEndPoint)this._listener.LocalEndpoint).Port;
			}
		}

		public string ConnectionString
		{
			get
			{
				return "Data Source=127.0.0.1," + this.Port + ";User ID=sa;Password=stand-in";
			}
		}

		public void Dispose()
		{
			this._listener.Stop();
		}

		private void Accept()
		{
			try
			{
				while (true)
				{
					TcpClient client = this._listener.AcceptTcpClient();
					new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException)
			{
				// The listener was stopped.
			}
		}

		private void Serve(TcpClient client)
		{
			using (client)
			using (NetworkStream stream = client.GetStream())
			{
				try
				{
					byte type;
					byte[] message;
					while ((message = ReadMessage(stream, out type)) != null)
					{
						byte[] reply;
						switch (type)
						{
							case 0x12: reply = PreLoginReply(); break;
							case 0x10: reply = LoginReply(); break;
							case 0x01: reply = this.Run(Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), new List<Parameter>()); break;
							case 0x03: reply = this.Rpc(message); break;
							default: reply = Error("The SQL Server stand-in does not support TDS message type " + type + "."); break;
						}
						WriteMessage(stream, reply);
					}
				}
				catch (IOException)
				{
					// The client went away.
				}
			}
		}

		/// <summary>
		/// Joins the packets of one message; null when the client has closed the connection.
		/// </summary>
		private static byte[] ReadMessage(Stream stream, out byte type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			do
			{
				if (stream.ReadAtLeast(header, 8, false) < 8)
				{
					return null;
				}
				type = header[0];
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				stream.ReadExactly(body);
				message.Write(body);
			}
			while ((header[1] & 0x01) == 0);

			return message.ToArray();
		}

		private static void WriteMessage(Stream stream, byte[] message)
		{
			const int packetSize = 4096;
			byte packetId = 1;
			for (int at = 0; at < message.Length || at == 0; at += packetSize - 8)
			{
				int length = Math.Min(packetSize - 8, message.Length - at);
				bool last = at + length >= message.Length;
				stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
				stream.Write(message, at, length);
				if (last)
				{
					break;
				}
			}
			stream.Flush();
		}

		private static byte[] PreLoginReply()
		{
			// Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS (off), then their data.
			return new byte[]
			{
				0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
				15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00
			};
		}

		private static byte[] LoginReply()
		{
			MemoryStream reply = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(reply);
			writer.Write((byte)0xE3);
			writer.Write((ushort)8);
			writer.Write((byte)7);
			writer.Write((byte)5);
			writer.Write(Collation);
			writer.Write((byte)0);
			string name = "SQL Server stand-in";
			writer.Write((byte)0xAD);
			writer.Write((ushort)(10 + 2 * name.Length));
			writer.Write((byte)1);
			writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			WriteName(writer, name);
			writer.Write(new byte[] { 15, 0, 0x07, 0xD0 });
			WriteDone(writer, 0x00, 0);

			return reply.ToArray();
		}

		/// <summary>
		/// An sp_executesql call: the statement, the declarations, then the parameters.
		/// </summary>
		private byte[] Rpc(byte[] message)
		{
			List<Parameter> parameters = new List<Parameter>();
			try
			{
				BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
				reader.BaseStream.Position = reader.ReadInt32();
				ushort nameLength = reader.ReadUInt16();
				if (nameLength != 0xFFFF || reader.ReadUInt16() != 0x0A)
				{
					return Error("The SQL Server stand-in runs no stored procedure but sp_executesql.");
				}
				reader.ReadUInt16();
				while (reader.BaseStream.Position < message.Length)
				{
					Parameter parameter = new Parameter { Ordinal = parameters.Count };
					parameter.Name = new string(reader.ReadChars(reader.ReadByte()));
					parameter.IsOutput = (reader.ReadByte() & 0x01) != 0;
					parameter.Type = reader.ReadByte();
					parameter.Value = ReadValue(reader, parameter);
					parameters.Add(parameter);
				}
			}
			catch (Exception e) when (e is NotSupportedException || e is EndOfStreamException)
			{
				return Error(e.Message);
			}

			return this.Run((string)parameters[0].Value, parameters.Skip(2).ToList());
		}

		private static object ReadValue(BinaryReader reader, Parameter parameter)
		{
			int length;
			switch (parameter.Type)
			{
				case 0x26:
					parameter.MaxLength = reader.ReadByte();
					length = reader.ReadByte();
					return length == 0 ? null : length == 4 ? reader.ReadInt32() : (object)reader.ReadInt64();
				case 0xA5:
				case 0xA7:
				case 0xE7:
					parameter.MaxLength = reader.ReadUInt16();
					if (parameter.Type != 0xA5)
					{
						reader.ReadBytes(5);
					}
					length = reader.ReadUInt16();
					if (parameter.MaxLength == 0xFFFF)
					{
						// SQL Server accepts varbinary(max) and nvarchar(max) parameters, but this
						// stub fails on them, so callers send binary values as image.
						throw new NotSupportedException("The SQL Server stand-in takes no (max) parameter but image and ntext.");
					}
					return length == 0xFFFF ? null : Text(parameter.Type, reader.ReadBytes(length));
				case 0x22:
				case 0x63:
					parameter.MaxLength = reader.ReadInt32();
					if (parameter.Type == 0x63)
					{
						reader.ReadBytes(5);
					}
					length = reader.ReadInt32();
					return length == -1 ? null : Text(parameter.Type, reader.ReadBytes(length));
				default:
					throw new NotSupportedException("The SQL Server stand-in does not support parameter type 0x" + parameter.Type.ToString("X2") + " of " + parameter.Name + ".");
			}
		}

		private static object Text(byte type, byte[] bytes)
		{
			switch (type)
			{
				case 0xA7: return Encoding.Latin1.GetString(bytes);
				case 0xE7:
				case 0x63: return Encoding.Unicode.GetString(bytes);
				default: return bytes;
			}
		}

		/// <summary>
		/// Runs the statement and answers with its result sets, then the output parameters.
		/// </summary>
		private byte[] Run(string sql, List<Parameter> parameters)
		{
			Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			parameters.ForEach(p => variables[p.Name] = p.Value);
			List<ResultSet> results;
			try
			{
				lock (this._engine)
				{
					results = this._engine.Execute(sql, variables);
				}
			}
			catch (Exception e)
			{
				// Any fault of the batch goes back to the client as an error, as on SQL Server.
				return Error(e.Message);
			}

			MemoryStream reply = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(reply);
			foreach (ResultSet result in results)
			{
				writer.Write((byte)0x81);
				writer.Write((ushort)1);
				writer.Write(0u);
				writer.Write((ushort)0x0001);
				// Every column that is not int, image included, is described here as
				// varbinary(max), and its values are sent as PLP chunks; SQL Server instead
				// describes an image column with the image type.
				writer.Write(result.IsInt ? new byte[] { 0x26, 4 } : new byte[] { 0xA5, 0xFF, 0xFF });
				WriteName(writer, result.ColumnName ?? string.Empty);
				foreach (object value in result.Values)
				{
					writer.Write((byte)0xD1);
					if (result.IsInt)
					{
						writer.Write((byte)4);
						writer.Write((int)value);
					}
					else
					{
						WritePlp(writer, (byte[])value);
					}
				}
				WriteDone(writer, 0x11, result.Values.Count);
			}
			foreach (Parameter parameter in parameters.Where(p => p.IsOutput))
			{
				object value = variables[parameter.Name];
				writer.Write((byte)0xAC);
				writer.Write((ushort)parameter.Ordinal);
				WriteName(writer, parameter.Name);
				writer.Write((byte)0x01);
				writer.Write(0u);
				writer.Write((ushort)0x0001);
				writer.Write(parameter.Type);
				if (parameter.Type == 0x26)
				{
					writer.Write((byte)parameter.MaxLength);
					writer.Write((byte)(value == null ? 0 : parameter.MaxLength));
					writer.Write(value == null ? new byte[0] : parameter.MaxLength == 4 ? BitConverter.GetBytes(Convert.ToInt32(value)) : BitConverter.GetBytes(Convert.ToInt64(value)));
				}
				else
				{
					byte[] bytes = (byte[])value;
					writer.Write((ushort)parameter.MaxLength);
					writer.Write((ushort)(bytes == null ? 0xFFFF : bytes.Length));
					writer.Write(bytes ?? new byte[0]);
				}
			}
			WriteDone(writer, 0x00, 0);

			return reply.ToArray();
		}

		private static byte[] Error(string message)
		{
			MemoryStream reply = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(reply);
			string server = "stand-in";
			writer.Write((byte)0xAA);
			writer.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
			// Every fault is sent as error 50000 with state 1 and severity 16, whatever caused it,
			// whereas SQL Server sends the number and severity of each kind of error.
			writer.Write(50000);
			writer.Write((byte)1);
			writer.Write((byte)16);
			writer.Write((ushort)message.Length);
			writer.Write(Encoding.Unicode.GetBytes(message));
			WriteName(writer, server);
			WriteName(writer, string.Empty);
			writer.Write(1);
			WriteDone(writer, 0x02, 0);

			return reply.ToArray();
		}

		private static void WritePlp(BinaryWriter writer, byte[] bytes)
		{
			if (bytes == null)
			{
				writer.Write(ulong.MaxValue);
				return;
			}
			writer.Write((ulong)bytes.Length);
			if (bytes.Length > 0)
			{
				writer.Write((uint)bytes.Length);
				writer.Write(bytes);
			}
			writer.Write(0u);
		}

		private static void WriteName(BinaryWriter writer, string name)
		{
			writer.Write((byte)name.Length);
			writer.Write(Encoding.Unicode.GetBytes(name));
		}

		private static void WriteDone(BinaryWriter writer, ushort status, long rows)
		{
			writer.Write((byte)0xFD);
			writer.Write(status);
			writer.Write((ushort)0);
			writer.Write(rows);
		}

		/// <summary>
		/// A parameter of an RPC call as it was sent.
		/// </summary>
		private class Parameter
		{
			public int Ordinal { get; set; }
			public string Name { get; set; }
			public bool IsOutput { get; set; }
			public byte Type { get; set; }
			public int MaxLength { get; set; }
			public object Value { get; set; }
		}
	}
}
