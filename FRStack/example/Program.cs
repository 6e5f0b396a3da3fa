// A radio module on RadioFunctionsBase, run against radios of the library (stubs/FlexLib).
using System.Net;
using Flex.Smoothlake.FlexLib;
using FRStack;

// Arguments follow the order the discovery code uses (model, serial, nickname, callsign, address,
// port); neither radio is ever connected, and only their names are read.
var shack = new Radio("example", "0001", "Shack", "N0CALL", IPAddress.Loopback, 4992);
var portable = new Radio("example", "0002", "Portable", "N0CALL", IPAddress.Loopback, 4993);
// Logs the method, path and body, then completes at once with "done", which is what the Mute item
// prints.
Func<string, string, string, Task<object>> restcall = (method, path, body) =>
{
    Console.WriteLine($"restcall: {method} {path} {body}");
    return Task.FromResult<object>("done");
};

var module = new StationModule();
// Init leaves Items null until the first Poll, so the next line prints 0 items.
module.Init(shack, restcall);
Console.WriteLine($"after Init: {module.Items?.Length ?? 0} items");
module.Poll();
foreach (RadioFunctionItem item in module.Items!)
    Console.WriteLine($"{item.menu}: {await item.rfunct!(Array.Empty<object>())}");

// A different radio makes the base call Cleanup while radio still holds Shack, then clears Items,
// so this prints 0 items, 1 cleanup and Portable.
module.Init(portable, restcall);
Console.WriteLine($"after Init with another radio: {module.Items?.Length ?? 0} items, {module.Cleanups} cleanup, radio {module.radio?.Nickname}");

/// <summary>A module with two menu items, built on its first poll.</summary>
class StationModule : RadioFunctionsBase
{
    public int Cleanups;

    public override void Poll()
    {
        Console.WriteLine($"poll of {radio?.Nickname}");
        // ??= builds the array only on the first Poll after Init cleared it; the lambdas read
        // radio when invoked, not when built.
        _items ??= new[]
        {
            new RadioFunctionItem { menu = "Station", enabled = true, rfunct = args => Task.FromResult<object?>($"{radio?.Nickname} {radio?.Callsign}") },
            new RadioFunctionItem { menu = "Mute", enabled = true, rfunct = async args => await makeRestCall!("PUT", "api/radio/mute", "true") },
        };
    }

    public override void Cleanup()
    {
        Cleanups++;
        Console.WriteLine($"cleanup of {radio?.Nickname}");
        base.Cleanup();
    }
}
