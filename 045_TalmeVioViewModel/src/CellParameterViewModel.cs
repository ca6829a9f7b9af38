using System;
using TalmeVio.Model;
using TalmeVio.ViewModel.BaseClasses;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel
{
	/// <summary>
	/// ViewModel for the <seealso cref="CellParameter"/>
	/// </summary>
	public class CellParameterViewModel : ObjectPropertiesBaseViewModel
	{
        /// <summary>
        /// Fixed link to the help page for this panel.
        /// </summary>
        public override string HelpUrl => "https://help.vendor.example/web-parameters-a8750645-b5df-42ff-9b4c-7a608e006def";

        /// <summary>
        /// The name of the <seealso cref="CellParameter"/>
        /// </summary>
		public string Name
		{
			get { return GetValue<string>(); }

			set { SetValue(value); }
		}

		/// <summary>
		/// The <see cref="Range">range</see> the named range represents - really helps the User figure out the underlying nature of the <see cref="CellParameter"/>
		/// </summary>
		public Model.Range Range
		{
			get { return GetValue<Model.Range>(); }

			set { SetValue(value); }
		}

		/// <summary>
		/// Each property below is read and written through the base class value store by its own
		/// property name.
		/// </summary>
		public bool IsNamedRange
		{
			get { return GetValue<bool>(); }

			set { SetValue(value); }
		}

		public string HierarchyUniqueName
		{
			get { return GetValue<string>(); }

			set { SetValue(value); }
		}

		public int ConnectionId
		{
			get { return GetValue<int>(); }

			set { SetValue(value); }
		}

		/// <summary>
		/// Initiallse a new instance of <see cref="CellParameterViewModel"/>
		/// </summary>
		/// <param name="ctx">The <see cref="ApplicationContext">system context</see></param>
		/// <param name="model">The <see cref="CellParameter">model</see></param>
		public CellParameterViewModel(ApplicationContext ctx, CellParameter model)
			: base(ctx, model)
		{
			// The model is also passed to the base constructor; it is assigned here as the editing
			// object as well.
			EditingObject = model;
		}
	}
}
