/*
 * An ArgumentException that also carries the per-property validation errors; the list is stored as
 * passed, not copied.
 */
using Pellefen.PELNOTOR.Server.Common.Validation;

namespace Pellefen.PELNOTOR.Server.Common.Exceptions;

public class CustomValidationException : ArgumentException
{
    public CustomValidationException(string message, List<ValidationErrorMessage> errorMessages)
        : base(message)
    {
        ErrorMessages = errorMessages;
    }

    public List<ValidationErrorMessage> ErrorMessages { get; }
}
