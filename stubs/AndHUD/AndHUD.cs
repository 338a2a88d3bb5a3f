// Stands in for AndHUD: 004 (ST25.2.cs) imports the namespace without using a type from it.
namespace AndHUD
{
    static class NamespaceMarker { }
}
