namespace Pellefen.PELNOTOR.Server.API.Responses;

/// <summary>
/// This class defines a response with a collection in its data container.
/// </summary>
/// <typeparam name="T">The type for the collection's items.</typeparam>
public class CollectionResponse<T> : AbstractResponseObject<CollectionResponse<T>>
{
    /// <summary>
    /// Gets the total size of the collection. 
    /// </summary>
    public int Total { get; }

    /// <summary>
    /// Gets the offset from the start for the collection.
    /// </summary>
    public int Offset { get; }

    /// <summary>
    /// Gets the collection data for this response.
    /// </summary>
    public List<T> Data { get; }

    /// <summary>
    /// Initializes a new CollectionResponse with total, offset and the collection.
    /// </summary>
    /// <param name="total">The total size of the collection.</param>
    /// <param name="offset">The offset on the collection's total size.</param>
    /// <param name="collection">The collection data to respond.</param>
    public CollectionResponse(int total, int offset, IEnumerable<T> collection)
    {
        // Total and Offset are stored as given, so the caller keeps them consistent with the page.
        Total = total;
        Offset = offset;
        // Copies the sequence into a new list, so a lazy query runs once here and later changes to
        // the source do not reach the response.
        Data = collection.ToList();
    }
}
