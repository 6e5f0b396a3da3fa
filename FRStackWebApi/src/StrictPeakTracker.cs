/*
 * Tracks peaks with the same hold and decay, except that a reading equal to the peak counts as new
 * and restarts the eight-reading hold.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Device.Gpio;
using System.Text.Json;

internal sealed class StrictPeakTracker
{
    public float Peak;
    int samples;

    public StrictPeakTracker() { }
    /// <summary>
    /// Starting at MinValue means the first reading becomes the peak.
    /// </summary>
    public void Reset()
    { Peak = Single.MinValue; }

    public float Update(float val)
    {
        if(val < this.Peak)
        {
            if(samples-- <= 0)
                this.Peak = val * 0.8f + this.Peak * 0.2f;
            return this.Peak;
        }
        else
        {
            samples = 8;
            return this.Peak = val;	
        }
    }
}
