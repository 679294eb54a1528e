/*
 * Marks a block as Primary (0) or Next (1); the parser sets its last block to Next.
 */
namespace Pellefen.PELNOTOR.LorraVik.TariffScheduler.Data.Enums;

public enum TariffBlockKind
{
    Primary = 0,
    Next = 1
}
