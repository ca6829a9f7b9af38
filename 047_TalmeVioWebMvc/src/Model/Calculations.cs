
namespace TalmeVio.Web.Mvc.Model
{
	/// <summary>
	/// Represents a calculated member
	/// </summary>
	public class CalculatedMember : CalculationBase
	{

	}

	/// <summary>
	/// Represents a calculation
	/// </summary>
	public abstract class CalculationBase
	{
		/// <summary>
		/// Base for calculations; holds title, formula and format string, which all start as null.
		/// </summary>
		string m_Title;
		string m_Formula;
		string m_FormatString;

		/// <summary>
		/// Initialises a new instance of the <see cref="CalculationBase"/> class.
		/// </summary>
		public CalculationBase()
		{
			// Calls a virtual method from the constructor, so an override runs before the derived
			// constructor body.
			Init();
		}

		/// <summary>
		/// Called when initialising a new instance of the <see cref="CalculationBase"/> class.
		/// </summary>
		protected virtual void Init()
		{

		}

		/// <summary>
		/// Gets or sets the title.
		/// </summary>
		/// <value>
		/// The title.
		/// </value>
		public string Title
		{
			get
			{
				return m_Title;
			}
			set
			{
				m_Title = value;
			}
		}

		/// <summary>
		/// Gets or sets the formula.
		/// </summary>
		/// <value>
		/// The formula.
		/// </value>
		public string Formula
		{
			get
			{
				return m_Formula;
			}
			set
			{
				m_Formula = value;
			}
		}

		/// <summary>
		/// Gets or sets the format string.
		/// </summary>
		/// <value>
		/// The format string.
		/// </value>
		public string FormatString
		{
			get
			{
				return m_FormatString;
			}
			set
			{
				m_FormatString = value;
			}
		}
	}
}
