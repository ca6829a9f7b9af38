// Stand-in for Microsoft.Xaml.Behaviors.Behavior<T>: a behaviour attached to one WPF element, built on Freezable
// like the real one; Attach/Detach call OnAttached/OnDetaching.
using System;
using System.Windows;

namespace Microsoft.Xaml.Behaviors
{
	public abstract class Behavior<T> : Freezable where T : DependencyObject
	{
		public T AssociatedObject { get; private set; }

		public void Attach(DependencyObject dependencyObject)
		{
			if (dependencyObject == AssociatedObject)
				return;
			if (AssociatedObject != null)
				throw new InvalidOperationException("The behaviour is already attached to another element.");
			AssociatedObject = (T)dependencyObject;
			OnAttached();
		}

		public void Detach()
		{
			OnDetaching();
			AssociatedObject = null;
		}

		protected virtual void OnAttached() { }
		protected virtual void OnDetaching() { }

		protected override Freezable CreateInstanceCore() { return (Freezable)Activator.CreateInstance(GetType()); }
	}
}
