/*
 * Base window for the Vue forms. Subclasses assign post-load callbacks through the protected
 * setters, and Escape closes the window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace TalmeVio.Excel.UserInterface.Vue.Forms
{
    /// <summary>
    /// Handles post-load behaviour
    /// </summary>
    public class VueWindow : Window
    {
        public Action PostLoad { get; protected set; }
        public Func<Task> PostLoadAsync { get; protected set; }

        public VueWindow()
        {

            // PreviewKeyDown tunnels down from the window, so Escape is seen here before a focused
            // child control handles it.
            this.PreviewKeyDown += HandleEsc;
        }

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                this.Close();
        }
    }
}
