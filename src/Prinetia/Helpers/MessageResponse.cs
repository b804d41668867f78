/*
 * A response body that carries one message, empty by default.
 */
namespace Prinetia.Helpers;

public class MessageResponse
{
    public string Message { get; set; } = string.Empty;
}
