/*
 * Read-only lookup of a worksheet's slicers by position or by name.
 */
namespace TalmeVio.Extensions
{
	public interface ISlicerCollection
	{
		int Count{ get;}
		ISlicer this[ int Index ] { get; }
		ISlicer this[ string Name ] { get; }
	}
}
