/*
 * Web-side extension contracts built on the base TalmeVio.Extensions interfaces. Factories create
 * session and widget extensions; a widget extension lists widget type Guids and creates widgets,
 * which render as a control, an image or a JavaScript constructor string. The workbook evaluates
 * functions through IArguments and IValue, shows dialogs and reports their closing through
 * DialogClose.
 */
namespace TalmeVio.Web.Extensions
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Web.UI;
	using TalmeVio.Extensions;

	public class DialogCloseEventArgs : System.EventArgs
	{
		public DialogCloseEventArgs(string dialogName, string returnValue)
		{
			DialogName = dialogName;
			ReturnValue = returnValue;
		}

		public string DialogName { get; private set;  }

		public string ReturnValue { get; private set; }
	}

	namespace UI
	{
		public class Dialog
		{
			/// <summary>
			/// Leaves Name, Title and Control null, since their setters are private; only Size can
			/// be assigned afterwards.
			/// </summary>
			public Dialog() { }

			public Dialog(string name, string title, System.Web.UI.Control ctrl)
			{
				Name = name;
				Title = title;
				Control = ctrl;
			}

			public string Name { get; private set;  }
			public string Title { get; private set;  }
			public System.Web.UI.Control Control { get; private set;  }

			public Size Size { get; set;  }
		}
	}

	public interface IWidget : TalmeVio.Extensions.IWidget
	{
		Control Render(string id, Dictionary<string, string> parameters, Size size);

		Image RenderAsImage(string id, Dictionary<string, string> parameters, Size size);

		string GetJavascriptConstructor();
	}

	public interface IExtensionFactory : TalmeVio.Extensions.IExtensionFactory
	{
		/// <summary>
		/// The new modifier hides the base factory method, so callers of this interface get the web
		/// ISessionExtension type.
		/// </summary>
		new ISessionExtension CreateSessionExtension(ISession session);
	}

	public interface IWidgetExtensionFactory : IExtensionFactory
	{
		new IWidgetExtension CreateWidgetExtension();
	}

	public interface ISessionExtension
	{
		void SessionStart();
		void SessionEnd();
	}

	public interface IWidgetExtension
	{
		IEnumerable<Guid> GetWidgetTypes();
		IWidget CreateWidget(Guid guid);
	}

	public interface IWorkbook : TalmeVio.Extensions.IWorkbook
	{
		void Evaluate(string function, TalmeVio.Web.Extensions.Functions.IArguments arguments, TalmeVio.Web.Extensions.Functions.IValue result);

		void ShowDialog(TalmeVio.Extensions.IWorkbookExtension sender, UI.Dialog dialog);

		event EventHandler<DialogCloseEventArgs> DialogClose;
	}

	public interface IWorkbookExtension : TalmeVio.Extensions.IWorkbookExtension
	{
		IEnumerable<Functions.IFunction> CreateFunctions();
	}

	/// <summary>
	/// Session state is kept as string-keyed objects through the dictionary members.
	/// </summary>
	public interface ISession : IDictionary<string, object>
	{
		void SetImpersonation(string userName, string domain, string password);
		void SetImpersonation(string userIdentity);
	}
}
