/*
 * Adds a required numeric device password shown with the Password control to validatable settings.
 */
using System.ComponentModel.DataAnnotations;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Types;
using Pellefen.PELNOTOR.Server.Common.Validation;

namespace Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;

public abstract class SettingsWithPassword : AbstractValidatableModel
{
    [UiProperty(ControlBehavior = ControlBehavior.Password)]
    [Range(0, 99999999, ErrorMessage = "Длина пароля прибора ограничена 8 символами")]
    public int? DevicePassword { get; set; }

    public override List<ValidationErrorMessage>? Validate()
    {
        // A null result from the base is replaced by an empty list, so errors can always be added.
        List<ValidationErrorMessage> errors = base.Validate() ?? [];

        // Reports a missing value, which the Range check above lets through.
        if (!DevicePassword.HasValue)
        {
            errors.Add(new ValidationErrorMessage(nameof(DevicePassword), "Поле не может быть пустым"));
        }

        return errors;
    }
}
