/*
 * Gives names to the integer codes 0, 1 and 2.
 */
namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Enums;

public enum DlmsScheduleSwitch
{
    Primary = 0,
    Next = 1,
    ActivateNext = 2
}
