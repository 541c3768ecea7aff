// Stand-in for UnityEngine namespaces the project only imports (a namespace exists only if it holds a type).
namespace UnityEngine.SceneManagement { internal static class Placeholder { } }
namespace UnityEngine.UI { internal static class Placeholder { } }
namespace UnityEngine.EventSystems { internal static class Placeholder { } }
namespace UnityEngine.SocialPlatforms { internal static class Placeholder { } }
