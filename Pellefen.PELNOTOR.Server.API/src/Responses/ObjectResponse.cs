namespace Pellefen.PELNOTOR.Server.API.Responses;

/// <summary>
/// This class defines a response with an object in its data container.
/// </summary>
/// <typeparam name="T">The type for the data object.</typeparam>
public class ObjectResponse<T> : AbstractResponseObject<ObjectResponse<T>>
{
    /// <summary>
    /// Gets the object data for this response.
    /// </summary>
    public T Data { get; }
    
    /// <summary>
    /// Initializes a new ObjectResponse with one object.
    /// </summary>
    /// <param name="data">The object data to respond.</param>
    public ObjectResponse(T data)
    {
        // Stored as given, so Data is null when the argument is null.
        Data = data;
    }
}
