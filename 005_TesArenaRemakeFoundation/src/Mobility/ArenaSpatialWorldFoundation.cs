using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.Mobility
{
}
