// Stand-in for Microsoft.OData.Edm 6.x: the OData v4 metadata model (containers, entity sets, function imports,
// entity types and their properties), a plain implementation (Library) and an EDMX reader (Csdl) that builds it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.OData.Edm.Expressions;
using Microsoft.OData.Edm.Library;
using Microsoft.OData.Edm.Validation;

namespace Microsoft.OData.Edm
{
	/// <summary>
	/// The library's enumeration also has spatial subtypes such as GeographyPoint and
	/// GeometryPolygon, which this stub lacks.
	/// </summary>
	public enum EdmPrimitiveTypeKind { None, Binary, Boolean, Byte, DateTimeOffset, Decimal, Double, Guid, Int16, Int32, Int64, SByte, Single, String, Stream, Duration, Geography, Geometry, Date, TimeOfDay }

	public interface IEdmElement { }
	public interface IEdmNamedElement : IEdmElement { string Name { get; } }
	public interface IEdmType : IEdmElement { }
	public interface IEdmSchemaType : IEdmType, IEdmNamedElement { string Namespace { get; } }
	public interface IEdmPrimitiveType : IEdmSchemaType { EdmPrimitiveTypeKind PrimitiveKind { get; } }
	public interface IEdmProperty : IEdmNamedElement { IEdmTypeReference Type { get; } }
	public interface IEdmEntityType : IEdmSchemaType { IEnumerable<IEdmProperty> DeclaredProperties { get; } IEdmEntityType BaseType { get; } }
	public interface IEdmTypeReference : IEdmElement { IEdmType Definition { get; } bool IsNullable { get; } }
	public interface IEdmOperationParameter : IEdmNamedElement { IEdmTypeReference Type { get; } }
	public interface IEdmFunction : IEdmNamedElement { IEdmTypeReference ReturnType { get; } IEnumerable<IEdmOperationParameter> Parameters { get; } }
	public interface IEdmEntityContainerElement : IEdmNamedElement { }
	public interface IEdmNavigationSource : IEdmNamedElement { IEdmType Type { get; } }
	public interface IEdmEntitySet : IEdmEntityContainerElement, IEdmNavigationSource { }
	public interface IEdmFunctionImport : IEdmEntityContainerElement { IEdmFunction Function { get; } IEdmExpression EntitySet { get; } }
	public interface IEdmEntityContainer : IEdmSchemaType { IEnumerable<IEdmEntityContainerElement> Elements { get; } }
	public interface IEdmModel : IEdmElement { IEdmEntityContainer EntityContainer { get; } IEdmSchemaType FindDeclaredType(string qualifiedName); }

	public static class ExtensionMethods
	{
		public static IEdmEntityType EntityType(this IEdmNavigationSource source)
		{
			var t = source.Type;
			return t as IEdmEntityType ?? (t as EdmCollectionType)?.ElementType.Definition as IEdmEntityType;
		}

		public static IEnumerable<IEdmProperty> Properties(this IEdmEntityType type)
		{
			return (type.BaseType == null ? Enumerable.Empty<IEdmProperty>() : type.BaseType.Properties()).Concat(type.DeclaredProperties);
		}

		public static EdmPrimitiveTypeKind PrimitiveKind(this IEdmTypeReference type)
		{
			return type?.Definition is IEdmPrimitiveType p ? p.PrimitiveKind : EdmPrimitiveTypeKind.None;
		}

		public static string FullName(this IEdmTypeReference type)
		{
			var d = type?.Definition;
			if (d is EdmCollectionType c) return "Collection(" + c.ElementType.FullName() + ")";
			return d is IEdmSchemaType s ? s.Namespace + "." + s.Name : null;
		}
	}
}

namespace Microsoft.OData.Edm.Expressions
{
	public interface IEdmExpression : IEdmElement { }
	public interface IEdmEntitySetReferenceExpression : IEdmExpression { IEdmEntitySet ReferencedEntitySet { get; } }
}

namespace Microsoft.OData.Edm.Validation
{
	/// <summary>
	/// The library's error also carries an error code and a location, but this stub keeps only the
	/// message.
	/// </summary>
	public class EdmError
	{
		public EdmError(string message) { ErrorMessage = message; }
		public string ErrorMessage { get; private set; }
		public override string ToString() { return ErrorMessage; }
	}
}

namespace Microsoft.OData.Edm.Library
{
	public class EdmPrimitiveType : IEdmPrimitiveType
	{
		public EdmPrimitiveType(EdmPrimitiveTypeKind kind) { PrimitiveKind = kind; }
		public EdmPrimitiveTypeKind PrimitiveKind { get; private set; }
		public string Name { get { return PrimitiveKind.ToString(); } }
		public string Namespace { get { return "Edm"; } }
	}

	public class EdmTypeReference : IEdmTypeReference
	{
		public EdmTypeReference(IEdmType definition, bool isNullable) { Definition = definition; IsNullable = isNullable; }
		public IEdmType Definition { get; private set; }
		public bool IsNullable { get; private set; }
	}

	public class EdmCollectionType : IEdmType
	{
		public EdmCollectionType(IEdmTypeReference elementType) { ElementType = elementType; }
		public IEdmTypeReference ElementType { get; private set; }
	}

	public class EdmStructuralProperty : IEdmProperty, IEdmOperationParameter
	{
		public EdmStructuralProperty(string name, IEdmTypeReference type) { Name = name; Type = type; }
		public string Name { get; private set; }
		public IEdmTypeReference Type { get; private set; }
	}

	public class EdmEntityType : IEdmEntityType
	{
		public EdmEntityType(string ns, string name) { Namespace = ns; Name = name; }
		public string Namespace { get; private set; }
		public string Name { get; private set; }
		public IEdmEntityType BaseType { get; set; }
		public List<IEdmProperty> Declared { get; } = new List<IEdmProperty>();
		public IEnumerable<IEdmProperty> DeclaredProperties { get { return Declared; } }
	}

	public class EdmFunction : IEdmFunction
	{
		public EdmFunction(string name, IEdmTypeReference returnType) { Name = name; ReturnType = returnType; }
		public string Name { get; private set; }
		public IEdmTypeReference ReturnType { get; private set; }
		public List<IEdmOperationParameter> ParameterList { get; } = new List<IEdmOperationParameter>();
		public IEnumerable<IEdmOperationParameter> Parameters { get { return ParameterList; } }
	}

	public class EdmEntitySet : IEdmEntitySet
	{
		public EdmEntitySet(string name, IEdmEntityType type) { Name = name; Type = new EdmCollectionType(new EdmTypeReference(type, false)); }
		public string Name { get; private set; }
		public IEdmType Type { get; private set; }
	}

	public class EdmEntitySetReferenceExpression : IEdmEntitySetReferenceExpression
	{
		public EdmEntitySetReferenceExpression(IEdmEntitySet set) { ReferencedEntitySet = set; }
		public IEdmEntitySet ReferencedEntitySet { get; private set; }
	}

	public class EdmFunctionImport : IEdmFunctionImport
	{
		public EdmFunctionImport(string name, IEdmFunction function, IEdmExpression entitySet) { Name = name; Function = function; EntitySet = entitySet; }
		public string Name { get; private set; }
		public IEdmFunction Function { get; private set; }
		public IEdmExpression EntitySet { get; private set; }
	}

	public class EdmEntityContainer : IEdmEntityContainer
	{
		public EdmEntityContainer(string ns, string name) { Namespace = ns; Name = name; }
		public string Namespace { get; private set; }
		public string Name { get; private set; }
		public List<IEdmEntityContainerElement> ElementList { get; } = new List<IEdmEntityContainerElement>();
		public IEnumerable<IEdmEntityContainerElement> Elements { get { return ElementList; } }
	}

	public class EdmModel : IEdmModel
	{
		public IEdmEntityContainer EntityContainer { get; set; }
		/// <summary>
		/// Only entity types are stored here, because the reader below adds nothing else, so
		/// complex and enum types are never found. The library's model finds every declared schema
		/// type.
		/// </summary>
		public Dictionary<string, IEdmSchemaType> Types { get; } = new Dictionary<string, IEdmSchemaType>();
		public IEdmSchemaType FindDeclaredType(string qualifiedName)
		{
			IEdmSchemaType t;
			return Types.TryGetValue(qualifiedName, out t) ? t : null;
		}
	}
}

namespace Microsoft.OData.Edm.Csdl
{
	/// <summary>Reads an OData v4 $metadata document (EDMX 4.0): entity types, the entity container's entity sets and function imports.</summary>
	public static class EdmxReader
	{
		/// <summary>
		/// Only entity types with their Property elements, entity sets and function imports are
		/// read. Navigation properties, keys, complex and enum types, actions and annotations,
		/// which the library's reader builds, are skipped without an error.
		/// </summary>
		public static bool TryParse(XmlReader reader, out IEdmModel model, out IEnumerable<EdmError> errors)
		{
			model = null;
			var errs = new List<EdmError>();
			errors = errs;
			var doc = XDocument.Load(reader);
			if (doc.Root == null || doc.Root.Name.LocalName != "Edmx" || (string)doc.Root.Attribute("Version") != "4.0")
			{
				errs.Add(new EdmError("Not an EDMX 4.0 document."));
				return false;
			}
			var schemas = doc.Root.Descendants().Where(e => e.Name.LocalName == "Schema").ToList();
			var m = new EdmModel();
			var aliases = schemas.Where(s => s.Attribute("Alias") != null).ToDictionary(s => (string)s.Attribute("Alias"), s => (string)s.Attribute("Namespace"));
			Func<string, string> unalias = n =>
			{
				int i = n.LastIndexOf('.');
				string ns;
				return i > 0 && aliases.TryGetValue(n.Substring(0, i), out ns) ? ns + n.Substring(i) : n;
			};
			var bases = new Dictionary<EdmEntityType, string>();
			foreach (var s in schemas)
				foreach (var et in s.Elements().Where(e => e.Name.LocalName == "EntityType"))
				{
					var t = new EdmEntityType((string)s.Attribute("Namespace"), (string)et.Attribute("Name"));
					m.Types[t.Namespace + "." + t.Name] = t;
					if (et.Attribute("BaseType") != null) bases[t] = unalias((string)et.Attribute("BaseType"));
				}
			Func<string, bool, IEdmTypeReference> typeRef = null;
			typeRef = (name, nullable) =>
			{
				if (name == null) return null;
				if (name.StartsWith("Collection(")) return new EdmTypeReference(new EdmCollectionType(typeRef(name.Substring(11, name.Length - 12), true)), nullable);
				EdmPrimitiveTypeKind kind;
				// Each reference gets a new primitive type object, unlike the library, which hands
				// out shared core-model definitions. A name outside this stub's kinds, such as
				// Edm.GeographyPoint, falls through to FindDeclaredType and ends up with a null
				// Definition.
				if (name.StartsWith("Edm.") && Enum.TryParse(name.Substring(4), out kind)) return new EdmTypeReference(new EdmPrimitiveType(kind), nullable);
				return new EdmTypeReference(m.FindDeclaredType(unalias(name)), nullable);
			};
			foreach (var s in schemas)
				foreach (var et in s.Elements().Where(e => e.Name.LocalName == "EntityType"))
				{
					var t = (EdmEntityType)m.Types[(string)s.Attribute("Namespace") + "." + (string)et.Attribute("Name")];
					foreach (var p in et.Elements().Where(e => e.Name.LocalName == "Property"))
						t.Declared.Add(new EdmStructuralProperty((string)p.Attribute("Name"), typeRef((string)p.Attribute("Type"), (string)p.Attribute("Nullable") != "false")));
				}
			foreach (var b in bases)
				b.Key.BaseType = m.FindDeclaredType(b.Value) as IEdmEntityType;
			// When a function name appears several times, only the first declaration is kept. The
			// library's model keeps every overload.
			var functions = schemas.SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "Function").Select(f => new { ns = (string)s.Attribute("Namespace"), f }))
				.GroupBy(x => x.ns + "." + (string)x.f.Attribute("Name")).ToDictionary(g => g.Key, g => g.First().f);
			var containerEl = schemas.SelectMany(s => s.Elements().Where(e => e.Name.LocalName == "EntityContainer").Select(c => new { s, c })).FirstOrDefault();
			if (containerEl != null)
			{
				var container = new EdmEntityContainer((string)containerEl.s.Attribute("Namespace"), (string)containerEl.c.Attribute("Name"));
				foreach (var es in containerEl.c.Elements().Where(e => e.Name.LocalName == "EntitySet"))
					container.ElementList.Add(new EdmEntitySet((string)es.Attribute("Name"), m.FindDeclaredType(unalias((string)es.Attribute("EntityType"))) as IEdmEntityType));
				foreach (var fi in containerEl.c.Elements().Where(e => e.Name.LocalName == "FunctionImport"))
				{
					XElement f;
					if (!functions.TryGetValue(unalias((string)fi.Attribute("Function")), out f))
					{
						errs.Add(new EdmError("Function " + (string)fi.Attribute("Function") + " not found."));
						continue;
					}
					var rt = f.Elements().FirstOrDefault(e => e.Name.LocalName == "ReturnType");
					var func = new EdmFunction((string)f.Attribute("Name"), typeRef((string)rt?.Attribute("Type"), (string)rt?.Attribute("Nullable") != "false"));
					foreach (var p in f.Elements().Where(e => e.Name.LocalName == "Parameter"))
						func.ParameterList.Add(new EdmStructuralProperty((string)p.Attribute("Name"), typeRef((string)p.Attribute("Type"), (string)p.Attribute("Nullable") != "false")));
					var set = container.ElementList.OfType<IEdmEntitySet>().FirstOrDefault(x => x.Name == (string)fi.Attribute("EntitySet"));
					container.ElementList.Add(new EdmFunctionImport((string)fi.Attribute("Name"), func, set == null ? null : new EdmEntitySetReferenceExpression(set)));
				}
				m.EntityContainer = container;
			}
			model = m;
			return errs.Count == 0;
		}
	}
}
