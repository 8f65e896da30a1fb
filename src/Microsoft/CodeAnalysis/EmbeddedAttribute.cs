namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// Indicates that a type has been synthesized by Roslyn.
    /// </summary>
    internal sealed class EmbeddedAttribute : global::System.Attribute
    {
    }
}
