namespace Osmium.App.Services;

/// <summary>What App.RequestLanguageRestart did with a language change.</summary>
public enum LanguageRestartAction
{
    /// <summary>The language is already active; nothing to restart.</summary>
    None,
    RestartingNow,
    /// <summary>Remote control is active; the restart runs once it ends.</summary>
    DeferredUntilSessionEnds,
}
