/*
 * Declares an asynchronous action run against a connected device that reports its outcome as a
 * result object.
 */
using System.Threading.Tasks;
using Pellefen.PELNOTOR.LorraVik;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.Interfaces
{
    /// <summary>
    /// The out modifier makes TSettings covariant, so an implementation with derived settings can
    /// be used where base settings are expected.
    /// </summary>
    public interface ILorraVik<out TSettings> : ICommonDescriptor<TSettings> where TSettings : ICommonSettings
    {
        Task<LorraVikResult> Execute(ConnectedDevice device);
    }
}
