using System.Text.Json;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.WorldSimulation
{
}
