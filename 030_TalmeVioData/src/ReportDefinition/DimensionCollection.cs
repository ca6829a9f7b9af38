namespace TalmeVio.Data.ReportDefinition
{
    /// <summary>
    /// Strongly typed collection of OlapDimension objects
    /// </summary>
    public class DimensionCollection : OlapObjectCollection<Dimension>
    {
        public DimensionCollection(string XmlNodeName) : base(XmlNodeName)
		{
		}

        public Axis Axis
        {
            get
            {
                return Parent as Axis;
            }
        }

        /// <summary>
        /// Moves all dimensions from this axis to the specified axis
        /// </summary>
        /// <param name="axis">Axis to move to.</param>
		public void MoveAll(Axes axis)
		{
			// Always moves the first item, because each Move takes it out of this collection; the
			// loop ends when the collection is empty.
			while (base.Count > 0)
			{
                this[0].Move(axis);
			}
		}
	}
}
