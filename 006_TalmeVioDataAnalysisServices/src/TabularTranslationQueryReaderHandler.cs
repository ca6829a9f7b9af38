/*
 * A Cellset that, once reading finishes, replaces member captions with translated ones and then
 * replays the result into the handler it wraps. TranslateMembers gives the resolver the members on
 * an axis with their unique name, caption and level name, and gets back an index and a new caption
 * for each member to change.
 */
using TalmeVio.Data.Access;
using TalmeVio.Data.Alias;

namespace TalmeVio.Data.AnalysisServices
{
    class TabularTranslationQueryReaderHandler : Cellset
    {
        DataAccessorBase _de;
        Connection _conn;
        IConnectionAliasCollection _aliases;
        Access.QueryReaderHandler _originalHandler;

        public TabularTranslationQueryReaderHandler(DataAccessorBase de, Connection conn, IConnectionAliasCollection aliases, Access.QueryReaderHandler originalHandler)
        {
            _de = de;
            _conn = conn;
            _aliases = aliases;
            _originalHandler = originalHandler;
        }

        public override void OnEnd()
        {
            // Translation must finish before ReadAll, so the wrapped handler receives the updated
            // captions.
            TranslateMembers();
            base.ReadAll(_originalHandler);
        }

        private void TranslateMembers()
        {
            var resolver = new TabularTranslationResolver(_de, _conn, _aliases);
            var updater = new CellsetBuilder(this);
            resolver.TranslateMembers(updater.MemberInfos, 
                mem => mem.Axis > -1,
                mem => (mem.UniqueName, mem.Caption, mem.LevelName),
                (idx, cap) => {
                    // The member is rebuilt with every field copied from the existing one except
                    // the caption.
                    var memToUpdate = updater.MemberInfos[idx];
                    updater.UpdateMember(idx, new Cellset.MemberInfo(memToUpdate.Axis, memToUpdate.DimensionIndex,
                           memToUpdate.UniqueName, cap, memToUpdate.LevelName, memToUpdate.LevelNumber,
                           memToUpdate.DisplayInfo, memToUpdate.Properties));
                });


        }
    }
}
