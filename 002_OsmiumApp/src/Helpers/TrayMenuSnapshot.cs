namespace Osmium.App.Helpers;

/// <summary>
/// What the tray icon shows at one moment: its tooltip and the context menu's labels and items.
/// TrayIconHelper asks for a fresh one each time it builds the menu or re-adds the icon.
/// </summary>
internal sealed record TrayMenuSnapshot(
    string Tooltip,
    string OpenLabel,
    string AutoStartLabel,
    bool AutoStartChecked,
    string? ChatLabel,
    bool ShowChat,
    string DisconnectLabel,
    bool ShowDisconnect,
    string ExitLabel,
    bool ShowExit);
