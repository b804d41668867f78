namespace Prinetia.Helpers;

[Flags]
public enum StringGroup
{
    Uppercase = 1,
    Numeric = 2,
}

public static class RandomUtils
{
    /// <summary>
    /// A string of the given length drawn from the characters of the chosen groups.
    /// </summary>
    public static string RandomString(int length, StringGroup groups)
    {
        var characters = (groups.HasFlag(StringGroup.Uppercase) ? "ABCDEFGHIJKLMNOPQRSTUVWXYZ" : string.Empty)
            + (groups.HasFlag(StringGroup.Numeric) ? "0123456789" : string.Empty);
        return new string(Random.Shared.GetItems<char>(characters, length));
    }
}
