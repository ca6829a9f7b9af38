/*
 * Turns Excel interop objects (alignment values, fonts, borders, fills, colours, text box shapes)
 * into strings and XML for publishing, rewrites workbook references inside formulas, and merges
 * the cells covered by the model's grids, tables, query generators and freestyle reports into one
 * Excel range. Every member is static and no state is shared between calls. A text box goes
 * through CreateTextBoxShape, which fills one CellFormat from addFont, addBorder, addInterior and
 * addAlignment, then imports that format's XML into the target document. Range gathering runs from
 * the GetAll methods through the per-object getters into AddRange and RectToRange, and joins the
 * pieces with Application.Union.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using TalmeVio.Model;
using static TalmeVio.Model.Borders;
using TalmeVio.Model.Freestyle;
using TalmeVio.Xml.Serialization;
using System.Xml;

namespace TalmeVio.Excel.Publication{
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

/// <summary>Common output Xml elements between spreadsheet and published version</summary>
[StandardModule()]
public sealed partial class XmlCommon {

	private const long EXCEL_COLOUR_TRANSPARENT_CONSTANT = -2L;
	public const string COLOUR_TRANSPARENT = "TRANSPARENT";
	/// <summary>
	/// Resolves a system colour index to an RGB value; only OleColorToLong calls it, for colours
	/// that have the high bit set.
	/// </summary>
	[DllImport("user32.dll", ExactSpelling=true, CharSet=CharSet.Ansi, SetLastError=true)]
	public static extern int GetSysColor(int nIndex);
	/// <summary>
	/// Only right and left are kept; every other value, including justify and general, gives
	/// "center".
	/// </summary>
	public static string HAlignToString(Excel.XlHAlign hAlign){
		string t=null;
		switch(hAlign) {
			case Excel.XlHAlign.xlHAlignRight:
				t="right";
				break;
			case Excel.XlHAlign.xlHAlignLeft:
				t="left";
				break;
			default:
				t="center";
				break;
		}
		return t;
	}
	/// <summary>
	/// Only top and bottom are kept; every other value gives "middle".
	/// </summary>
	public static string VAlignToString(Excel.XlVAlign vAlign){
		string t;
		switch(vAlign) {
			case Excel.XlVAlign.xlVAlignTop:
				t="top";
				break;
			case Excel.XlVAlign.xlVAlignBottom:
				t="bottom";
				break;
			default:
				t="middle";
				break;
		}
		return t;
	}
	/// <summary>
	/// Tries three reference forms in order and rewrites the first one found, replacing every
	/// occurrence. The searches ignore case but the replacements match case exactly. Example:
	/// "='Saved.xlsx'!A1" with Saved.xlsx and Pub.xlsx gives "='Pub.xlsx'!A1". If none of the three
	/// forms is present, the formula comes back unchanged.
	/// </summary>
	public static string FixFormulaBookName(string Formula,string SavedBookName,string PublishedBookName){
		string s;
		if (Strings.InStr(1,Formula,XmlCommon.EscapeBookName(SavedBookName) + "!",Microsoft.VisualBasic.CompareMethod.Text) > 0) {
			s = Strings.Replace(Formula,XmlCommon.EscapeBookName(SavedBookName) + "!",XmlCommon.EscapeBookName(PublishedBookName) + "!",1,-1,Microsoft.VisualBasic.CompareMethod.Binary);
		} else {
			// The bracketed form, as in [Saved.xlsx]Sheet1!A1, keeps its brackets and only the
			// name inside them changes.
			if (Strings.InStr(1,Formula,XmlCommon.BracketBookName(SavedBookName),Microsoft.VisualBasic.CompareMethod.Text) > 0) {
				//try real name
				s = Strings.Replace(Formula,XmlCommon.BracketBookName(SavedBookName),XmlCommon.BracketBookName(PublishedBookName),1,-1,Microsoft.VisualBasic.CompareMethod.Binary);
			} else {
				//try no quotes
				s = Strings.Replace(Formula,SavedBookName + "!", XmlCommon.EscapeBookName(PublishedBookName) + "!",1,-1,Microsoft.VisualBasic.CompareMethod.Binary);
			}
		}
		return s;
	}
	/// <summary>
	/// Any "!" means the formula already names a sheet, so only the book part is rewritten.
	/// Otherwise the quoted sheet is put in front without touching the book: "A1:B2" on sheet Data
	/// gives "'Data'!A1:B2".
	/// </summary>
	public static string FixFormulaBookNameWithSheetName(string Formula,string SavedBookName,string PublishedBookName,string sheetName){
		string s;
		if (Strings.InStr(1,Formula,"!",Microsoft.VisualBasic.CompareMethod.Binary) > 0) {
			s = XmlCommon.FixFormulaBookName(Formula,SavedBookName,PublishedBookName);
		} else {
			s = XmlCommon.EscapeSheetName(sheetName) + "!" + Formula;
		}
		return s;
	}
	public static string BracketBookName(string name){
		string s;
		s = "[" + name + "]";
		return s;
	}
	/// <summary>
	/// Apostrophes inside the name are doubled before the name is quoted, so Q1's.xlsx becomes
	/// 'Q1''s.xlsx'. EscapeSheetName follows the same rule.
	/// </summary>
	public static string EscapeBookName(string name){
		string s;
		s = "'" + Strings.Replace(name,"'","''",1,-1,Microsoft.VisualBasic.CompareMethod.Binary) + "'";
		return s;
	}
	public static string EscapeSheetName(string name){
		string s;
		s = "'" + Strings.Replace(name,"'","''",1,-1,Microsoft.VisualBasic.CompareMethod.Binary) + "'";
		return s;
	}
	/// <summary>
	/// Conversion.Str puts a leading space in front of non-negative numbers and always uses "." as
	/// the decimal point, so Trim is needed: 1.5 gives " 1.5", then "1.5". A value that Str cannot
	/// convert gives "0" instead of throwing. The numeric overloads below work the same way.
	/// </summary>
	public static string VariantToString(object v){
		string s;
		// The VB Err state is cleared before and after any failure, so callers that check Err
		// never see an error from this method.
		ProjectData.ClearProjectError();
		try {
			s = Strings.Trim(Conversion.Str(System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(v)));
		} catch (Exception ex){
			ProjectData.SetProjectError(ex);
			s = "0";
			ProjectData.ClearProjectError();
		}
		return s;
	}
	public static string DoubleToString(double d){
		string s;
		ProjectData.ClearProjectError();
		try {
			s = Strings.Trim(Conversion.Str(d));
		} catch (Exception ex){
			ProjectData.SetProjectError(ex);
			s = "0";
			ProjectData.ClearProjectError();
		}
		return s;
	}
	public static string SingleToString(float s){
		string s1;
		ProjectData.ClearProjectError();
		try {
			s1 = Strings.Trim(Conversion.Str(s));
		} catch (Exception ex){
			ProjectData.SetProjectError(ex);
			s1 = "0";
			ProjectData.ClearProjectError();
		}
		return s1;
	}
	public static string LongToString(long l){
		string s;
		ProjectData.ClearProjectError();
		try {
			s = Strings.Trim(Conversion.Str(l));
		} catch (Exception ex){
			ProjectData.SetProjectError(ex);
			s = "0";
			ProjectData.ClearProjectError();
		}
		return s;
	}
	public static string IntegerToString(int i){
		string s;
		ProjectData.ClearProjectError();
		try {
			s = Strings.Trim(Conversion.Str(i));
		} catch (Exception ex){
			ProjectData.SetProjectError(ex);
			s = "0";
			ProjectData.ClearProjectError();
		}
		return s;
	}
	public static string ByteToString(byte b){
		string s;
		ProjectData.ClearProjectError();
		try {
			s = Strings.Trim(Conversion.Str(b));
		} catch (Exception ex){
			ProjectData.SetProjectError(ex);
			s = "0";
			ProjectData.ClearProjectError();
		}
		return s;
	}
	public static string BooleanToString(bool b){
		string s;
		ProjectData.ClearProjectError();
		try {
			s = Conversions.ToString(Interaction.IIf(b, "True", "False"));
		} catch (Exception ex){
			ProjectData.SetProjectError(ex);
			s = "False";
			ProjectData.ClearProjectError();
		}
		return s;
	}
	/// <summary>
	/// Both msoTrue and msoCTrue count as true; false, mixed and every other state give "False".
	/// </summary>
	public static string BooleanToString(Office.MsoTriState b){
		string s;
		ProjectData.ClearProjectError();
		try {
			Office.MsoTriState msoTriState = b;
			if (msoTriState == Office.MsoTriState.msoTrue || msoTriState == Office.MsoTriState.msoCTrue) {
				s = "True";
				return s;
			}
			s = "False";
		} catch (Exception ex){
			ProjectData.SetProjectError(ex);
			s = "False";
			ProjectData.ClearProjectError();
		}
		return s;
	}
	/// <summary>
	/// A database null counts as null here, just as a null reference does.
	/// </summary>
	public static bool IsNull(object o){
		bool flag;
		if (o==null)
			flag=true;
		else{
			if (o==DBNull.Value) flag=true;
				else flag=false;
		}
		return flag;
	}
	/// <summary>
	/// Builds the textbox element. Its children come in this order: an optional formula, then text,
	/// the format element, the padding element, and finally associatedrange and print from
	/// AddShapeCommonAttributes. The shape's border and fill are read by late binding from its
	/// DrawingObject.
	/// </summary>
	public static XmlElement CreateTextBoxShape(Excel.Shape s,XmlDocument doc){
		XmlElement el0=doc.CreateElement("textbox");
		//Add font xml
		CellFormat cf=new CellFormat();
		addFont(s.TextFrame.Characters(Missing.Value,Missing.Value).Font,cf);
		addBorder((Excel.Border)NewLateBinding.LateGet(s.DrawingObject,null,"Border",new object[0],null,null,null),cf);
		addInterior((Excel.Interior)NewLateBinding.LateGet(s.DrawingObject,null,"Interior",new object[0],null,null,null),cf);
		addAlignment(s.TextFrame,cf);
		// Margins are rounded to whole numbers and passed in the order top, right, bottom, left.
		Padding p=new Padding((int)Math.Round(s.TextFrame.MarginTop),(int)Math.Round(s.TextFrame.MarginRight),(int)Math.Round(s.TextFrame.MarginBottom),(int)Math.Round(s.TextFrame.MarginLeft));
		XmlDocument temp=new XmlDocument();
		temp.LoadXml(cf.Xml);
		// Nodes parsed into the temporary document must be imported before they can be appended to
		// doc.
		XmlElement el=(XmlElement)doc.ImportNode(temp.DocumentElement,true);
		temp=new XmlDocument();
		temp.LoadXml(p.Xml);
		XmlElement el1=(XmlElement)doc.ImportNode(temp.DocumentElement,true);
		XmlElement el2=doc.CreateElement("text");
		el2.InnerText=FixInvalidAsciiCodes(s.TextFrame.Characters(Missing.Value,Missing.Value).Text);
		Excel.TextBox tb=(Excel.TextBox)s.OLEFormat.Object;
		// The formula is trimmed, and the element is written only when something remains.
		if (!string.IsNullOrEmpty(tb.Formula.Trim())){
			XmlElement el3=doc.CreateElement("formula");
			el3.InnerText=tb.Formula.Trim();
			el0.AppendChild(el3);
		}
		el0.AppendChild(el2);
		el0.AppendChild(el);
		el0.AppendChild(el1);
		//Set attributes
		el0.SetAttribute("name",s.Name);
		el0.SetAttribute("left",XmlCommon.SingleToString((float)s.Left));
		el0.SetAttribute("top",XmlCommon.SingleToString((float)s.Top));
		el0.SetAttribute("width",XmlCommon.SingleToString((float)s.Width));
		el0.SetAttribute("height",XmlCommon.SingleToString((float)s.Height));
		el0.SetAttribute("zindex",XmlCommon.IntegerToString(s.ZOrderPosition));
		AddShapeCommonAttributes(doc,el0,s);
		return el0;
	}
	/// <summary>
	/// Writes a shape's hyperlink on its node: the web address (linkaddress) and the place in the book (linkrange).
	/// </summary>
	public static void AddHyperlink(Excel.Shape shp, XmlElement item, XmlDocument doc){
		// The catch below swallows every failure, so a shape without a hyperlink leaves item
		// unchanged. An empty address or sub-address is not written either.
		dynamic link;
		try {
			// Reading Hyperlink throws when the shape has none.
			link=((dynamic)shp).Hyperlink;
		} catch {
			return;
		}
		string address=Convert.ToString(link.Address);
		string subAddress=Convert.ToString(link.SubAddress);
		if (!string.IsNullOrEmpty(address)) item.SetAttribute("linkaddress",address);
		if (!string.IsNullOrEmpty(subAddress)) item.SetAttribute("linkrange",subAddress);
	}
	/// <summary>
	/// Writes associatedrange first, then a print element. If PrintObject cannot be read, the shape
	/// is recorded as printable.
	/// </summary>
	public static void AddShapeCommonAttributes(XmlDocument doc, XmlElement shapeEl, Excel.Shape shp){
		AddShapeCommonAttributes(doc,shapeEl,shp.TopLeftCell,shp.BottomRightCell);
		bool printEnabled;
		try {
			printEnabled = Conversions.ToBoolean(NewLateBinding.LateGet(shp.DrawingObject,null,"PrintObject",new object[0],null,null,null));
		} catch (Exception ex){
			ProjectData.SetProjectError(ex);
			printEnabled=true;
			ProjectData.ClearProjectError();
		}
		XmlElement el = doc.CreateElement("print");
		el.InnerText=SerialisableObject.BoolToString(printEnabled);
		shapeEl.AppendChild(el);
	}
	/// <summary>
	/// The rectangle comes from the shape's top-left and bottom-right cells. Its four numbers are
	/// written in invariant culture so the XML does not depend on the user's locale.
	/// </summary>
	public static void AddShapeCommonAttributes(XmlDocument doc, XmlElement shapeEl, Excel.Range tl, Excel.Range br){
		Rectangle r=TalmeVio.Excel.Model.ShapeExtensions.GetAssociatedRectangle(tl,br);
		XmlElement assocEl=doc.CreateElement("associatedrange");
		assocEl.SetAttribute("l",r.Left.ToString(CultureInfo.InvariantCulture));
		assocEl.SetAttribute("t",r.Top.ToString(CultureInfo.InvariantCulture));
		assocEl.SetAttribute("w",r.Width.ToString(CultureInfo.InvariantCulture));
		assocEl.SetAttribute("h",r.Height.ToString(CultureInfo.InvariantCulture));
		shapeEl.AppendChild(assocEl);
	}
	/// <summary>
	/// Vertical tab characters in shape text become CR LF pairs.
	/// </summary>
	public static string FixInvalidAsciiCodes(string str){
		return str.Replace(((char)(11)).ToString(),"\r\n");
	}

	//Converters between TalmeVio Model and Excel
	//------------------------------------------
	//Border convertor
	public static void addBorder(Excel.Border bdr, CellFormat format){
		// An automatic border colour is written as black instead of the stored Color value.
		if (Operators.ConditionalCompareObjectEqual(bdr.ColorIndex, Excel.Constants.xlAutomatic, false))
			//automatic border colour
			format.Borders.Color= System.Drawing.Color.Black;
		else
			format.Borders.Color= CellFormat.FromOle(Conversions.ToInteger(bdr.Color));
		format.Borders.Style=ConvertLineStyle(Conversions.ToInteger(bdr.LineStyle));
		format.Borders.Weight=ConvertLineWeight(Conversions.ToInteger(bdr.Weight));
	}
	//Interior convertor
	public static void addInterior(Excel.Interior int0, CellFormat format){
		// A fill with no colour index becomes Color.Empty; any other fill keeps its OLE colour.
		if (Operators.ConditionalCompareObjectEqual(int0.ColorIndex, Excel.Constants.xlNone, false))
			//no background
			format.BackColor = System.Drawing.Color.Empty;
		else
			format.BackColorOle=Conversions.ToInteger(int0.Color);
	}
	//Converts between Excel line styles and TalmeVio line styles
	public static BorderStyles ConvertLineStyle(int i){
		// The checks run as a chain of ifs and none of the values repeat, so at most one matches.
		// A value not listed stays 0. Double lines map to Solid, dash-dot variants to Dashed, and
		// dash-dot-dot to Dotted.
		BorderStyles s=0;
		if (i==(int)Excel.Constants.xlAutomatic) s=BorderStyles.Solid;
		if (i==(int)Excel.XlLineStyle.xlLineStyleNone) s=BorderStyles.None;
		if (i==(int)Excel.XlLineStyle.xlContinuous) s=BorderStyles.Solid;
		if (i==(int)Excel.XlLineStyle.xlDot) s=BorderStyles.Dotted;
		if (i==(int)Excel.XlLineStyle.xlDash) s=BorderStyles.Dashed;
		if (i==(int)Excel.XlLineStyle.xlDashDot) s=BorderStyles.Dashed;
		if (i==(int)Excel.XlLineStyle.xlDashDotDot) s=BorderStyles.Dotted;
		if (i==(int)Excel.XlLineStyle.xlDouble) s=BorderStyles.Solid;
		if (i==(int)Excel.XlLineStyle.xlSlantDashDot) s=BorderStyles.Dashed;
		return s;
	}
	//Converts between Excel widths and TalmeVio widths
	public static BorderWeights ConvertLineWeight(int i){
		// An unlisted value stays 0; automatic weight counts as Thin.
		BorderWeights w=0;
		if (i==(int)Excel.Constants.xlAutomatic) w=BorderWeights.Thin;
		if (i==(int)Excel.XlBorderWeight.xlHairline) w=BorderWeights.Hairline;
		if (i==(int)Excel.XlBorderWeight.xlThin) w=BorderWeights.Thin;
		if (i==(int)Excel.XlBorderWeight.xlMedium) w=BorderWeights.Medium;
		if (i==(int)Excel.XlBorderWeight.xlThick) w=BorderWeights.Thick;
		return w;
	}
	public static int ConvertLineWeightToPx(int i){
		// Starts at 1 px, so hairline, thin and any unknown weight are 1 px; medium is 2 px and
		// thick is 3 px.
		int w=1;
		if (i==(int)Excel.XlBorderWeight.xlHairline) w=1;
		if (i==(int)Excel.XlBorderWeight.xlThin) w=1;
		if (i==(int)Excel.XlBorderWeight.xlMedium) w=2;
		if (i==(int)Excel.XlBorderWeight.xlThick) w=3;
		return w;
	}
	//Useful common functions
	public static Excel.Range GetAllGridRanges(Excel.Worksheet ws,Worksheet xl3ws,bool IncludeUserFormatted=true){
		// Returns null when no grid contributes cells; otherwise returns one union of the ranges
		// from every grid.
		Excel.Range r=null;
		foreach (Grid grd in xl3ws.Grids){
			Excel.Range GridRange=GetGridRanges(ws,grd,IncludeUserFormatted);
			if (!(GridRange==null)) {
				if (r==null){
					r=GridRange;
				} else {
					r=ws.Application.Union(r,GridRange);
				}
			}
		}
		return r;
	}
	public static Excel.Range GetGridRanges(Excel.Worksheet ws,Grid grd,bool IncludeUserFormatted=true){
		Excel.Range t=null;
		// A grid that leaves user formatting alone is skipped only when the caller excludes
		// user-formatted areas.
		if (IncludeUserFormatted | !grd.LeaveUserFormatting){
			List<Rectangle> rl1;
			List<Rectangle> rl2;
			List<Rectangle> rl3=null;
			List<Rectangle> rl4=null;
			List<Rectangle> rl5=null;
			List<Rectangle> rl6=null;
			List<Rectangle> rl7=null;
			List<Rectangle> rl8=null;
			List<Rectangle> rl9=null;
			List<Rectangle> rl10=null;
			Rectangle r;
			// The ten lists and the single rectangle are all merged. Null lists are skipped by the
			// list overload of AddRange, and a zero-sized rectangle is skipped by RectToRange.
			grd.GetGridAreas(out rl1,out rl2,out rl3,out rl4,out rl5,out rl6,out rl7,out rl8,out rl9,out rl10,out r);
			AddRange(ref t,ref ws,ref rl1);
			AddRange(ref t,ref ws,ref rl2);
			AddRange(ref t,ref ws,ref r);
			AddRange(ref t,ref ws,ref rl3);
			AddRange(ref t,ref ws,ref rl4);
			AddRange(ref t,ref ws,ref rl5);
			AddRange(ref t,ref ws,ref rl6);
			AddRange(ref t,ref ws,ref rl7);
			AddRange(ref t,ref ws,ref rl8);
			AddRange(ref t,ref ws,ref rl9);
			AddRange(ref t,ref ws,ref rl10);
		}
		return t;
	}
	public static Excel.Range GetAllTableRanges(Excel.Worksheet ws,Worksheet xl3ws,bool IncludeUserFormatted=true){
		Excel.Range t=GetAllObjectRanges<Table>(ws, xl3ws, IncludeUserFormatted, x => x.Tables, GetTableRanges);
		return t;
	}
	public static Excel.Range GetAllQueryGeneratorRanges(Excel.Worksheet ws,Worksheet xl3ws,bool IncludeUserFormatted=true){
		Excel.Range t=GetAllObjectRanges<QueryGenerator>(ws, xl3ws, IncludeUserFormatted, x => x.QueryGenerators, GetQueryGeneratorRanges);
		return t;
	}
	public static Excel.Range GetAllFreestyleReportRanges(Excel.Worksheet ws, Worksheet xl3ws, bool IncludeUserFormatted = true){
		Excel.Range t=GetAllObjectRanges<FreestyleReport>(ws, xl3ws, IncludeUserFormatted, x => x.FreestyleReports, GetFreestyleReportRanges);
		return t;
	}
	/// <summary>
	/// Generic form of the union loop: getObjs selects the model objects on the sheet, getRanges
	/// turns each one into a range, and objects that give null add nothing.
	/// </summary>
	public static Excel.Range GetAllObjectRanges<T>(Excel.Worksheet ws,Worksheet xl3ws,bool IncludeUserFormatted, Func<Worksheet, IEnumerable<T>> getObjs, Func<Excel.Worksheet, T, bool, Excel.Range> getRanges) where T:IEmbeddedObject{
		Excel.Range t=null;
		foreach (T obj in getObjs(xl3ws)){
			Excel.Range GridRange=getRanges(ws,obj, IncludeUserFormatted);
			if (!(GridRange==null)) {
				if (t==null){
					t=GridRange;
				} else {
					t=ws.Application.Union(t,GridRange);
				}
			}
		}
		return t;
	}
	public static Excel.Range GetTableRanges(Excel.Worksheet ws,Table tbl,bool IncludeUserFormatted=true){
		Excel.Range t=null;
		// Tables follow the same user-formatting rule as grids. The query generator and freestyle
		// getters below take the flag only to fit the getRanges delegate, and they ignore it.
		if (IncludeUserFormatted | !tbl.LeaveUserFormatting){
			foreach (Rectangle r in tbl.Areas){
				Rectangle rect=r;
				AddRange(ref t,ref ws,ref rect);
			}
		}
		return t;
	}
	public static Excel.Range GetQueryGeneratorRanges(Excel.Worksheet ws,QueryGenerator gen,bool IncludeUserFormatted=true){
		Excel.Range t=null;
		foreach (Rectangle r in gen.Areas){
			Rectangle rect=r;
			AddRange(ref t,ref ws,ref rect);
		}
		return t;
	}
	public static Excel.Range GetFreestyleReportRanges(Excel.Worksheet ws, FreestyleReport freeRep, bool IncludeUserFormatted=true){
		Excel.Range t=null;
		foreach (Rectangle r in freeRep.Areas){
			Rectangle rect=r;
			AddRange(ref t,ref ws,ref rect);
		}
		return t;
	}
	/// <summary>
	/// Builds up the union. The first non-null piece becomes the result, because Union is only
	/// called once two ranges exist.
	/// </summary>
	private static void AddRange(ref Excel.Range rng,ref Excel.Worksheet ws,ref Rectangle r){
		Excel.Range Range=RectToRange(ws,r);
		if (!(Range==null)){
			if (rng==null){
				rng=Range;
			}else{
				rng=ws.Application.Union(rng,Range);
			}
		}
	}
	private static void AddRange(ref Excel.Range rng,ref Excel.Worksheet ws,ref List<Rectangle> rl){
		//This overload for lists of Rectangles
		if (!(rl==null)){
			foreach (Rectangle r in rl){
				Rectangle rect=r;
				AddRange(ref rng,ref ws,ref rect);
			}
		}
	}
	private static Excel.Range RectToRange(Excel.Worksheet ws,Rectangle rect){
		Excel.Range t;
		// A rectangle with zero width or height has no cells, so it gives null.
		if ((rect.Width==0 | rect.Height==0)){
			t=null;
		}else{
			// Rectangle coordinates start at 0 and cells start at 1. Example: X=2, Y=0, W=3, H=4
			// runs from Cells[1,3] to Cells[4,5], which is C1:E4.
			t=ws.Range[ws.Cells[rect.Y+1,rect.X+1],ws.Cells[rect.Y+rect.Height,rect.X+rect.Width]];
		}
		return t;
	}
	public static void SetAttribute(XmlElement el,string name,string value){
		el.SetAttribute(name,value);
	}
	//Excel colours are OLE (BGR) values; the published XML holds them as #RRGGBB
	public static string toRGB(long color){
		// System colours are resolved first. Example: OLE 255 gives R=255, G=0, B=0, which is
		// "#FF0000".
		Color c=ColorTranslator.FromOle((int)OleColorToLong(color));
		return "#"+c.R.ToString("X2")+c.G.ToString("X2")+c.B.ToString("X2");
	}
	//Font convertor
	public static void addFont(Excel.Font fnt, CellFormat format){
		format.FontFamily=Conversions.ToString(fnt.Name);
		// Conversions.ToInteger rounds the point size to the nearest whole number, with halves
		// going to even, so 10.5 gives 10 and 11.5 gives 12.
		format.FontSize=Conversions.ToInteger(fnt.Size);
		format.Bold=Conversions.ToBoolean(fnt.Bold) ? CellFormat.DoFormatting.On : CellFormat.DoFormatting.Off;
		format.Italic=Conversions.ToBoolean(fnt.Italic) ? CellFormat.DoFormatting.On : CellFormat.DoFormatting.Off;
		// Every underline style other than none is written as plain underline on.
		format.Underline=Conversions.ToInteger(fnt.Underline)!=(int)Excel.XlUnderlineStyle.xlUnderlineStyleNone ? CellFormat.DoFormatting.On : CellFormat.DoFormatting.Off;
		format.ForeColorOle=Conversions.ToInteger(fnt.Color);
	}
	//Alignment convertor
	public static void addAlignment(dynamic tf, CellFormat format){
		switch((Excel.XlHAlign)Conversions.ToInteger(tf.HorizontalAlignment)){
			case Excel.XlHAlign.xlHAlignLeft: format.TextAlignment=CellFormat.HorizontalAlignments.Left; break;
			case Excel.XlHAlign.xlHAlignRight: format.TextAlignment=CellFormat.HorizontalAlignments.Right; break;
			case Excel.XlHAlign.xlHAlignCenter: format.TextAlignment=CellFormat.HorizontalAlignments.Center; break;
		}
		switch((Excel.XlVAlign)Conversions.ToInteger(tf.VerticalAlignment)){
			case Excel.XlVAlign.xlVAlignTop: format.VerticalAlignment=CellFormat.VerticalAlignments.Top; break;
			case Excel.XlVAlign.xlVAlignBottom: format.VerticalAlignment=CellFormat.VerticalAlignments.Bottom; break;
			case Excel.XlVAlign.xlVAlignCenter: format.VerticalAlignment=CellFormat.VerticalAlignments.Center; break;
		}
	}
	//The sheet part of an address such as 'My Sheet'!$A$1 or [Book.xlsx]Sheet1!A1; an address without a sheet gives ""
	public static string SheetNameFromAddress(string address){
		// Splitting at the last "!" keeps any earlier "!" as part of the sheet name. Example:
		// "'It''s'!$A$1" becomes It''s after the quotes are trimmed, then It's after the doubled
		// apostrophe is undone.
		int bang=address.LastIndexOf('!');
		if (bang<0) return "";
		string sheet=address.Substring(0,bang).Trim('\'');
		// With a book prefix, as in "'[Book.xlsx]My Sheet'!A1", only the text after "]" is kept,
		// which gives My Sheet.
		int book=sheet.LastIndexOf(']');
		return (book<0 ? sheet : sheet.Substring(book+1)).Replace("''","'");
	}
	//Whether a sheet is part of what is published: every sheet of a whole book, the chosen sheet, the sheet of the chosen
	//range (a range without a sheet is taken on every sheet), and always the sheets that viewports show
	public static bool PublishSheet(Excel.Worksheet ws,SelectionType selectionType,string selectionDetail,List<string> sheetsForViewports){
		// A sheet used by a viewport is published whatever the selection. The name checks here are
		// exact and case-sensitive.
		if (sheetsForViewports!=null && sheetsForViewports.Contains(ws.Name)) return true;
		switch(selectionType){
			case SelectionType.Worksheet:
				return ws.Name==selectionDetail;
			case SelectionType.Range:
				string sheet=SheetNameFromAddress(selectionDetail);
				return sheet.Length==0 || ws.Name==sheet;
			default:
				return true;
		}
	}
	public static long OleColorToLong(long color){
		long t;
		// A set high bit marks a system colour; its low byte is the index passed to GetSysColor.
		// Any other value is already a plain OLE colour and comes back unchanged.
		if ((color & -2147483648L)!=0){
			t=XmlCommon.GetSysColor((int)(color & (long)255));
		}
		else{
			t=color;
		}
		return t;
	}
}

}
