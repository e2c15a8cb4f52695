namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// Entry point of a script mod. The host calls OnLoad once when the mod becomes active and
/// OnUnload when the active set is rebuilt or reset.
/// </summary>
public interface IArenaModV01
{
    void OnLoad(IArenaModContextV01 context);

    void OnUnload();
}
