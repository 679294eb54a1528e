/*
 * Writes the block name to "tariff-names" as the 16-byte code-page-1251 field from
 * DlmsStringConverterHelper, so longer names are cut and shorter ones zero-padded.
 */
using Pellefen.Device.Drivers;
using Pellefen.Device.Specification.Elements.Parameters;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Helpers;
using Pellefen.PELNOTOR.Server.Services.Devices.Extensions;
using Pellefen.PELNOTOR.Server.Services.Devices.Models;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Stages;

public class WriteTariffNameStage
{
    private string _name;

    public WriteTariffNameStage(string name)
    {
        _name = name;
    }

    public async Task Execute(ConnectedDevice device)
    {
        // A null name throws from the encoder here, not in the constructor.
        byte[] payload = DlmsStringConverterHelper.ConvertToBytes(_name);
        
        ParameterSpecification spec = device.Specification.GetRequiredParameter("tariff-names");

        await ParameterAccessFactory
            .GetParameterAccess(device.ParameterAccessConfig, spec)
            .AsByteArray()
            .WriteAsync(payload);
    }
}
