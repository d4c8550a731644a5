// Stand-in for the Unity engine: key codes, system languages and log types (numbered as the engine numbers them).
namespace UnityEngine
{
    public enum KeyCode { None = 0, Escape = 27, B = 98, C = 99, F = 102, V = 118, UpArrow = 273, DownArrow = 274, F3 = 284, F5 = 286, F6, F7, F8, F9, RightShift = 303, LeftShift = 304, LeftControl = 306 }
    public enum SystemLanguage
    {
        Arabic = 1, Czech = 7, Dutch = 9, English = 10, French = 14, German = 15, Hungarian = 18, Indonesian = 20, Italian = 21, Japanese = 22, Korean = 23,
        Polish = 27, Portuguese = 28, Romanian = 29, Russian = 30, Spanish = 34, Thai = 36, Turkish = 37, Ukrainian = 38, Vietnamese = 39, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42
    }
    public enum LogType { Error, Assert, Warning, Log, Exception }
}
namespace UnityEngine.Serialization { internal static class NamespaceAnchor { } }
