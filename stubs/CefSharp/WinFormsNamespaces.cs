// Stand-in for the CefSharp.WinForms.Internals and CefSharp.WinForms.Host namespaces, which the
// program imports but from which it calls nothing: each holds one empty type so the namespace exists.
namespace CefSharp.WinForms.Internals
{
    public static class ControlExtensions
    {
    }
}

namespace CefSharp.WinForms.Host
{
    public static class HostNamespace
    {
    }
}
