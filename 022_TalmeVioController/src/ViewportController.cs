using System;

using TalmeVio.Controller;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
    /// <summary>
    /// Controller for Viewport
    /// </summary>
    public class ViewportController
    {
        /// <summary>
        /// The method executes every time when user create new viewport by copying existing one
        /// </summary>
        /// <param name="oWB">Workbook</param>
        /// <param name="oNewViewport">viewport</param>
        public static void UpdateNewDuplicatedViewport(Workbook oWB, Viewport oNewViewport)
        {
            // A fresh id keeps the copy from sharing identity with its source viewport.
            oNewViewport.Guid = System.Guid.NewGuid();// set another guid for teh viewport
        }
    }
}
