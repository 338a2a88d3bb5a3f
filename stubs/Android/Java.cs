// Stands in for the Java interop base types of Mono.Android (Java.Lang, Java.Interop, Java.Util.Concurrent).
namespace Java.Lang
{
    /// <summary>Base of the Android objects; here a plain managed object with no Java peer.</summary>
    public class Object
    {
    }
}

namespace Java.Interop
{
    public enum JniManagedPeerStates
    {
        None = 0,
        Activatable = 1,
        Replaceable = 2,
    }

    public struct JniObjectReference
    {
    }
}

namespace Java.Util.Concurrent
{
    // 004 imports this namespace without using a type from it.
    static class NamespaceMarker { }
}
