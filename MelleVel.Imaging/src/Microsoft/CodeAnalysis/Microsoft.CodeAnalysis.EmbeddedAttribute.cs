/*
 * Declares EmbeddedAttribute, an empty sealed internal attribute in Microsoft.CodeAnalysis.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
    }
}
