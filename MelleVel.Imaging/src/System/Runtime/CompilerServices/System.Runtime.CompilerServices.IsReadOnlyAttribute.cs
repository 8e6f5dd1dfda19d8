/*
 * Declares IsReadOnlyAttribute, an empty sealed internal attribute with default usage.
 */
using System;

namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : Attribute
    {
    }
}
