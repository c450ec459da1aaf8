/*
 * Marker attribute allowed only on modules; it carries no data.
 */
namespace BrataVex.NetcodePatcher;

[System.AttributeUsage(System.AttributeTargets.Module)]
internal class NetcodePatchedAssemblyAttribute : System.Attribute
{
}
