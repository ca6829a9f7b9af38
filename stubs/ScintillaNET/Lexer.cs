// Stand-in for ScintillaNET.Lexer, the languages the native Scintilla module can colour; the stand-in only records
// which one is chosen.
namespace ScintillaNET
{
	public enum Lexer
	{
		Container = 0,
		Null = 1,
		Sql = 7
	}
}
