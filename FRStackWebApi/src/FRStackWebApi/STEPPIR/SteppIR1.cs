/*
 * Builds the first SteppIR controller: sets ID 1, publishes itself as SteppIRBase.Instance1,
 * stores the logger and service config, then loads configuration.
 */
using Microsoft.Extensions.Logging;
using FRStackWebApi.Controllers;
using FRStackWebApi.Models;


namespace FRStackWebApi.STEPPIR {
    public class SteppIR1 : SteppIRBase {
        public SteppIR1(ILogger<SteppIRController> logger, SvcConfigOptions config) {
            ID = 1;
            SteppIRBase.Instance1 = this;
            this._logger = logger;
            this.svcConfig = config;
            LoadConfig();
        }
    }
}
