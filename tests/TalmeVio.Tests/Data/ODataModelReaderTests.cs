using System.IO;
using System.Reflection;
using System.Xml;
using TalmeVio.Data;
using TalmeVio.Data.OData;
using TalmeVio.Data.Relational;
using Xunit;
using V3 = Microsoft.Data.Edm;
using V4 = Microsoft.OData.Edm;

namespace TalmeVio.Tests.Data
{
	public class ODataModelReaderTests
	{
		class V3Primitive : V3.IEdmPrimitiveType, V3.IEdmTypeReference
		{
			public V3Primitive(V3.EdmPrimitiveTypeKind kind) { PrimitiveKind = kind; }
			public V3.EdmPrimitiveTypeKind PrimitiveKind { get; }
			public string Name => PrimitiveKind.ToString();
			public string Namespace => "Edm";
			public V3.IEdmType Definition => this;
		}

		// A version 3 DateTimeOffset column is a date, as DateTime is.
		[Fact]
		public void AVersion3DateTimeOffsetIsADate()
		{
			var convert = typeof(DataIEdmModelReader).GetMethod("ConvertType", BindingFlags.NonPublic | BindingFlags.Instance);
			Assert.Equal(DataTypes.DateTime, (DataTypes)convert.Invoke(new DataIEdmModelReader(null), new object[] { new V3Primitive(V3.EdmPrimitiveTypeKind.DateTimeOffset) }));
		}

		// A version 4 DateTimeOffset column is a date, as Date is.
		[Fact]
		public void AVersion4DateTimeOffsetColumnIsADate()
		{
			const string edmx = "<edmx:Edmx Version=\"4.0\" xmlns:edmx=\"http://docs.oasis-open.org/odata/ns/edmx\"><edmx:DataServices>" +
				"<Schema Namespace=\"Shop\" xmlns=\"http://docs.oasis-open.org/odata/ns/edm\">" +
				"<EntityType Name=\"Order\"><Key><PropertyRef Name=\"Id\"/></Key><Property Name=\"Id\" Type=\"Edm.Int32\" Nullable=\"false\"/><Property Name=\"Placed\" Type=\"Edm.DateTimeOffset\"/></EntityType>" +
				"<EntityContainer Name=\"Container\"><EntitySet Name=\"Orders\" EntityType=\"Shop.Order\"/></EntityContainer>" +
				"</Schema></edmx:DataServices></edmx:Edmx>";
			V4.IEdmModel model;
			System.Collections.Generic.IEnumerable<V4.Validation.EdmError> errors;
			Assert.True(V4.Csdl.EdmxReader.TryParse(XmlReader.Create(new StringReader(edmx)), out model, out errors));

			var schema = new ODataIEdmModelReader(model).ReadColumns(new ODataTable { Name = "Orders" });

			Assert.Equal(DataTypes.DateTime, schema["Placed"].DataType);
		}
	}
}
