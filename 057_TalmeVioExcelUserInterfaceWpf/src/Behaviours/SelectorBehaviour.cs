using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace TalmeVio.Excel.UserInterface.Wpf.Behaviours
{
    /// <summary>
    /// Behaviour for the Selector class.  Common in WPF UI because you often want Mouse Up to denote the end of the gesture.
    /// The default for Selectors is for it to work on MouseDown, meaning that startup time is faster and its easier to steal focus
    /// with the gesture.  This behaviour lets you choose which behaviour is correct for each Selector.
    /// </summary>
    public static class SelectorBehaviour
    {
        /// <summary>
        /// Behaviours that can be set for Selectors for if they should select an item when the Up or Down mouse button is pressed.
        /// </summary>
        public enum SelectItemTimingType
        {
            /// <summary>
            /// Default behaviour on MouseDown, as per the WPF implementation.
            /// </summary>
            OnMouseDown,
            /// <summary>
            /// When the mouse button is released the item that was last over the left button down point is the one that is picked.
            /// </summary>
            OnMouseUp,
        }

        /// <summary>
        /// The property for setting the timing for when to pick the item in a <see cref="Selector"/>.
        /// </summary>
        public static readonly DependencyProperty SelectItemTimingProperty =
            DependencyProperty.RegisterAttached(
                "SelectItemTiming",
                typeof(SelectItemTimingType), typeof(SelectorBehaviour),
                new PropertyMetadata(SelectItemTimingType.OnMouseDown, HandleSelectItemTimingChange));

        /// <summary>
        /// Set the current behaviour for to be applied to when a <see cref="Selector"/> item should be applied.
        /// </summary>
        /// <param name="element">The element to set the behaviour on (has to be a Selector)</param>
        /// <param name="value">The behaviour type to use e.g. Mouse Up or Mouse Down</param>
        public static void SetSelectItemTiming(DependencyObject element, SelectItemTimingType value)
        {
            element.SetValue(SelectItemTimingProperty, value);
        }

        /// <summary>
        /// Find the current behaviour for when a <see cref="Selector"/> item should be applied.
        /// </summary>
        /// <param name="element">The element to get the behaviour from (has to be a Selector)</param>
        /// <returns>The current behaviour of the selector for when the mouse buttons are pressed</returns>
        public static SelectItemTimingType GetSelectItemTiming(DependencyObject element)
        {
            return (SelectItemTimingType)element.GetValue(SelectItemTimingProperty);
        }

        /// <summary>
        /// Elements that are not Selectors accept the value but get no handlers.
        /// </summary>
        private static void HandleSelectItemTimingChange(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is Selector Selector)
            {
                // Always unhook the events
                Selector.PreviewMouseDown -= HandleSelectPreviewMouseDown_SelectOnMouseUp;
                // Removed before adding so that setting the same value twice never hooks the
                // handlers twice.
                Selector.MouseUp -= HandleSelectMouseUp_SelectOnMouseUp;

                if (e.NewValue is SelectItemTimingType SelectItemTimingType)
                {
                    switch (SelectItemTimingType)
                    {
                        case SelectItemTimingType.OnMouseDown:
                            // Nothing to do, hooked events were removed
                            break;

                        case SelectItemTimingType.OnMouseUp:
                            //hook if needed
                            Selector.PreviewMouseDown += HandleSelectPreviewMouseDown_SelectOnMouseUp;
                            Selector.MouseUp += HandleSelectMouseUp_SelectOnMouseUp;
                            break;

                        default:
                            // Only the enum's two members are handled; any other value leaves the
                            // handlers removed.
                            Debug.Assert(false, "SelectItemTiming has been set to an unknown value");
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Marking left mouse-down as handled stops the Selector picking the item on press; the
        /// pick moves to mouse-up.
        /// </summary>
        private static void HandleSelectPreviewMouseDown_SelectOnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Do the elements we now have a mouse button down on actually have any parent (we should ignore the other
            // MouseButtonDowns that start outside the TreeView and then drag onto the TreeView, thereby firing the
            // MouseClick in the wrong context.
            var OriginalSourceFrameworkElement = e.OriginalSource as FrameworkElement;

            // Handled if this was the left button and the source has a parent
            e.Handled = e.ChangedButton == MouseButton.Left && OriginalSourceFrameworkElement?.Parent != null;
        }

        private static void HandleSelectMouseUp_SelectOnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var Selector = (Selector)sender;

            // Only the left button selects; other buttons leave the selection as it was.
            if (e.ChangedButton == MouseButton.Left)
            {
                // Try switching to TreeView item
                if (e.OriginalSource is Visual s)
                {
                    // Walks up from the element under the pointer to the container of the item it
                    // belongs to, or null outside any item.
                    var TreeViewItem = Selector.ContainerFromElement(s);

                    if (TreeViewItem != null)
                    {
                        var Op = Selector.ItemContainerGenerator.IndexFromContainer(TreeViewItem);
                        // Negative means the container is not generated by this Selector, for
                        // example one nested inside an item.
                        if (Op >= 0)
                        {
                            Selector.SelectedIndex = Op;
                        }
                    }
                }
            }
        }

    }
}
