/*
 * Builds the second SteppIR controller: sets ID 2, publishes itself as SteppIRBase.Instance2,
 * stores the logger and service config, then loads configuration.
 */
using Microsoft.Extensions.Logging;
using FRStackWebApi.Controllers;
using FRStackWebApi.Models;

namespace FRStackWebApi.STEPPIR {
    public class SteppIR2 : SteppIRBase {
        public SteppIR2(ILogger<SteppIR2Controller> logger, SvcConfigOptions config) {
            ID = 2;
            SteppIRBase.Instance2 = this;
            this._logger = logger;
            svcConfig = config;
            LoadConfig();
        }

    }
}
