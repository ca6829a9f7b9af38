/*
 * Edits an ISerialisableObject and keeps a snapshot of its Xml. The snapshot is taken when
 * EditingObject is set and again on AcceptEdit, which then closes the view with true.
 */
using System;
using System.Xml;
using TalmeVio.Xml.Serialization;

#nullable enable
namespace TalmeVio.ViewModel
{
  public class SerialisableObjectViewModelBase : ViewModelBase
  {
    internal static SerialisableObjectViewModelBase.DummyObject _dummyEditingObject = new SerialisableObjectViewModelBase.DummyObject();
    protected ISerialisableObject? _object;
    private string? _xml;

    public SerialisableObjectViewModelBase() {
    }

    public SerialisableObjectViewModelBase(ApplicationContext ctx) : base(ctx) {
    }

    public ISerialisableObject? EditingObject {
      get {
        return this._object;
      }
      set {
        if (this.EditingObject == value)
          return;
        this._object = value;
        this.BeginEdit();
        // A null name refreshes every binding on the view model.
        this.OnPropertyChanged((string?) null);
      }
    }

    public override void BeginEdit() {
      this.StoreXml();
    }

    private void StoreXml() {
      this._xml = this._object?.Xml;
    }

    public override void AcceptEdit() {
      // Accepting without an object throws instead of closing.
      if (this._object == null)
        throw new NullReferenceException("EditingObject");
      this.StoreXml();
      this.CloseView(new bool?(true));
    }

    /// <summary>
    /// Relies on OK still being the RelayCommand that the base constructor creates; the cast throws
    /// otherwise.
    /// </summary>
    public void SetOKCondition(Predicate<object?> predicate) {
      ((RelayCommand) this.OK).SetCanExecute(predicate);
    }

    internal static SerialisableObjectViewModelBase.DummyObject DummyEditingObject {
      get {
        return SerialisableObjectViewModelBase._dummyEditingObject;
      }
    }

    /// <summary>
    /// A placeholder object whose reads and writes do nothing, with one instance shared through
    /// DummyEditingObject.
    /// </summary>
    internal class DummyObject : SerialisableObject
    {
      public override void ReadXml(XmlReader reader) {
      }

      public override void WriteXml(XmlWriter writer) {
      }
    }
  }
}
