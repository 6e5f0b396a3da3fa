/*
 * Holds the menu entries a function set exposes and the binding logic it shares: Init stores the
 * rest-call delegate, then assigns the radio through the setter, which releases any previous one.
 */
using System;
using System.Threading.Tasks;

namespace FRStack;

public class RadioFunctionItem {
    public string? menu { get; set; }
    public bool enabled {get; set;}
    public bool hidden {get; set;}
    public Func<object[], Task<object?>>? rfunct {get; set;}
}
public abstract class RadioFunctionsBase : IRadioFunctions {
    protected Func<string, string, string, Task<object>>? makeRestCall;
    protected Flex.Smoothlake.FlexLib.Radio? _radio;
    public Flex.Smoothlake.FlexLib.Radio? radio {
        get => _radio;
        protected set {
            if (_radio != value) {
                // Cleanup is virtual, so a subclass override runs before the new radio is stored;
                // assigning the same radio skips it.
                if (_radio != null) Cleanup();
                _radio = value;
            }
        }
    }
    protected RadioFunctionItem[]? _items;
    public virtual RadioFunctionItem[]? Items {
        get => _items;
    }

    public virtual void Init(Flex.Smoothlake.FlexLib.Radio? radioIn, Func<string, string, string, Task<object>> restcall) {
        // Cleared even if the same radio is passed and the setter does nothing.
        _items = null;
        makeRestCall = restcall;
        radio = radioIn;
    }
    public virtual void Cleanup() {
        _items = null;
        _radio = null;
    }
    public abstract void Poll();
}
