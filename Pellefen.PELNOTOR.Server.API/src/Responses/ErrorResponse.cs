/*
 * Error response whose Data maps "Message" to the given messages and "Code" to the code.
 */
namespace Pellefen.PELNOTOR.Server.API.Responses;

public class ErrorResponse : AbstractResponseObject<ErrorResponse>
{
    public object Data { get; }
    
    public ErrorResponse(object messages, string? code = null)
    {
        // A null code is still added, as an entry with a null value.
        Data = new Dictionary<string, object>
        {
            { "Message", messages },
            { "Code", code! }
        };
    }
}
