namespace Pellefen.PELNOTOR.Server.API.Responses;

/// <summary>
/// This class defines a response with some kind of value.
/// </summary>
public class ValueResponse<T> : AbstractResponseObject<ValueResponse<T>>
{
    /// <summary>
    /// Gets the value data for this response.
    /// </summary>
    public T Data { get; }
    
    /// <summary>
    /// Initializes a new ValueResponse with one value.
    /// </summary>
    /// <param name="value">The value data to respond.</param>
    public ValueResponse(T value)
    {
        Data = value;
        // With a null value the stored type name is null; otherwise it is the runtime type, e.g.
        // "Int32" for an int.
        AddResponseInformation("ValueType", value?.GetType().Name);
    }
}
