/*
 * Declares an internal enum of three named constants, numbered 0, 1 and 2 in declaration order.
 */
namespace TalmeVio.Serialization {

    /// <summary>
    /// Inserting or reordering members shifts these implicit numeric values.
    /// </summary>
    internal enum FirstWeekOfYear
    {
        [System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        Inbuilt,
        [System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        ExternalAssembly,
        [System.Reflection.Obfuscation(Exclude = true, StripAfterObfuscation = false)]
        HDD
    }
}
