/*
 * Checks which class LobStreamFactory builds for each LobDataType, its null for Unknown and its
 * exception on an empty connection string.
 */
using System;
using Xunit;

namespace LobStream.Tests
{
	/// <summary>
	/// The factory's choice of class, and its refusal of an empty connection string.
	/// </summary>
	public class LobStreamFactoryTests
	{
		[Theory]
		[InlineData(LobDataType.SqlServerBinaryFromImage, typeof(SqlLobStreamFromImage))]
		[InlineData(LobDataType.SqlServerTextFromImage, typeof(SqlLobStreamFromImage))]
		[InlineData(LobDataType.SqlServerBinaryFromVarBinary, typeof(SqlLobStreamFromVarBinary))]
		[InlineData(LobDataType.SqlServerTextFromVarBinary, typeof(SqlLobStreamFromVarBinary))]
		[InlineData(LobDataType.AccessBinaryFromImage, typeof(AccessLobStream))]
		[InlineData(LobDataType.AccessTextFromImage, typeof(AccessLobStream))]
		public void CreateLobStreamPicksTheClassForTheType(LobDataType lobDataType, Type expected)
		{
			// The text and binary kinds of one database and column type map to the same class.
			Assert.IsType(expected, LobStreamFactory.CreateLobStream(lobDataType));
		}

		[Fact]
		public void CreateLobStreamGivesNullForUnknown()
		{
			Assert.Null(LobStreamFactory.CreateLobStream(LobDataType.Unknown));
		}

		[Fact]
		public void CreateLobStreamRefusesAnEmptyConnectionString()
		{
			// Throws<Exception> passes only when exactly System.Exception is thrown, not a
			// subclass of it.
			Exception e = Assert.Throws<Exception>(() => LobStreamFactory.CreateLobStream(LobDataType.SqlServerBinaryFromImage, string.Empty, "Docs", "id", "body", "1"));
			Assert.Equal("connectionString parameter is empty.", e.Message);
		}
	}
}
