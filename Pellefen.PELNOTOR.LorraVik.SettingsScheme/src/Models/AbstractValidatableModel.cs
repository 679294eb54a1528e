using System.ComponentModel.DataAnnotations;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Validation;

namespace Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;

public abstract class AbstractValidatableModel : ICommonSettings
{
    public virtual List<ValidationErrorMessage>? Validate()
    {
        var validationContext = new ValidationContext(this);
        var results = new List<ValidationResult>();

        // The return value is discarded because failures are read from results; passing true
        // checks every validation attribute, not only Required.
        _ = Validator.TryValidateObject(this, validationContext, results, true);

        var errors = new List<ValidationErrorMessage>();

        foreach (var result in results)
        {
            // A result with no member names adds no entry, and a result naming several members
            // adds one entry per member.
            foreach (string field in result.MemberNames)
            {
                errors.Add(new ValidationErrorMessage(field, result.ErrorMessage));
            }
        }

        return errors;
    }

    public bool IsValid(out List<ValidationErrorMessage>? errors)
    {
        errors = Validate();

        // An override that returns null makes this false, because null?.Count == 0 is false.
        return errors?.Count == 0;
    }
}
