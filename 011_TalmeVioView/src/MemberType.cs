namespace TalmeVio.View
{
	/// <summary>
	/// The MEMBER_TYPE values a cube reports for a member (OLE DB for OLAP numbering).
	/// </summary>
	public enum MemberType
	{
		MDMEMBER_TYPE_UNKNOWN = 0,
		MDMEMBER_TYPE_REGULAR = 1,
		MDMEMBER_TYPE_ALL = 2,
		MDMEMBER_TYPE_MEASURE = 3,
		MDMEMBER_TYPE_FORMULA = 4
	}
}
