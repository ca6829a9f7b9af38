/*
 * Presents an exception for display. Message gives the top message or an override, Detail gives
 * the stack traces, and a command copies both to the clipboard. SetException raises a change for
 * all properties, so bindings reread these texts, which are rebuilt on each read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

using TalmeVio.Resources;

namespace TalmeVio.ViewModel
{
	public class ExceptionViewModel : ViewModelBase
	{
		private Exception _ex;

		private string _messageOverride;

		public ICommand CopyToClipboard { get; set; }

		/// <summary>
		/// Leaves CopyToClipboard null; only the context constructor creates the command.
		/// </summary>
		public ExceptionViewModel()
		{
		}

		public ExceptionViewModel(ApplicationContext ctx)
			: base(ctx)
		{
			CopyToClipboard = new RelayCommand(delegate
			{
				OnCopyToClipboard();
			});
		}

		private void OnCopyToClipboard()
		{
			Clipboard.Clear();
			Clipboard.SetText(Message + "\n" + Detail);
		}

		public void SetException(Exception ex)
		{
			_ex = ex;
			OnPropertyChanged(null);
		}

		public void SetMessageOverride(string messageOverride)
		{
			// Raises no change notification, so call it before SetException for bindings to pick
			// it up.
			_messageOverride = messageOverride;
		}

		public string Message
		{
			get
			{
				if (_messageOverride != null)
				{
					return _messageOverride;
				}

				return BuildMessage(_ex, 0, false);
			}
		}

		public string Source => _ex.Source;

		private bool TryGetExceptions(Exception ex, out IEnumerable<Exception> exceptions)
		{
			exceptions = null;
			// A null LoaderExceptions array makes this return false, so the exception is then
			// treated as a single one.
			if (ex is AggregateException aggregateException)
			{
				exceptions = aggregateException.InnerExceptions;
			}
			else if (ex is ReflectionTypeLoadException reflectionTypeLoadException)
			{
				exceptions = reflectionTypeLoadException.LoaderExceptions?.Where((Exception e) => e != null);
			}

			return exceptions != null;
		}

		private string GetMessage(Exception ex)
		{
			if (ex is HttpRequestExceptionWithDetails httpRequestExceptionWithDetails)
			{
				return httpRequestExceptionWithDetails.Message + System.Environment.NewLine + httpRequestExceptionWithDetails.StatusCode.ToString() + " - " + httpRequestExceptionWithDetails.Content;
			}

			return ex.Message;
		}

		private string BuildMessage(Exception ex, int nlevel, bool recurse)
		{
			if (ex == null)
			{
				return "";
			}

			if (TryGetExceptions(ex, out var exceptions))
			{
				// For example, an AggregateException with two inner exceptions gives its own
				// message, then each child on its own line indented one more space. Message passes
				// recurse false, so InnerException chains are skipped but aggregate children are
				// still listed.
				return new string(' ', nlevel) + GetMessage(ex) + "\n" + string.Join(System.Environment.NewLine, exceptions.Select((Exception innerEx) => BuildMessage(innerEx, nlevel + 1, recurse)));
			}

			return (new string(' ', nlevel) + GetMessage(ex)) + (recurse ? (System.Environment.NewLine + BuildMessage(ex.InnerException, nlevel + 1, recurse)) : "");
		}

		private string BuildStackTrace(Exception ex)
		{
			if (ex == null)
			{
				return "";
			}

			if (TryGetExceptions(ex, out var exceptions))
			{
				return string.Join(System.Environment.NewLine, exceptions.Select((Exception innerEx) => BuildStackTrace(innerEx))) + "\n" + ex.StackTrace;
			}

			// Inner traces come first, so the text reads from the innermost exception outwards.
			return BuildStackTrace(ex.InnerException) + "\n" + GetMessage(ex) + "\n" + ex.StackTrace;
		}

		public string Detail => BuildStackTrace(_ex);

		public string MessageAndDetail => Message + "\n" + Detail;
	}
}
