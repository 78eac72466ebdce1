/*
 * Lists the four features that can be gated: sound effects, categories, hotkeys and an advanced
 * feature.
 */
namespace GameMicSoundboard.App.Core;

public enum FeatureGateKind
{
    SoundEffects,
    Categories,
    Hotkeys,
    AdvancedFeature
}
