
namespace TesArenaRemake.Foundation.GameStart
{
}
