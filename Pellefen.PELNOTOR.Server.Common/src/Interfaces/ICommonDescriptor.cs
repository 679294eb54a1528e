/*
 * Interfaces a plugin implements: a descriptor identified by TypeId, holding a settings object
 * that can validate itself.
 */
namespace Pellefen.PELNOTOR.Server.Common.Interfaces
{
    /// <summary>
    /// The out variance lets a descriptor of any concrete settings type be used as
    /// ICommonDescriptor&lt;ICommonSettings&gt;, which CreateCommon depends on.
    /// </summary>
    public interface ICommonDescriptor<out TSettings> where TSettings : ICommonSettings
    {
        Guid TypeId { get; }
        string Name { get; }
        TSettings Settings { get; }
        void SetSettings(ICommonSettings settings);
    }

    public interface ICommonSettings
    {
        List<Validation.ValidationErrorMessage> Validate();

        bool IsValid(out List<Validation.ValidationErrorMessage> errors);
    }
}
