namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// RefSafetyRulesAttribute  indicates what version of the C# 
    /// safe-ref-rules were used when emitting the IL for a module.
    /// </summary>
    [AttributeUsage(System.AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : System.Attribute
    {
        /// <summary>
        /// Version refer to the version of the language semantics for 
        /// span-safety checking used when compiling a module.
        /// </summary>
        public readonly int Version;
        /// <summary>
        /// The compiler emits this on the module with the language's ref-safety rules version, so
        /// consumers know which span-safety semantics apply.
        /// </summary>
        public RefSafetyRulesAttribute(int version)
        {
            Version = version;
        }
    }
}
