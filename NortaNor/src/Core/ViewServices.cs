/*
 * Keeps the builder's service collection so pages can later be built by type. UseViewServices must
 * run before ResolvePage, which otherwise reads a null collection.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Hosting;
using Microsoft.Maui.Hosting;

namespace NortaNor.Core;

internal static class ViewServices
{
    static IServiceCollection Services;

    public static MauiAppBuilder UseViewServices(this MauiAppBuilder builder)
    {
        Services = builder.Services;
        return builder;
    }

    public static ContentPage ResolvePage<TService>(params object[] inputParameters)
    {
        // Uses the first registration of TService that has an implementation type and constructs
        // it directly with the given arguments; First throws if there is none.
        var page = System.Activator.CreateInstance(
            Services.
                Where(service => service.ServiceType == typeof(TService) &&
                    service.ImplementationType != null).
                Select(service => service.ImplementationType).
                First(),
            inputParameters) as ContentPage;
        return page;
    }
}
