/*
 * Lists the store and column kinds that the factory maps to concrete stream classes.
 */
namespace LobStream
{
	public enum LobDataType
	{
		Unknown						= 0,
		SqlServerBinaryFromImage	= 100,
		SqlServerBinaryFromVarBinary= 101,
		AccessBinaryFromImage		= 200,
		SqlServerTextFromImage		= 500,
		SqlServerTextFromVarBinary	= 501,
		AccessTextFromImage			= 600
	}
}
