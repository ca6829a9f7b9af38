/*
 * Turns metadata tokens into runtime type and field handles, resolving them against the first
 * module of the assembly that holds CodePrototypeInstance.
 */
using System;

namespace TalmeVio.Excel.Licensing.Instances
{
    internal class CodePrototypeInstance
    {
        internal static ModuleHandle _ModuleHandle;

        static CodePrototypeInstance()
        {
            // Runs once, before either getter is first used, so both getters share this handle.
            _ModuleHandle = typeof(CodePrototypeInstance).Assembly.GetModules()[0].ModuleHandle;
        }

        internal static RuntimeTypeHandle GetTypeHandle(int token)
        {
            return _ModuleHandle.GetRuntimeTypeHandleFromMetadataToken(token);
        }

        internal static RuntimeFieldHandle GetFieldHandle(int token)
        {
            return _ModuleHandle.GetRuntimeFieldHandleFromMetadataToken(token);
        }
    }
}
