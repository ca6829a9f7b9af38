// Stand-in for Microsoft.Data.Edm 5.x: the interfaces of the OData v1-v3 metadata model that the callers read.
// Nothing here builds a model (Simple.OData.Client's stand-in refuses v1-v3 metadata).
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Edm.Expressions;

namespace Microsoft.Data.Edm
{
	public enum EdmPrimitiveTypeKind { None, Binary, Boolean, Byte, DateTime, DateTimeOffset, Decimal, Double, Guid, Int16, Int32, Int64, SByte, Single, String, Stream, Time }

	public interface IEdmElement { }
	public interface IEdmNamedElement : IEdmElement { string Name { get; } }
	public interface IEdmType : IEdmElement { }
	public interface IEdmSchemaType : IEdmType, IEdmNamedElement { string Namespace { get; } }
	public interface IEdmPrimitiveType : IEdmSchemaType { EdmPrimitiveTypeKind PrimitiveKind { get; } }
	public interface IEdmTypeReference : IEdmElement { IEdmType Definition { get; } }
	public interface IEdmProperty : IEdmNamedElement { IEdmTypeReference Type { get; } }
	public interface IEdmEntityType : IEdmSchemaType { IEnumerable<IEdmProperty> DeclaredProperties { get; } IEdmEntityType BaseType { get; } }
	public interface IEdmFunctionParameter : IEdmNamedElement { IEdmTypeReference Type { get; } }
	public interface IEdmEntityContainerElement : IEdmNamedElement { }
	public interface IEdmEntitySet : IEdmEntityContainerElement { IEdmEntityType ElementType { get; } }
	public interface IEdmFunctionImport : IEdmEntityContainerElement
	{
		IEdmTypeReference ReturnType { get; }
		IEdmExpression EntitySet { get; }
		IEnumerable<IEdmFunctionParameter> Parameters { get; }
	}
	public interface IEdmEntityContainer : IEdmNamedElement { IEnumerable<IEdmEntityContainerElement> Elements { get; } }
	public interface IEdmModel : IEdmElement
	{
		IEnumerable<IEdmSchemaType> SchemaElements { get; }
		IEdmSchemaType FindDeclaredType(string qualifiedName);
	}

	public static class ExtensionMethods
	{
		public static IEnumerable<IEdmEntityContainer> EntityContainers(this IEdmModel model) { return model.SchemaElements.OfType<IEdmEntityContainer>(); }

		public static IEnumerable<IEdmProperty> Properties(this IEdmEntityType type)
		{
			return (type.BaseType == null ? Enumerable.Empty<IEdmProperty>() : type.BaseType.Properties()).Concat(type.DeclaredProperties);
		}

		/// <summary>
		/// A null reference gives None here, and FullName below gives null. The Microsoft.Data.Edm
		/// extension methods check their argument and throw ArgumentNullException.
		/// </summary>
		public static EdmPrimitiveTypeKind PrimitiveKind(this IEdmTypeReference type) { return type?.Definition is IEdmPrimitiveType p ? p.PrimitiveKind : EdmPrimitiveTypeKind.None; }

		public static string FullName(this IEdmTypeReference type) { return type?.Definition is IEdmSchemaType s ? s.Namespace + "." + s.Name : null; }
	}
}

namespace Microsoft.Data.Edm.Expressions
{
	public interface IEdmExpression : IEdmElement { }
	public interface IEdmEntitySetReferenceExpression : IEdmExpression { IEdmEntitySet ReferencedEntitySet { get; } }
}
