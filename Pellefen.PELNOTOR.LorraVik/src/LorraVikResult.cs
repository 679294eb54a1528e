/*
 * Carries the success flag and message of a device action, with factory methods that set both
 * together.
 */
namespace Pellefen.PELNOTOR.LorraVik
{
    public class LorraVikResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// The parameterless overload supplies a fixed Russian default message instead of leaving
        /// Message null.
        /// </summary>
        public static LorraVikResult Ok() => new LorraVikResult { Success = true, Message = "Выполнено" };
        public static LorraVikResult Ok(string message) => new LorraVikResult { Success = true, Message = message };
        /// <summary>
        /// Errors are signalled by Success being false, not by throwing.
        /// </summary>
        public static LorraVikResult Error(string message) => new LorraVikResult { Success = false, Message = message };
    }
}
