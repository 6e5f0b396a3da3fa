using FRStackWebApi;
using FRStackWebApi.UDP;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace FRStack.Tests;

/// <summary>
/// The service as Program builds it, on a free loopback port, with the given SVCConfig settings
/// ("UDPSettings=..."), connected through discovery to a fake radio.
/// </summary>
public sealed class ServiceHost : IDisposable
{
    public readonly FakeRadio Radio = new();
    public readonly IHost Host;
    public readonly string Url;

    public ServiceHost(params string[] settings)
    {
        string[] args = new[] { "--urls", "http://127.0.0.1:0", "--SVCConfig:UDPSettings=", "--SVCConfig:UDPMeterSettings=" }
            .Concat(settings.Select(s => "--SVCConfig:" + s)).ToArray();
        Host = Program.CreateHostBuilder(args).Build();
        Host.Start();
        Url = Get<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        Radio.Announce();
        Wait.Until(() => Get<UDPMeterService>().fradio?.Connected == true, "the service to connect the radio");
    }

    public T Get<T>() => Host.Services.GetRequiredService<T>();

    public void Dispose()
    {
        Host.StopAsync().Wait();
        Host.Dispose();
        Radio.Dispose();
    }
}
