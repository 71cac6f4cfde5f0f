using RenlaVio.gRPC;
using Eto.Forms;
using Newtonsoft.Json;

namespace cdesk_logic.Utilities.GrpcCore
{
}
