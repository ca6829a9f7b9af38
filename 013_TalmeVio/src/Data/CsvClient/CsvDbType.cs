/*
 * Names the value kinds a CSV parameter can declare: text, 32-bit integers, doubles, booleans and
 * date-times.
 */
using Microsoft.SqlServer.Management.SqlParser.Parser;
using Microsoft.SqlServer.Management.SqlParser.SqlCodeDom;
using System;
using System.Data.Common;
using System.Reflection.Emit;
using TalmeVio.Collections;

namespace TalmeVio.Data.CsvClient
{
	/// <summary>
	/// Incoming parameters
	/// </summary>
	public enum CsvDbType
	{
		String,
		Int32,
		Double,
		Boolean,
		DateTime,
	}
}
