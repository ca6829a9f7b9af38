using System;

#pragma warning disable 1591

namespace Microsoft.CodeAnalysis
{
	/// <summary>
	/// Marks a type that is embedded into this assembly for use by the compiler.
	/// </summary>
	internal sealed class EmbeddedAttribute : System.Attribute
	{
	}
}

#pragma warning restore 1591
