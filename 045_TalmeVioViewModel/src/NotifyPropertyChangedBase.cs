/*
 * Base for change notification. It raises PropertyChanged with a name taken from the calling
 * member, from a string, or from a lambda that reads the property. CompareAndUpdate sets a backing
 * field and notifies only when the value really changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

#nullable enable
namespace TalmeVio.ViewModel
{
  public class NotifyPropertyChangedBase : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler? PropertyChanged;

    internal virtual void OnPropertyChanged([CallerMemberName] string? property = "") {
      PropertyChangedEventHandler? propertyChanged = this.PropertyChanged;
      if (propertyChanged == null)
        return;
      propertyChanged((object) this, new PropertyChangedEventArgs(property));
    }

    /// <summary>
    /// Raises the change of the property that the expression reads, e.g. () => Caption.
    /// </summary>
    internal void OnPropertyChanged<T>(System.Linq.Expressions.Expression<System.Func<T>> property) {
      // The lambda body must be a plain member access, because any other body makes the cast throw
      // InvalidCastException.
      this.OnPropertyChanged(((System.Linq.Expressions.MemberExpression) property.Body).Member.Name);
    }

    internal bool CompareAndUpdate<T>(ref T backingField, T value, [CallerMemberName] string property = "") {
      // Uses the default equality for T, so reference types compare through their Equals. When the
      // value is unchanged, the method returns false and raises nothing.
      if (EqualityComparer<T>.Default.Equals(backingField, value))
        return false;
      backingField = value;
      this.OnPropertyChanged(property);
      return true;
    }

    /// <summary>
    /// As above, naming the property by the expression that reads it, e.g. () => Caption.
    /// </summary>
    internal bool CompareAndUpdate<T>(ref T backingField, T value, System.Linq.Expressions.Expression<System.Func<T>> property) {
      return this.CompareAndUpdate(ref backingField, value, ((System.Linq.Expressions.MemberExpression) property.Body).Member.Name);
    }
  }
}
