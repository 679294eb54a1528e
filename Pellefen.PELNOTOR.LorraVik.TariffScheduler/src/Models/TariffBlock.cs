/*
 * Holds one tariff block to write: its kind decides whether TariffScheduleTask sends ActivateNext
 * after writing it, and its lists feed the week, season and day stages.
 */
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.DlmsModels;
using Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Enums;

namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Models;

public sealed class TariffBlock
{
    public TariffBlockKind Kind { get; set; }

    public string Name { get; set; } = string.Empty;

    public List<DlmsTariffWeeks> Weeks { get; set; } = new();

    public List<DlmsTariffSeason> Seasons { get; set; } = new();

    public List<DlmsProfileDay> ProfileDays { get; set; } = new();
}
