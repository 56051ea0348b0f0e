using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Sydara.Tests;

// MAUI's app builder (UseMauiApp) edits static handler mappers: tests that build the MauiApp share
// this collection so that xunit runs them one at a time.
[Collection("MauiApp")]
public class StartupTests
{
    /// <summary>
    /// The app's own start (MauiProgram.CreateMauiApp) registers, for one web view scope, every
    /// service that a routable component of the three assemblies injects.
    /// </summary>
    [Fact]
    public void MauiProgram_resolves_every_service_that_routable_components_inject()
    {
        using var app = Sydara.Maui.MauiProgram.CreateMauiApp();
        using var scope = app.Services.CreateScope();
        // As the web view does when its page attaches: the scope's NavigationManager gets the app's origin.
        var navigation = scope.ServiceProvider.GetRequiredService<NavigationManager>();
        typeof(NavigationManager).GetMethod("Initialize", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(navigation, ["https://0.0.0.1/", "https://0.0.0.1/"]);

        var assemblies = new[]
        {
            typeof(Sydara.Initialize.AppDatabase).Assembly,
            typeof(Sydara.Components.BlazorRoutes).Assembly,
            typeof(Sydara.Maui.MauiProgram).Assembly,
        };
        var routable = assemblies
            .SelectMany(a => a.GetTypes())
            .Where(t => !t.IsAbstract && typeof(IComponent).IsAssignableFrom(t) && t.IsDefined(typeof(RouteAttribute), false))
            .ToList();
        Assert.NotEmpty(routable);

        var failures = new List<string>();
        foreach (var component in routable)
        {
            for (var type = component; type is not null; type = type.BaseType)
            {
                foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var inject = property.GetCustomAttribute<InjectAttribute>();
                    if (inject is null)
                    {
                        continue;
                    }

                    try
                    {
                        var service = inject.Key is null
                            ? scope.ServiceProvider.GetService(property.PropertyType)
                            : ((IKeyedServiceProvider)scope.ServiceProvider).GetKeyedService(property.PropertyType, inject.Key);
                        if (service is null)
                        {
                            failures.Add($"{component.FullName}.{property.Name}: no service {property.PropertyType}");
                        }
                    }
                    catch (Exception ex)
                    {
                        failures.Add($"{component.FullName}.{property.Name}: {property.PropertyType}: {ex.GetBaseException().Message}");
                    }
                }
            }
        }

        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures.Distinct()));
    }
}
