/*
 * A marker attribute with no members, allowed once on an assembly or type declaration and not
 * inherited.
 */
using System;

namespace Microsoft.CodeAnalysis;

[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct |
                AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate,
    AllowMultiple = false, Inherited = false)]
internal sealed class EmbeddedAttribute : Attribute {
}
