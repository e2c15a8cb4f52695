using TesArenaRemake.Foundation.Save;

namespace TesArenaRemake.Foundation.GameStart
{
}
