namespace TalmeVio.Data.Access
{
	/// <summary>
	/// Identifies the type of coordinate being interacted with.
	/// </summary>
	public enum CoordinateTypes
	{
		/// <summary>
		/// Represents a cube.
		/// </summary>
		Cube = 1,

		/// <summary>
		/// Represents a dimension.
		/// </summary>
		Dimension = 2,

		/// <summary>
		/// Represents a level.
		/// </summary>
		Level = 3,
		
		/// <summary>
		/// Represents a member.
		/// </summary>
		Member = 4,
		
		/// <summary>
		/// Represents a set.
		/// </summary>
		Set = 5,
		
		/// <summary>
		/// Represents a cell or point that lies in a Cube space.
		/// </summary>
		Cell = 6,
		
		/// <summary>
		/// Represents a hierarchy.
		/// </summary>
		Hierarchy = 7
	}
}
