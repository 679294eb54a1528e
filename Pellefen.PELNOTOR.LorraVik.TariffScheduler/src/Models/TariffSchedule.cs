/*
 * Parsed schedule: special days, blocks written in list order, and an optional date written last.
 */
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.DlmsModels;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Models;

public class TariffSchedule
{
    public DlmsTariffDate? DateNext { get; set; }
    public List<DlmsSpecialDay> SpecialDays { get; set; } = new();
    public List<TariffBlock> Blocks { get; set; } = new();
}
