/// <summary>
/// The values below are hidden from readers of the original code. They are declared so that the
/// code that uses them compiles; every read refuses at run time, so that code cannot work.
/// </summary>
internal static class Codes
{
    public static int afke(int index) => throw HiddenValue.Refuse(nameof(Codes), index);
}

internal static class ResourceStrings
{
    public static string afjy(int index) => throw HiddenValue.Refuse(nameof(ResourceStrings), index);
}

internal static class SettingsLoader
{
    public static void zmu(SecureSettings settings) => throw HiddenValue.Refuse(nameof(SettingsLoader), nameof(zmu));
}

internal static class ced
{
    public static string znj => throw HiddenValue.Refuse(nameof(ced), nameof(znj));
    public static string znk => throw HiddenValue.Refuse(nameof(ced), nameof(znk));
}

internal static class StringOperations
{
    public static string GetEncryptionKeyNotSet() => throw HiddenValue.Refuse(nameof(StringOperations), nameof(GetEncryptionKeyNotSet));
}

/// <summary>
/// Its members are hidden values too.
/// </summary>
internal enum SettingKind
{
}

internal static class HiddenValue
{
    public static NotSupportedException Refuse(string holder, object which) =>
        new($"{holder}.{which} is a hidden value of the original code and is not available in this build.");
}
