// Stand-in for the kOS namespaces that the addons import without using a type from them
// (kOS.Execution, kOS.Suffixes, kOS.Safe, kOS.Suffixed.PartModuleField):
// a namespace exists only when it holds a type, so each holds one small internal placeholder.
namespace kOS.Execution { internal static class Placeholder { } }
namespace kOS.Suffixes { internal static class Placeholder { } }
namespace kOS.Safe { internal static class Placeholder { } }
namespace kOS.Suffixed.PartModuleField { internal static class Placeholder { } }
