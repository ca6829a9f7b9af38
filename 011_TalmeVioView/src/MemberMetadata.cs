/*
 * Holds a member's unique name, caption, child information, calculated flag and level. It is built
 * either from a schema rowset dictionary or from a MemberInfo, and a dictionary also converts to
 * it implicitly.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.Access;

namespace TalmeVio.View
{
	/// <summary>
	/// Used to hold minimal meta data about a member per cell
	/// </summary>
	public class MemberMetadata
	{
		private readonly string _uniqueName;
		public string UniqueName { get { return _uniqueName; } }
		private readonly string _caption;
		public string Caption { get { return _caption; } }
		private readonly int _childCount;
		public int ChildCount { get { return this._childCount; } }
		private readonly bool? _hasChildren;
		public bool? HasChildren { get { return this._hasChildren; } }
		private readonly bool? _isCalculated;
		public bool? IsCalculated { get { return _isCalculated; } }
		public int? LevelNumber { get; private set; }

		private string _expression;
		/// <summary>
		/// Calculated members expression
		/// </summary>
		public string Expression { get { return _expression; } }

		public Dictionary<string, string> Metadata { get; private set; }

		internal MemberMetadata(Dictionary<string, string> metadata)
		{
			Metadata = metadata;

			// A missing name or caption becomes an empty string rather than null.
			if (!metadata.TryGetValue("MEMBER_UNIQUE_NAME", out _uniqueName))
				_uniqueName = string.Empty;

			if (!metadata.TryGetValue("MEMBER_CAPTION", out _caption))
				_caption = string.Empty;

			string s;
			int val;
			// An absent or unparsable cardinality leaves the count at 0.
			if (metadata.TryGetValue("CHILDREN_CARDINALITY", out s) && int.TryParse(s, out val)) _childCount = val;

			// XL3_HAS_CHILDREN takes priority over cardinality. With neither present, HasChildren
			// stays null.
			if (metadata.TryGetValue("XL3_HAS_CHILDREN", out s))
				_hasChildren = DataEngine.SchemaStringToBool(s);
			else if (metadata.TryGetValue("CHILDREN_CARDINALITY", out s) && int.TryParse(s, out val))
				_hasChildren = val > 0;

			// True only when MEMBER_TYPE parses to the formula type; on this path the value is
			// never null.
			_isCalculated = metadata.TryGetValue("MEMBER_TYPE", out s) && int.TryParse(s, out val) && val == (int)MemberType.MDMEMBER_TYPE_FORMULA;

			if (metadata.TryGetValue("LEVEL_NUMBER", out s))
			{
				int levelNumber;
				if (int.TryParse(s, out levelNumber))
					LevelNumber = levelNumber;
				else LevelNumber = null;
			}

			// Expression stays null when the key is missing.
			metadata.TryGetValue("EXPRESSION", out _expression);
		}

		internal MemberMetadata(MemberInfo info, int levelcount)
			: this(info)
		{
			// Children are allowed only above the last level. With levelcount 3, level 1 may have
			// children and level 2 may not; a null level gives false.
			_hasChildren = LevelNumber < levelcount - 1 && LevelNumber != null && _childCount > 0;
		}

		public MemberMetadata(MemberInfo info, bool allowedChildren)
			: this(info)
		{
			this._hasChildren = allowedChildren && _childCount > 0;
		}

		private MemberMetadata(MemberInfo info)
		{
			_uniqueName = info.UniqueName;
			_caption = info.Caption;
			LevelNumber = info.LevelNumber;

			// MemberInfo supplies only a flag, so the count here is 1 or 0 rather than a real
			// cardinality. Metadata and Expression stay null on this path.
			_childCount = MemberDisplay.IsFlagSet(info.DisplayInfo, MemberDisplayInfo.HasChildren) ? 1 : 0;

			string s;
			int val;
			_isCalculated = info.Props != null && info.Props.TryGetValue("MEMBER_TYPE", out s) && int.TryParse(s, out val) && val == (int)MemberType.MDMEMBER_TYPE_FORMULA;
		}

		public static implicit operator MemberMetadata(Dictionary<string, string> metadata)
		{
			return new MemberMetadata(metadata);
		}

	}

}
