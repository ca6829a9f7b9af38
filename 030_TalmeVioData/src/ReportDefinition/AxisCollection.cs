using System.ComponentModel;

namespace TalmeVio.Data.ReportDefinition
{
  /// <summary>
  /// Report axes, one per Axes value. The constructor creates all nine, so a lookup by ID finds
  /// each of them.
  /// </summary>
  public class AxisCollection : ReportObjectCollection<Axis>
  {
    public AxisCollection()
      : base("axes")
    {
      Add(new Axis(Axes.Filters));
      Add(new Axis(Axes.Columns));
      Add(new Axis(Axes.Rows));
      Add(new Axis(Axes.Pages));
      Add(new Axis(Axes.Unused));
      Add(new Axis(Axes.User));
      Add(new Axis(Axes.Sections));
      Add(new Axis(Axes.Chapters));
      Add(new Axis(Axes.Axis5));
    }

    /// <summary>
    /// This property is used to obtain the axis for a ReportAxis enumeration, but not Unused
    /// </summary>
    public Axis this[Axes ID]
    {
      get
      {
        foreach (Axis axis in this)
        {
          if (axis.ID == ID)
          {
            return axis;
          }
        }
        return null;
      }
    }

    public Report Report
    {
      get
      {
        return Parent as Report;
      }
    }

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      // Read may drop axes, for example when a file omits Unused, so the missing ones are
      // recreated afterwards.
      base.ReadXml(reader);
      CheckAxesPopulated();
    }

    public void CheckAxesPopulated()
    {
      CheckAxisPopulated(Axes.Filters);
      CheckAxisPopulated(Axes.Columns);
      CheckAxisPopulated(Axes.Rows);
      CheckAxisPopulated(Axes.Pages);
      CheckAxisPopulated(Axes.Unused);
      CheckAxisPopulated(Axes.User);
      CheckAxisPopulated(Axes.Sections);
      CheckAxisPopulated(Axes.Chapters);
      CheckAxisPopulated(Axes.Axis5);
    }

    /// <summary>
    /// Adds a new empty axis only when no axis has that ID, so IDs stay unique.
    /// </summary>
    private void CheckAxisPopulated(Axes axis)
    {
      if (this[axis] == null)
      {
        Axis newAxis = new Axis(axis);
        Add(newAxis);
      }
    }

    protected void CancelWriteAxisHandler(object axis, CancelEventArgs cea)
    {
      // Handler that stops the Unused axis from being written.
      Axes id = ((Axis)axis).ID;
      // if the axis is unused don't write it
      cea.Cancel = id == Axes.Unused;
    }

    /// <summary>
    /// Swaps the report items of the index Axes.  Does not swap where the axis is referenced.
    /// </summary>
    /// <param name="axis1">First Axis that was selected.</param>
    /// <param name="axis2">axis to swap with.</param>
    public void Swap(Axes axis1, Axes axis2)
    {
      // Both axes are assumed present. A missing ID gives -1, and indexing then throws.
      int pos1 = FindIndex(a => { return a.ID == axis1; });
      int pos2 = FindIndex(a => { return a.ID == axis2; });

      Axis i1 = this[pos1];
      Axis i2 = this[pos2];

      // Only the IDs and list positions are swapped. Each axis keeps its own contents.
      i1.ID = axis2;
      i2.ID = axis1;

      this[pos1] = i2;
      this[pos2] = i1;
    }
  }
}
