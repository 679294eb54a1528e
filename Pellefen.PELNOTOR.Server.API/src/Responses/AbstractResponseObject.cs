using System.Collections.ObjectModel;

namespace Pellefen.PELNOTOR.Server.API.Responses;

/// <summary>
/// This class defines the basis for responses in a universal format.
/// </summary>
/// <typeparam name="T">The class that derives from this class.</typeparam>
public abstract class AbstractResponseObject<T> where T : AbstractResponseObject<T>
{
    /// <summary>
    /// Extra named values added only through AddResponseInformation; keys must be unique per
    /// instance.
    /// </summary>
    private readonly Dictionary<string, object> _responseInformation = new();

    /// <summary>
    /// Gets the type for name of this response from some information from the implementing class.
    /// </summary>
    public string ResponseType { get; init; }

    /// <summary>
    /// Gets the API version of this response.
    /// </summary>
    public string ApiVersion { get; init; } = "1.1.0";

    /// <summary>
    /// Gets the timestamp of this response.
    /// </summary>
    public DateTime Timestamp { get; init; } = DateTime.Now;
    
    /// <summary>
    /// Initializes a new AbstractResponseObject.
    /// </summary>
    protected AbstractResponseObject()
    {
        // Uses the short type name, so for a generic subclass like "CollectionResponse`1" the
        // prefix is still "Collection".
        var typeName = typeof(T).Name;
        // Takes the text before the first "Response", e.g. "ValueResponse`1" gives "Value". T's
        // name must contain "Response" or IndexOf returns -1 and the range throws.
        ResponseType = typeName[..typeName.IndexOf("Response", StringComparison.Ordinal)];
    }

    /// <summary>
    /// Associates an object with the given property name in an additional dictionary in this instance.
    /// </summary>
    /// <param name="propertyName">The name for the object.</param>
    /// <param name="propertyValue">The object.</param>
    protected void AddResponseInformation(string propertyName, object propertyValue)
    {
        // Dictionary.Add throws on a duplicate name, so each name can be added once.
        _responseInformation.Add(propertyName, propertyValue);
    }

    /// <summary>
    /// Gets the additional dictionary of this instance.
    /// </summary>
    public ReadOnlyDictionary<string, object> ResponseInformation => new(_responseInformation);
}
