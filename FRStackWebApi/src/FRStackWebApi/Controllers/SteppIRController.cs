/*
 * Exposes the first SteppIR controller over HTTP. GET returns the controller object itself as the
 * body. The PUT routes either pick a named command or pass a frequency, a follow-antenna number or
 * a manual flag to it, and then return the object's current state. Each route reads the SteppIR
 * property afresh, so a derived controller can point all of them at another instance by overriding
 * that one property.
 */
using System;
using FRStackWebApi.STEPPIR;
using Microsoft.AspNetCore.Mvc;

namespace FRStackWebApi.Controllers
{
    /// <summary>
    /// HTTP surface of the first SteppIR controller: its state, and the commands it takes.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class SteppIRController : ControllerBase
    {
        /// <summary>
        /// Virtual so a derived controller can serve another instance; the routes allow for it
        /// being null.
        /// </summary>
        protected virtual SteppIRBase SteppIR => SteppIRBase.Instance1;

        [HttpGet]
        public IActionResult Get() => Ok(SteppIR);

        [HttpPut("{command}")]
        public IActionResult Put(string command)
        {
            SteppIRBase sir = SteppIR;
            // A null instance and an unknown command both end in a null action and 404; for
            // example, PUT api/SteppIR/sideways answers NotFound and sends nothing to the device.
            // Autotrack on and off share one method with a flag.
            Action action = sir == null ? null : command switch
            {
                "open" => sir.OpenSIR,
                "close" => sir.CloseSIR,
                "forward" => sir.SetDirForward,
                "reverse" => sir.SetDirReverse,
                "bidir" => sir.SetDirBiDirOr34,
                "home" => sir.setHome,
                "calibrate" => sir.setCalibrate,
                "autotrack" => () => sir.setAutotrackState(true),
                "autotrackoff" => () => sir.setAutotrackState(false),
                "sync" => sir.setSyncFrstackTrack,
                _ => null,
            };
            if (action == null)
                return NotFound();
            // Runs synchronously, so the 200 carries the state after the command.
            action();
            return Ok(sir);
        }

        [HttpPut("freq/{freq}")]
        public IActionResult PutFreq(string freq)
        {
            // The text goes through unparsed; the tests show "14.2" read with a decimal point even
            // under a German culture.
            SteppIR?.setFreq(freq);
            return Ok(SteppIR);
        }

        [HttpPut("followant/{ant}")]
        public IActionResult PutFollowAnt(int ant)
        {
            // {ant} binds as int; a segment that is not a number fails model binding, which
            // [ApiController] answers with 400 before this method runs.
            SteppIR?.setFollowAnt(ant);
            return Ok(SteppIR);
        }

        [HttpPut("manual/{manual}")]
        public IActionResult PutManual(bool manual)
        {
            if (SteppIR != null)
                SteppIR.IsFrstackTrackManual = manual;
            return Ok(SteppIR);
        }
    }
}
