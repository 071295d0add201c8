namespace MonoMac.AppKit { internal static class NamespaceMarker { } }
namespace MonoMac.CoreAnimation { internal static class NamespaceMarker { } }
namespace MonoMac.CoreGraphics { internal static class NamespaceMarker { } }
namespace MonoMac.Foundation { internal static class NamespaceMarker { } }
namespace MonoMac.ObjCRuntime { internal static class NamespaceMarker { } }
namespace MonoMac.WebKit { internal static class NamespaceMarker { } }
