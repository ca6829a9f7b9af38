using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TalmeVio.ViewModel.BaseClasses
{
    /// <summary>
    /// A base view-model for any object that uses reflection into the object's public methods to get and set data.
    /// Follows the View, ViewModel, Model pattern. Base class holds an object in the Model and works reflectively 
    /// over its properties.
    /// </summary>
    public class ObjectPropertiesBaseViewModel : SerialisableObjectViewModelBase
    {
        /// <summary>
        /// Object wrapped by this view-model.
        /// </summary>
        protected object _instance;

        /// <summary>
        /// Wrapped object's type, cached for GetProperty and SetProperty.
        /// </summary>
        private Type _type;

        /// <summary>
        /// Dictionary of property names to values pending write to the object.
        /// </summary>
        private Dictionary<string, object> _newValues;

        /// <summary>
        /// Sets the instance to a provided editing object.
        /// </summary>
        /// <param name="ctx">DI container.</param>
        /// <param name="obj">Wrapped object.</param>
        public ObjectPropertiesBaseViewModel(ApplicationContext ctx, object obj) : base(ctx)
        {
            _instance = obj;
            // obj must not be null; its type is cached for the reflection calls below.
            _type = obj.GetType();
            _newValues = new Dictionary<string, object>();
        }

        /// <summary>
        /// Stores a pending value for a property of the wrapped object.
        /// </summary>
        /// <param name="value">Value to set</param>
        /// <param name="property">Property to set it on</param>
        /// <returns>True if the value was changed.</returns>
        protected bool SetValue(object value, [CallerMemberName] string property = "")
        {
            // Compares against the pending value if one exists, so setting back to the original
            // still leaves a pending entry.
            if (!Equals(GetValue(property), value))
            {
                _newValues[property] = value;
                OnPropertyChanged(property);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets a value out of the model object by property name.
        /// </summary>
        /// <param name="property">Property to get from.</param>
        /// <returns>Value of the property.</returns>
        protected T GetValue<T>([CallerMemberName] string property = "")
        {
            // The cast throws if the property's value is not a T, and a null value cannot become a
            // value type.
            return (T)GetValue(property);
        }

        /// <summary>
        /// Override to use custom code in place of direct access to the wrapped instance.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        protected virtual bool TryGetValue(string property, out object result)
        {
            result = null;
            return false;
        }

        /// <summary>
        /// Override to use custom code in place of direct access to the wrapped instance.
        /// </summary>
        /// <param name="property"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected virtual bool TrySetValue(string property, object value)
        {
            return false;
        }

        /// <summary>
        /// Checks if a property has been edited so controls to show and hide are handled correctly
        /// </summary>
        /// <param name="property">The property to check for editing</param>
        /// <returns>True is it has been edited</returns>
        public bool HasEdited(string property)
        {
            return _newValues.ContainsKey(property);
        }

        /// <summary>
        /// Gets a value out of the model object by property name.
        /// </summary>
        /// <param name="property">Property to get from.</param>
        /// <returns>Value of the property.</returns>
        private object GetValue(string property)
        {
            object result = null;
            // Check if there is a custom getter.
            if (TryGetValue(property, out result))
                return result;
            // Check if a new value exists in the pending updates.
            if (_newValues.ContainsKey(property))
                return _newValues[property];
            // Return the property value.
            return _type.GetProperty(property).GetValue(_instance);
        }

        /// <summary>
        /// Writes the values stored in this view model to the object
        /// </summary>
        public override void AcceptEdit()
        {
            foreach (var kvp in _newValues)
            {
                // A property the override does not handle falls back to a reflection write on the
                // instance.
                if (TrySetValue(kvp.Key, kvp.Value) == false)
                {
                    _type.GetProperty(kvp.Key).SetValue(_instance, kvp.Value);
                }
            }

            // This should be called after base.AcceptEdit () but this isn't a simple base class
            CloseView(true);
        }

        /// <summary>
        /// Discards pending updates.
        /// </summary>
        public override void CancelEdit()
        {
            // The base cancel runs only when an editing object was set; pending values are
            // discarded either way.
            if (EditingObject != null)
            {
                base.CancelEdit();
            }

            _newValues.Clear();
        }
    }
}
