using FRStackWebApi.STEPPIR;

namespace FRStackWebApi.Controllers
{
    /// <summary>
    /// The second SteppIR controller: the same routes under api/SteppIR2.
    /// </summary>
    public class SteppIR2Controller : SteppIRController
    {
        protected override SteppIRBase SteppIR => SteppIRBase.Instance2;
    }
}
