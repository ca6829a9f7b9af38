
/*
 * Lets a response type expose the error it carries through one property.
 */
namespace TalmeVio.Data.TM1
{
	internal interface IResponse
	{
		ErrorResponse Error { get; }
	}
}
