/*
 * Records whether a hierarchy is parent-child or an attribute hierarchy; one that is neither
 * counts as a user hierarchy.
 */
namespace TalmeVio.Data.Access
{
	public struct HierOrigin
	{
		private bool _isParentChild;
		private bool _isAttribute;

		public HierOrigin(bool isParentChild, bool isAttribute)
		{
			_isParentChild = isParentChild;
			_isAttribute = isAttribute;
		}

		public bool IsParentChild
        {
			get {
                return _isParentChild;
            }
		}

		public bool IsAttributeHierarchy {
			get {
                return _isAttribute;
            }
		}

		/// <summary>
		/// True only when both flags are false, so a default HierOrigin reports a user hierarchy.
		/// </summary>
		public bool IsUser
        {
			get {
                return (!IsParentChild && !IsAttributeHierarchy);
            }
		}
	}
}
