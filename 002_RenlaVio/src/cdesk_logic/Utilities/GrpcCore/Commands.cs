using Cdesk.APP_WS.CLIENT;
using RenlaVio.gRPC;
using Eto.Forms;
using Newtonsoft.Json;
using cdesk_logic.Utilities.Helper;
using Cdesk.GrpcCore.LocalData;

namespace cdesk_logic.Utilities.GrpcCore
{
}
