using System;

namespace System.Runtime.CompilerServices
{
	// Attributes used by the compiler to encode nullability annotations.

	/// <summary>
	/// Specifies the nullability annotations of a type, one byte per constituent part of the type.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
		public readonly byte[] NullableFlags;

		/// <summary>
		/// One flag covers the whole type when every part has the same nullability.
		/// </summary>
		public NullableAttribute(byte flag)
		{
			NullableFlags = new byte[]{ flag };
		}

		/// <summary>
		/// Array form gives one byte per part of the type, in the order the compiler writes them.
		/// </summary>
		public NullableAttribute(byte[] flags)
		{
			NullableFlags = flags;
		}
    }

	/// <summary>
	/// Specifies the default nullable context for the members of a type or method.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
		public readonly byte Flag;

		/// <summary>
		/// Sets the default for members that carry no NullableAttribute of their own.
		/// </summary>
		public NullableContextAttribute(byte flag)
		{
			Flag = flag;
		}
	}
}
