// Stands in for AndHUD: 004 (ST25Requests.cs) imports the namespace without using a type from it.
namespace AndHUD
{
    static class NamespaceMarker { }
}
