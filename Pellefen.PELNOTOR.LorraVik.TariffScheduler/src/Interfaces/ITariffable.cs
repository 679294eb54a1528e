/*
 * Implemented by the Dlms models, each turning itself into payload bytes.
 */
namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Interfaces;

public interface ITariffable
{
    byte[] ToPayloadArray();
}
