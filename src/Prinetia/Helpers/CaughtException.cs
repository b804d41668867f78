namespace Prinetia.Helpers;

/// <summary>
/// An expected failure that keeps its own code beside the message.
/// </summary>
public class CaughtException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
