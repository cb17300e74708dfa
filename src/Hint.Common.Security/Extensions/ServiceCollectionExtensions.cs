/*
 * Wires up token protection: Data Protection keys live in a folder under the user's roaming
 * application data, and the protector and session store that rely on them are registered as
 * singletons.
 */
using Hint.Common.Security.Protection;
using Hint.Common.Security.Session;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using System.Runtime.InteropServices;

namespace Hint.Common.Security.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddSecurityServices(this IServiceCollection services)
    {
        var keysDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppDataLayout.BrandFolderName,
            "dp_keys");

        Directory.CreateDirectory(keysDir);

        // The key folder and application name must stay stable, or tokens protected earlier cannot
        // be unprotected; on Windows DPAPI also encrypts the key files at rest.
        var builder = services
            .AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(keysDir))
            .SetApplicationName(AppDataLayout.BrandFolderName);

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            builder.ProtectKeysWithDpapi();
        }

        services.AddSingleton<ISecretProtector, DataProtectionSecretProtector>();
        services.AddSingleton<ISessionStore, ProtectedFileSessionStore>();

        return services;
    }
}
