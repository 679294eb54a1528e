using Microsoft.Extensions.DependencyInjection;

namespace Pellefen.PELNOTOR.LorraVik.Executor
{
    /// <summary>
    /// Расширения для регистрации заданий Pellefen в контейнере зависимостей
    /// </summary>
    public static class DependencyRegistration
    {
        /// <summary>
        /// Добавляет в коллекцию сервисов задания Pellefen
        /// </summary>
        /// <param name="services">Коллекция сервисов для расширения</param>
        /// <returns>Обновленная коллекция сервисов с добавленными заданиями Pellefen</returns>
        public static IServiceCollection AddLorraVikExecutor(this IServiceCollection services)
        {
            // Scoped lifetime: one handler and one executor are created per scope, and the handler
            // gets the executor from that same scope.
            services.AddScoped<IConnectedDeviceHandler, ConnectedDeviceHandler>();
            services.AddScoped<ILorraViksExecutor, LorraViksExecutor>();
            return services;
        }
    }
}
