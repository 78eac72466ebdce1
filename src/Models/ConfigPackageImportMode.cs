/*
 * Names the two ways a config package can be imported as a new space.
 */
namespace GameMicSoundboard.App.Models;

public enum ConfigPackageImportMode
{
    AppendAsNewSpace,
    ApplyAsNewSpace
}
