// SKELETON of the WebView2 stand-in until the main-window issue lands.
namespace Microsoft.Web.WebView2.Core { internal static class Placeholder { } }
