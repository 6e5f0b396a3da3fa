/*
 * Tracks the highest recent reading, holding it through eight lower readings and then easing it
 * toward each new reading.
 */
using System;


internal sealed class PeakTracker
{
	public float Peak;
	int samples;

    public PeakTracker() { }
    public void Reset()
	{ Peak = Single.MinValue; }

    public float Update(float val)
    {
        
        if(val <= this.Peak)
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
