/*
 * Declares a form that raises a Loaded event and exposes PostLoad and PostLoadAsync callbacks.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace TalmeVio.ViewModel.Forms
{
	public interface IVueForm : IForm
	{
		event RoutedEventHandler Loaded;

		Action PostLoad { get; }
		Func<Task> PostLoadAsync { get; }
	}
}
