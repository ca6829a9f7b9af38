namespace TalmeVio.Extensions
{
	using System.Xml;

	/// <summary>
	/// The workbook extension interface. Extensions that work at a workbook 
	/// level must return an implementation of this interface to the UI 
	/// extension interface
	/// </summary>
	public interface IWorkbookExtension
	{
		/// <summary>
		/// The application invokes this method immediately 
		/// after the workbook has been loaded
		/// </summary>
		/// <param name="workbook">The workbook.</param>
		void Initialise(IWorkbook workbook);

		/// <summary>
		/// The application invokes this method when the 
		/// workbook is being loaded in order to allow the 
		/// extension to load its state from an XML stream
		/// </summary>
		/// <param name="reader">An XML reader over the workbook's XML data</param>
		void ReadXml(XmlReader reader);

		/// <summary>
		/// The application invokes this method when the
		/// workbook is being saved in order to allow the
		/// extension to save its state to an XML stream
		/// </summary>
		/// <param name="writer">An XML writer over the workbook's data stream</param>
		void WriteXml(XmlWriter writer);
	}
}
