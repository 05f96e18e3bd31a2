/*
 * Each theory makes its own table through Databases, opens LobStreams on row ids, and checks the
 * result against the seeded Body. The cases cover connection handling, IsValid, Length, copying in
 * and out with ReadFrom and WriteTo, Seek with Read, and refused offsets. Streams are often left
 * undisposed where the call under test closes the connection itself, and a new stream is opened to
 * read back what an earlier one stored.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

namespace LobStream.Tests
{
	/// <summary>
	/// The jobs of each stream kind, through the factory and a stand-in database. Values are
	/// longer than the buffers, so that they move in several chunks.
	/// </summary>
	public class LobStreamTests
	{
		/// <summary>
		/// Only the binary kinds run here; the text kinds appear only in the factory tests.
		/// </summary>
		public static readonly TheoryData<LobDataType> Kinds = new TheoryData<LobDataType>
		{
			LobDataType.SqlServerBinaryFromImage,
			LobDataType.SqlServerBinaryFromVarBinary,
			LobDataType.AccessBinaryFromImage,
		};

		/// <summary>
		/// A 20000-byte body from seed 1, shared read-only by every test.
		/// </summary>
		private static readonly byte[] Body = Databases.Bytes(20000, 1);

		[Theory]
		[MemberData(nameof(Kinds))]
		public void OpensFromAConnectionString(LobDataType kind)
		{
			string table = Databases.Table(kind, (1, Body));
			using (LobStream stream = Databases.Open(kind, table, 1))
			{
				// A stream made from a connection string has its connection open as soon as it is
				// created.
				Assert.Equal(ConnectionState.Open, stream.Connection.State);
				Assert.Equal(new[] { table, "id", "body", "1" }, new[] { stream.TableName, stream.KeyColumn, stream.LobColumn, stream.LobID });
			}
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void WrapsAGivenConnectionAndClosesIt(LobDataType kind)
		{
			string table = Databases.Table(kind, (1, Body));
			// The connection comes from a first stream that is then dropped undisposed, and the
			// second stream is built on that already open connection.
			IDbConnection connection = Databases.Open(kind, table, 1).Connection;
			LobStream stream = LobStreamFactory.CreateLobStream(kind, connection, table, "id", "body", "1");
			Assert.Equal(Body, stream.ToByteArray());
			// ToByteArray also closes a connection that was handed in.
			Assert.Equal(ConnectionState.Closed, connection.State);
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void IsValidOnlyForExactlyOneRow(LobDataType kind)
		{
			// Id 2 is stored twice and id 3 not at all, so only id 1 is a single row.
			string table = Databases.Table(kind, (1, Body), (2, Body), (2, Body));
			using (LobStream single = Databases.Open(kind, table, 1), duplicated = Databases.Open(kind, table, 2), missing = Databases.Open(kind, table, 3))
			{
				Assert.True(single.IsValid);
				Assert.False(duplicated.IsValid);
				Assert.False(missing.IsValid);
			}
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void LengthIsTheStoredValuesLength(LobDataType kind)
		{
			string table = Databases.Table(kind, (1, Body));
			byte[] shorter = Databases.Bytes(2500, 3);
			using (LobStream stream = Databases.Open(kind, table, 1))
			{
				Assert.Equal(Body.Length, stream.Length);
				// The true argument closes the source; the 2500-byte value replaces the 20000-byte
				// one whole, so Length drops to 2500.
				stream.ReadFrom(new MemoryStream(shorter), true, 1000);
				Assert.Equal(shorter.Length, stream.Length);
				Assert.Equal(shorter, stream.ToByteArray());
			}
		}

		[Theory]
		[InlineData(LobDataType.SqlServerBinaryFromImage)]
		[InlineData(LobDataType.SqlServerBinaryFromVarBinary)]
		public void LengthIsZeroForNullOrNoRow(LobDataType kind)
		{
			// Only the SQL Server kinds are checked here; a NULL body and a missing row both give
			// 0.
			string table = Databases.Table(kind, (1, null));
			using (LobStream nullValue = Databases.Open(kind, table, 1), missing = Databases.Open(kind, table, 2))
			{
				Assert.Equal(0, nullValue.Length);
				Assert.Equal(0, missing.Length);
			}
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void ReadFromStreamReplacesTheValueChunkByChunk(LobDataType kind)
		{
			// The old 30000-byte value is longer than the 20000-byte Body, so an equal read-back
			// shows that its tail is cut off.
			string table = Databases.Table(kind, (1, Databases.Bytes(30000, 2)));
			MemoryStream source = new MemoryStream(Body);
			Databases.Open(kind, table, 1).ReadFrom(source);
			Assert.False(source.CanRead);
			Assert.Equal(Body, Databases.Open(kind, table, 1).ToByteArray());

			byte[] shorter = Databases.Bytes(2500, 3);
			source = new MemoryStream(shorter);
			using (LobStream stream = Databases.Open(kind, table, 1))
			{
				// With false the source stays open, as the next assertion checks.
				stream.ReadFrom(source, false, 1000);
			}
			Assert.True(source.CanRead);
			Assert.Equal(shorter, Databases.Open(kind, table, 1).ToByteArray());
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void ReadFromArrayStoresIt(LobDataType kind)
		{
			string table = Databases.Table(kind, (1, null));
			Databases.Open(kind, table, 1).ReadFrom(Body);
			Assert.Equal(Body, Databases.Open(kind, table, 1).ToByteArray());
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void WriteToStreamCopiesTheValue(LobDataType kind)
		{
			string table = Databases.Table(kind, (1, Body));
			MemoryStream destination = new MemoryStream();
			LobStream stream = Databases.Open(kind, table, 1);
			stream.WriteTo(destination);
			Assert.Equal(Body, destination.ToArray());
			// WriteTo with only a destination closes the connection; the overload with false below
			// leaves it open.
			Assert.Equal(ConnectionState.Closed, stream.Connection.State);

			destination = new MemoryStream();
			using (stream = Databases.Open(kind, table, 1))
			{
				stream.WriteTo(destination, false, 1000);
				Assert.Equal(ConnectionState.Open, stream.Connection.State);
			}
			Assert.Equal(Body, destination.ToArray());
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void WriteToStreamFailsWithoutARow(LobDataType kind)
		{
			string table = Databases.Table(kind, (1, Body));
			// Row 2 does not exist, so the copy throws a plain Exception with this message.
			Exception e = Assert.Throws<Exception>(() => Databases.Open(kind, table, 2).WriteTo(new MemoryStream()));
			Assert.Equal("Write to stream operation failed.", e.Message);

			// The failed copy leaves the connection free for the stream's next command.
			using (LobStream stream = Databases.Open(kind, table, 2))
			{
				Assert.Throws<Exception>(() => stream.WriteTo(new MemoryStream(), false, 1000));
				Assert.False(stream.IsValid);
			}
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void WriteToArrayFillsIt(LobDataType kind)
		{
			string table = Databases.Table(kind, (1, Body));
			byte[] bytes = new byte[Body.Length];
			// The array is sized to the stored value exactly.
			Databases.Open(kind, table, 1).WriteTo(bytes);
			Assert.Equal(Body, bytes);
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void SeekThenReadGivesTheBytesAtPositionClampedAtTheEnd(LobDataType kind)
		{
			string table = Databases.Table(kind, (1, Body));
			byte[] buffer = new byte[100];
			using (LobStream stream = Databases.Open(kind, table, 1))
			{
				// Seeking 5000 from the start and then reading 100 bytes moves Position to 5100.
				stream.Seek(5000, SeekOrigin.Begin);
				Assert.Equal(100, stream.Read(buffer, 0, 100));
				Assert.Equal(Body[5000..5100], buffer);
				Assert.Equal(5100, stream.Position);

				// From the end, -10 puts the position at 19990, so a 100-byte read returns 10
				// bytes and the next read returns 0.
				stream.Seek(-10, SeekOrigin.End);
				Assert.Equal(10, stream.Read(buffer, 0, 100));
				Assert.Equal(Body[^10..], buffer[..10]);
				Assert.Equal(0, stream.Read(buffer, 0, 100));
			}
		}

		/// <summary>
		/// Only these two kinds are expected to reject an offset in Read.
		/// </summary>
		[Theory]
		[InlineData(LobDataType.SqlServerBinaryFromVarBinary)]
		[InlineData(LobDataType.AccessBinaryFromImage)]
		public void ReadRefusesANonzeroOffset(LobDataType kind)
		{
			string table = Databases.Table(kind, (1, Body));
			using (LobStream stream = Databases.Open(kind, table, 1))
			{
				Assert.Throws<Exception>(() => stream.Read(new byte[100], 1, 10));
			}
		}

		[Theory]
		[MemberData(nameof(Kinds))]
		public void WriteRefusesANonzeroOffset(LobDataType kind)
		{
			string table = Databases.Table(kind, (1, Body));
			using (LobStream stream = Databases.Open(kind, table, 1))
			{
				Assert.Throws<Exception>(() => stream.Write(new byte[100], 1, 10));
			}
			// Read back through a new stream, the value is unchanged by the refused Write.
			Assert.Equal(Body, Databases.Open(kind, table, 1).ToByteArray());
		}
	}
}
