namespace TalmeVio.Data.Access
{
    using TalmeVio.Data.PivotDefinition;

    /// <summary>
    /// Utility interface for accessing defining interfaces with relational db's.
    /// </summary>
    public interface ICubeDefinitionChangeDataAccessor
    {
        #region Cube Methods

        /// <summary>
        /// Sends create command to Relational db
        /// </summary>
        /// <param name="Conn">Pivot Definition Connection</param>
        /// <param name="Cube">Cube to create</param>
        void CreateCube(Connection Conn, Cube Cube);

        /// <summary>
        /// Sends delete cube call to Relational db
        /// </summary>
        /// <param name="Conn">Pivot Definition Connection</param>
        /// <param name="deleteDimensions">Indication of whether to delete the Dimensions rows as well as Cubes table rows.</param>
        void DeleteCube(Connection Conn, bool deleteDimensions);

        #endregion Cube Methods

        #region Member Methods

        /// <summary>
        /// Called before CreateMember to check if the Rm_SCD table exists and return Unique Key and Name Column data.
        /// </summary>
        /// <param name="Conn">Pivot Definition Connection</param>
        /// <param name="LevelUniqueName">Unique name of the level being added</param>
        /// <returns>Information on whether the member can Create, and if so suggested column names for Id and Name to display to user.</returns>
        CreateMemberParameters GetCreateMemberParameters(Connection Conn, string LevelUniqueName);

        /// <summary>
        /// Adds member to target location and reloads cube member cache
        /// </summary>
        /// <param name="Conn">Pivot Definition Connection</param>
        /// <param name="Member">Member to be added</param>
        /// <param name="RelativeTo">Sibling to insert new Member relative to</param>
        /// <param name="InsertBefore">True to insert before, false to insert after</param>
        void CreateMember(Connection Conn, Member Member, string RelativeTo, bool InsertBefore);

        /// <summary>
        /// Adds member to target location and reloads cube member cache
        /// </summary>
        /// <param name="Conn">Pivot Definition Connection</param>
        /// <param name="Member">Member to be added</param>
        /// <param name="Parent">Unique name of the parent</param>
        /// <param name="Before">Unique name of node's existing parent (exact same value as Member_Parent_Unique_Name - if the api has MemberPrev set at this point).</param>
        void CreateMember(Connection Conn, Member Member, string Parent, string Before);

        /// <summary>
        /// Moves a member within the tree. Either to insert next to a certain member, or as a child of another member.
        /// If we need the duplicate tables to work as well as RM_SCD we can avoid having to pass every detail in and just pass the unique name. We can then check if this unique name exists in a duplicate member table
        /// for this table, if it does then pass that dup row to the moveScdDuplicate method. Otherwise, do the normal move call.
        /// </summary>
        /// <param name="Conn">Pivot Definition Connection</param>
        /// <param name="uniqueName">Unique name of member to be moved</param>
        /// <param name="RelativeTo">Unique name of sibling to move relative to</param>
        /// <param name="InsertBefore">True to insert before, false to insert after</param>
        /// <param name="KeepDuplicate">Instruction to keep a duplicated row (instead of move row)</param>
        void MoveMember(Connection Conn, string uniqueName, string RelativeTo, bool InsertBefore, bool KeepDuplicate);

        /// <summary>
        /// Moves a member within the tree. Either to insert next to a certain member, or as a child of another member.
        /// </summary>
        /// <param name="Conn">Pivot Definition Connection</param>
        /// <param name="uniqueName">Unique name of member to be moved</param>
        /// <param name="Parent">Unique name of the parent</param>
        /// <param name="Before">Unique name of node's existing parent (exact same value as Member_Parent_Unique_Name - if the api has MemberPrev set at this point).</param>
        /// <param name="KeepDuplicate">Instruction to keep a duplicated row (instead of move row)</param>
        void MoveMember(Connection Conn, string uniqueName, string Parent, string Before, bool KeepDuplicate);

        /// <summary>
        /// Deletes a member and any children and duplicates of it
        /// </summary>
        /// <param name="Conn">Pivot Definition Connection</param>
        /// <param name="Member">Unique name of the member to be deleted</param>
        void DeleteMember(Connection Conn, string Member);

        /// <summary>
        /// Method that reloads Member and SCD data, in order to detect and create any members that have been added but are not currently part of the cube.
        /// </summary>
        /// <param name="conn">Pivot Definition Connection</param>
        /// <param name="Member">Member structure to check for new nodes</param>
        /// <param name="idAttr">The last part of the unique name, that is used to identify that member in the unique name hierarchy.</param>
        void EnsureMembersExist(Connection conn, Member Member, string idAttr);

        #endregion Member Methods
    }
}
