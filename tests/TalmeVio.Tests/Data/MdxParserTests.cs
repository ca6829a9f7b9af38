using TalmeVio.Data.Mdx;
using Xunit;

namespace TalmeVio.Tests.Data
{
	public class MdxParserTests
	{
		// The grid reads a typed member property such as [Product].[Category].Colour without brackets
		// on its last part; the tag accessor reads a member name whatever follows its last part.
		[Fact]
		public void UniqueNamePartsWithoutBracketsOrWithATrailingEnd()
		{
			Assert.False(MdxParser.TryParseUniqueNameParts("[Product].[Category].Colour", out _));
			Assert.True(MdxParser.TryParseUniqueNameParts("[Product].[Category].Colour", out var parts, checkBrackets: false));
			Assert.Equal(new[] { "[Product]", "[Category]", "Colour" }, parts);

			Assert.False(MdxParser.TryParseUniqueNameParts("[Tags].[Region].[North].", out _));
			Assert.True(MdxParser.TryParseUniqueNameParts("[Tags].[Region].[North].", out parts, stripEnd: true));
			Assert.Equal(new[] { "[Tags]", "[Region]", "[North]" }, parts);
			Assert.False(MdxParser.TryParseUniqueNameParts("North", out _, stripEnd: true));
		}
	}
}
