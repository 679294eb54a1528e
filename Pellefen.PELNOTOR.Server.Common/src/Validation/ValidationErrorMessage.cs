/*
 * A mutable pair of a property name and the validation message reported for it.
 */
namespace Pellefen.PELNOTOR.Server.Common.Validation;

public class ValidationErrorMessage
{
    public ValidationErrorMessage(string propertyName, string message)
    {
        PropertyName = propertyName;
        Message = message;
    }

    public string PropertyName { get; set; }
    public string Message { get; set; }
}
