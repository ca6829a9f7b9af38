/*
 * Holds one autocomplete entry: its type, text, description and a key-to-value table parsed from a
 * parameter string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeVio.Excel.UserInterface.Controls
{
	public class AutoCompleteItem
	{
		private string	m_strValue;
		private AutoCompleteItemType	m_oType;
		private Dictionary<string, string>	m_oParameters;
		private string	m_strDescription;

		public string Value
		{
			get { return m_strValue; }
			set { m_strValue = value; }
		}

		public AutoCompleteItemType Type
		{
			get { return m_oType; }
			set { m_oType = value; }
		}

		public Dictionary<string, string> Parameters
		{
			get { return m_oParameters; }
			set { m_oParameters = value; }
		}

		public string Description
		{
			get { return m_strDescription; }
			set { m_strDescription = value; }
		}

		public AutoCompleteItem(AutoCompleteItemType oType, string strValue, string strParameters, string strDescription)
		{
			m_oType = oType;
			m_strValue = strValue;
			m_strDescription = strDescription;

			m_oParameters = new Dictionary<string,string>();

			// Each line of strParameters is split on tabs into a key and a value. Lines without a
			// tab are skipped, parts after the second are ignored, and a repeated key makes Add
			// throw. For example a\t1\nb\t2 gives a→1 and b→2, and an empty string gives an empty
			// table.
			string[]	strParts = strParameters.Split('\n');
			foreach (string strPart in strParts)
			{
				string[] strEach = strPart.Split('\t');
				if (strEach.Count() > 1)
				{
					m_oParameters.Add(strEach[0], strEach[1]);
				}
			}


		}
	}
}
