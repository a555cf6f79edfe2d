using System;

namespace Zalvevel.Saber.ESI.Annotations
{
    /// <summary>
    /// Marks a type or member that is used without a caller in code (by name, from the host
    /// program or through reflection), so that it is not taken for unused.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}
