/*
 * Keeps a ListView's selected item visible. Each selection change queues a dispatcher call that
 * refreshes the layout and scrolls the current selection into view; detaching removes the handler.
 */
using System;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace TalmeVio.Excel.UserInterface.Wpf.Behaviours
{
    public class ScrollIntoViewForListView : Behavior<ListView>
    {

        protected override void OnAttached()
        {
            base.OnAttached();
            base.AssociatedObject.SelectionChanged += AssociatedObject_SelectionChanged;
        }

        void AssociatedObject_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListView ListView)
            {
                if (ListView.SelectedItem != null)
                {
                    //The dispatch is required because the selection is not immediately observed.
                    ListView.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Layout is refreshed first so the item containers exist before
                        // ScrollIntoView looks for them.
                        ListView.UpdateLayout();
                        // Checked again because the selection can be cleared between queuing and
                        // running this call.
                        if (ListView.SelectedItem != null)
                        {
                            ListView.ScrollIntoView(ListView.SelectedItem);
                        }
                    }));
                }
            }
        }

        protected override void OnDetaching()
        {
            base.OnDetaching();
            base.AssociatedObject.SelectionChanged -=
                new SelectionChangedEventHandler(AssociatedObject_SelectionChanged);
        }
    }
}
