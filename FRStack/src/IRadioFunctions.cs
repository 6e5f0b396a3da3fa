/*
 * Contract for a radio-bound function set: Init binds it, Poll refreshes it, Cleanup releases it.
 */
using System;
using System.Threading.Tasks;

namespace FRStack;
public interface IRadioFunctions {
    Flex.Smoothlake.FlexLib.Radio? radio { get; }
    void Init(Flex.Smoothlake.FlexLib.Radio? radio, Func<string, string, string, Task<object>> restcall);
    void Cleanup();
    void Poll();
    RadioFunctionItem[]? Items { get; }
}
