/*
 * Checks RadioFunctionsBase's bookkeeping with a module that records each Cleanup call together
 * with the radio and item count it saw, and exposes the protected rest call, item array and radio
 * setter. Init clears the items but calls Cleanup only when the radio differs. Setting radio
 * directly to another radio calls Cleanup and drops the items, while setting the same one keeps
 * them.
 */
using System.Net;
using Flex.Smoothlake.FlexLib;
using FRStack;

namespace FRStack.Tests;

/// <summary>The rules of the radio-module base.</summary>
public class RadioFunctionsBaseTests
{
    sealed class Module : RadioFunctionsBase
    {
        /// <summary>
        /// Recorded before base.Cleanup runs, so each entry shows the state Cleanup was handed.
        /// </summary>
        public readonly List<(Radio radio, int items)> Cleanups = new();
        public Func<string, string, string, Task<object>> RestCall => makeRestCall;
        public void Build() => _items = new[] { new RadioFunctionItem { menu = "item" } };
        public void SetRadio(Radio r) => radio = r;
        public override void Poll() { }
        public override void Cleanup()
        {
            Cleanups.Add((radio, Items?.Length ?? 0));
            base.Cleanup();
        }
    }

    static readonly Radio First = new("m", "1", "first", "N0CALL", IPAddress.Loopback, 1);
    static readonly Radio Second = new("m", "2", "second", "N0CALL", IPAddress.Loopback, 2);
    static readonly Func<string, string, string, Task<object>> Call = (a, b, c) => Task.FromResult<object>(null);

    [Fact]
    public void InitClearsItemsKeepsTheRestCallAndCleansUpBeforeAChangeOfRadio()
    {
        var module = new Module();
        module.Init(First, Call);
        module.Build();
        module.Init(First, Call);
        Assert.Null(module.Items);
        Assert.Same(Call, module.RestCall);
        Assert.Empty(module.Cleanups);

        module.Init(Second, Call);
        // (First, 0): Cleanup still sees the old radio, and its items were already cleared by the
        // same-radio Init.
        Assert.Equal(new[] { (First, 0) }, module.Cleanups);
        Assert.Same(Second, module.radio);
    }

    [Fact]
    public void SettingTheSameRadioAgainKeepsTheItems()
    {
        var module = new Module();
        module.Init(First, Call);
        module.Build();
        module.SetRadio(First);
        Assert.Empty(module.Cleanups);
        Assert.NotNull(module.Items);

        module.SetRadio(Second);
        // (First, 1): the setter calls Cleanup before the radio changes, while the built item is
        // still there.
        Assert.Equal(new[] { (First, 1) }, module.Cleanups);
        Assert.Null(module.Items);
    }
}
