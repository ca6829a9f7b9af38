/*
 * Packs UI items into WinForms DataObjects, and decides for drag sources and drop targets whether
 * a dragged item's kind is allowed. Single items are stored under the full name of IControl, while
 * the array helpers store under the name of T[]. Both checks read back only the IControl format,
 * so they return false for objects built by the array helpers.
 */
using System.Linq;
using System.Windows.Forms;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.View;
using TalmeVio.View.Tabular;

namespace TalmeVio.Excel.UserInterface.Controls.Tabular
{
    internal static class UIDragDropHelper
    {
        /// <summary>
        /// Passes null on when the item is not an IControl, while the generic overload below casts
        /// and throws InvalidCastException instead.
        /// </summary>
        internal static DataObject CreateDataObject( ItemDragEventArgs e )
        {
            return CreateDataObject( e.Item as IControl );
        }

        internal static DataObject CreateDataObject<T>( ItemDragEventArgs e ) where T : IControl
        {
            return CreateDataObjectImpl<T>( ( T ) e.Item );
        }

        internal static DataObject CreateDataObjectArray( System.Collections.IEnumerable objs )
        {
            return CreateDataObjectArray<IControl>( objs );
        }

        internal static DataObject CreateDataObjectArray<T>( System.Collections.IEnumerable objs )
        {
            // OfType silently drops elements that are not T, so a list of three with one non-T
            // element yields an array of two.
            return CreateDataObjectImpl<T[]>( objs.OfType<T>().ToArray() );
        }

        internal static DataObject CreateDataObject( IControl o )
        {
            return CreateDataObjectImpl<IControl>( o );
        }

        static DataObject CreateDataObjectImpl<T>( object o )
        {
            // The format name is typeof(T).ToString(). When T is IControl, this matches the format
            // that GetDataPresent(typeof(IControl)) looks for, but a concrete T stores under its
            // own name and will not match.
            return new DataObject( typeof( T ).ToString(), ( T ) o );
        }

        internal static bool IsDragAllowed( this ITabularDragSource src, DataObject dobj )
        {
            // A null data object is simply not allowed.
            if ( dobj != null )
            {
                if ( dobj.GetDataPresent( typeof ( IControl ) ) )
                {
                    var obj = dobj.GetData( typeof( IControl ) );

                    // Any single allowed kind is enough. An object that is both a column
                    // aggregation and a metric passes only through the metric flag, so
                    // AllowDragColumnAggregation alone does not allow it.
                    if ( ( src.AllowDragTable && obj is ITable ) ||
                        ( src.AllowDragTableColumn && obj is ITableColumn ) ||
                        ( src.AllowDragMeasureGroup && obj is IMeasureGroup ) ||
                        ( src.AllowDragMeasure && obj is IMeasure ) ||
                        ( src.AllowDragMetric && obj is IMetric ) ||
                        ( src.AllowDragColumnAggregation && obj is IColumnAggregation && !( obj is IMetric ) ) ||
                        ( src.AllowDragMember && obj is IMember ) ||
                        ( src.AllowDragHierarchy && obj is IHierarchy ) ||
                        ( src.AllowDragLevel && obj is ILevel ) ||
                        ( src.AllowDragKpi && obj is IKpi ) ||
                        ( src.AllowDragKpiPart && obj is IKpiPart ) )
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Use this overload when the caller only needs the yes or no answer.
        /// </summary>
        internal static bool IsDropAllowed( this ITabularDropTarget tgt, DragEventArgs e)
        {
            IControl ctrl;
            return IsDropAllowed(tgt, e, out ctrl);
        }

        /// <summary>
        /// On true, ctrl holds the dragged control. On every false path it is null.
        /// </summary>
        internal static bool IsDropAllowed( this ITabularDropTarget tgt, DragEventArgs e, out IControl ctrl )
        {
            // Unlike IsDragAllowed, e.Data is read without a null check.
            if ( e.Data.GetDataPresent( typeof( IControl ) ) )
            {
                ctrl = ( IControl ) e.Data.GetData( typeof( IControl ) );

                if ( tgt.AllowDropTable && ctrl is ITable )
                {
                    return true;
                }

                if ( tgt.AllowDropTableColumn && ctrl is ITableColumn )
                {
                    return true;
                }

                if ( tgt.AllowDropMeasureGroup && ctrl is IMeasureGroup )
                {
                    return true;
                }

                if ( tgt.AllowDropMeasure && ctrl is IMeasure )
                {
                    return true;
                }

                if ( tgt.AllowDropMetric && ctrl is IMetric )
                {
                    return true;
                }

                // As in IsDragAllowed, metrics are excluded here so only AllowDropMetric governs
                // them.
                if ( tgt.AllowDropColumnAggregation && ctrl is IColumnAggregation && !( ctrl is IMetric ) )
                {
                    return true;
                }

                if ( tgt.AllowDropMember && ctrl is IMember )
                {
                    return true;
                }

                if ( tgt.AllowDropHierarchy && ctrl is IHierarchy )
                {
                    return true;
                }

                if ( tgt.AllowDropLevel && ctrl is ILevel )
                {
                    return true;
                }

                if ( tgt.AllowDropKpi && ctrl is IKpi )
                {
                    return true;
                }

                if ( tgt.AllowDropKpiPart && ctrl is IKpiPart )
                {
                    return true;
                }
            }

            ctrl = null;
            return false;
        }
    }
}
