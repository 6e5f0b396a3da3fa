/*
 * Checks that the service hands the fake radio to the meter service and answers a plain,
 * non-web-socket GET on /meters with 400.
 */
using System.Net;
using FRStackWebApi.UDP;

namespace FRStack.Tests;

[Collection("radio")]
public class StartupTests
{
    [Fact]
    public async Task ServiceStartsConnectsRadioAndAnswersPlainMetersRequest()
    {
        using var service = new ServiceHost();
        Assert.Equal(service.Radio.Serial, service.Get<UDPMeterService>().fradio.Serial);

        using var http = new HttpClient();
        HttpResponseMessage response = await http.GetAsync(service.Url + "/meters");
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}
