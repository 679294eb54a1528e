namespace Pellefen.PELNOTOR.LorraVik.Executor
{
    /// <summary>
    /// Исключение, указывающее что требуемое устройство не найдено или не удалось его идентифицировать
    /// </summary>
    public class DeviceNotFoundException : Exception
    {
        /// <summary>
        /// Used both when no device answered and when every attempt failed.
        /// </summary>
        public DeviceNotFoundException() : base("Невозможно определить прибор")
        {
        }
    }
}
