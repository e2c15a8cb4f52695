using System.Security.Cryptography;

namespace TesArenaRemake.Foundation.Mobility
{
}
