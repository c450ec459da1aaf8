/*
 * An empty marker attribute that may be placed only on modules.
 */
using System;

namespace SydeRio.NetcodePatcher
{
    [AttributeUsage(AttributeTargets.Module)]
    internal class NetcodePatchedAssemblyAttribute : Attribute
    {
    }
}
