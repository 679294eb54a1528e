/*
 * Provides a service-registration hook that adds no services to the collection. It forces
 * SettingsSerializer's type initializer to run at registration time rather than on first use, then
 * returns the same collection so calls can be chained.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.Models;
using Pellefen.PELNOTOR.LorraVik.SettingsScheme.SerializeAttributes;
using Pellefen.PELNOTOR.Server.Common.Interfaces;
using Pellefen.PELNOTOR.Server.Common.Validation;

namespace Pellefen.PELNOTOR.LorraVik.SettingsScheme;

public static class LorraVikSettingsServiceCollectionExtensions
{
    public static IServiceCollection AddLorraVikSettings(this IServiceCollection services)
    {
        RuntimeHelpers.RunClassConstructor(typeof(SettingsSerializer).TypeHandle);

        return services;
    }
}
