/*
 * How a collector runs; SessionStore maps stored modes onto Local or Sentinel only.
 */
namespace Seldevel.Controller
{
    public enum CollectorMode
    {
        Local,
        Sentinel,
        Magneto,
    }
}
