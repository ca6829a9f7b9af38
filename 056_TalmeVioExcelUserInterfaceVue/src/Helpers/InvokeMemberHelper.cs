using System.Reflection;

namespace TalmeVio.Excel.UserInterface.Vue.Helpers
{
    /// <summary>
    /// Calls members of the script objects (COM IDispatch) that the browser page hands over, such as callbacks.
    /// </summary>
    public static class InvokeMemberHelper
    {
        /// <summary>
        /// Invokes the named method of the object, or its default member (a script function is called this way)
        /// when the name is null.
        /// </summary>
        public static object InvokeDispMethod(object source, string methodName, object[] args)
        {
            return source.GetType().InvokeMember(methodName ?? "[DISPID=0]", BindingFlags.InvokeMethod, null, source, args);
        }
    }
}
