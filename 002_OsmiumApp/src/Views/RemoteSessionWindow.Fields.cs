using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Osmium.Core.Interop;
using Osmium.Core.Models;
using Osmium.Core.Network;
using Osmium.Core.Services;
using Windows.Graphics;

namespace Osmium.App.Views;

// The fields the RemoteSessionWindow parts use; the first commit declares them nowhere.
public sealed partial class RemoteSessionWindow
{
    private static SettingsService SettingsService => App.Engine.SettingsService;
    private static RemoteChatService RemoteChat => App.Engine.RemoteChat;

    // Session and launch state
    private readonly RemoteSessionLaunchArgs _launchArgs;
    private RemoteSessionProfile? _savedProfile;
    /// <summary>
    /// Zero counts as minimized or hidden, so the session is never treated as foreground before
    /// this is set.
    /// </summary>
    private nint _hwnd;
    private AppWindow _appWindow = null!;
    /// <summary>
    /// Volatile because the mouse pacer thread reads these flags outside the UI thread.
    /// </summary>
    private volatile bool _isClosed;
    private volatile bool _remoteSessionEnded;
    private string? _endedReasonMsg;
    private bool _pipelineInitFailed;
    private bool _firstVideoFrameSeen;
    private bool _sessionRestoreDone;
    private bool _sessionMutuallyEstablished;
    private int _clientConfirmSent;
    private long _lastConfirmRetryTickMs;
    private bool _linkInterrupted;
    private bool _isUpdatingUi;
    /// <summary>
    /// While this is above zero, the fullscreen title bar is not hidden and keys are not captured
    /// for the remote.
    /// </summary>
    private int _openFlyoutCount;

    // Native callbacks, kept alive while the native client holds their function pointers
    private OsmiumEmbeddedClientStartedDelegate? _startedDel;
    private OsmiumClientStatsDelegate? _statsDel;
    private OsmiumHostEndedDelegate? _endedDel;
    private OsmiumClientStatsDelegate? _statusJsonDel;
    private OsmiumLogDelegate? _logDel;
    private OsmiumEmbeddedClientAuxDataDelegate? _auxDataDel;
    private OsmiumCursorShapeDelegate? _cursorShapeDel;
    private WndProcDelegate? _wndProcDel;
    private EnumWindowsProc? _enumChildDel;
    private LowLevelKeyboardProc? _llKeyProcDel;

    // Timers
    private DispatcherQueueTimer _uiTimer = null!;
    private DispatcherQueueTimer _gamepadTimer = null!;
    private DispatcherQueueTimer _toastHideTimer = null!;
    private DispatcherQueueTimer _fullscreenBarHideTimer = null!;

    // Stats and stream
    private OsmiumClientStats _latestStats;
    private double? _receivedVideoFps;
    private int _cachedStreamWidth;
    private int _cachedStreamHeight;
    private int _cachedDisplayRefreshRate;
    private long _refreshRateCacheUntil;
    private RectInt32 _refreshRateDisplayBounds;
    private int _lastSwapChainPxW;
    private int _lastSwapChainPxH;
    private float _lastSwapChainScale;

    // Display and quality
    private int _currentFps;
    private int _fpsPreference;
    private bool _hasSessionFpsOverride;
    private int _maxBitrateKbps;
    private int _requestedBitrateKbps;
    private int _preferredBitrateKbps;
    private bool _autoAdjustBitrate;
    private bool _enableHdr;
    private bool _enableYuv444;
    private bool _enableVsync;
    private bool _hostHdrAvailable;
    private bool _hasReceivedHostHdrStatus;
    private int _targetScalePercent;
    private int _targetCustomWidth;
    private int _targetCustomHeight;
    private int _videoParamsRoute;
    private long _lastDisplaySwitchTickMs;
    private bool _privacyScreenWanted;

    // Window placement and chrome
    private bool _isFullscreen;
    private bool _pointerInTopBar;
    private RemoteSessionWindowSize? _lastWindowPlacement;
    private bool _hasRememberedWindowSize;
    private bool _hasAdaptedToStreamAspect;
    private int _lastAutoSizedHostW;
    private int _lastAutoSizedHostH;

    // Mouse, keyboard and cursor
    private int _mouseMode;
    /// <summary>
    /// Volatile because the pacer thread reads it to choose between sending relative deltas and
    /// absolute moves.
    /// </summary>
    private volatile bool _isCursorCaptured;
    private bool _userPausedVirtualCapture;
    private bool _rawInputRegistered;
    private InputCursor? _winUiBlankCursor;
    private int _surfLeftPx;
    private int _surfTopPx;
    private int _surfWidthPx;
    private int _surfHeightPx;
    /// <summary>
    /// The pending deltas, the absolute-move flag and the last send time are read and written under
    /// _mousePacerLock, both by the pacer thread and by ForwardRawButtonReleases.
    /// </summary>
    private int _pendingRelX;
    private int _pendingRelY;
    private bool _hasPendingAbsMove;
    private long _lastMouseSendTicks;
    private Thread? _mousePacerThread;
    /// <summary>
    /// Set on the UI thread and polled by the pacer loop on each pass.
    /// </summary>
    private volatile bool _mousePacerStop;
    /// <summary>
    /// True only when timeBeginPeriod(1) succeeded, so StopMousePacer issues one matching
    /// timeEndPeriod.
    /// </summary>
    private bool _timerPeriodActive;
    /// <summary>
    /// These flags are kept by the keyboard hook, with left and right modifiers tracked apart. A
    /// press of a generic code is credited to the left side. All six are cleared whenever the hook
    /// is installed or removed.
    /// </summary>
    private bool _llLCtrlDown;
    private bool _llRCtrlDown;
    private bool _llLAltDown;
    private bool _llRAltDown;
    private bool _llLShiftDown;
    private bool _llRShiftDown;

    // Audio
    private bool _virtualSpeakerEnabled;
    private bool _virtualMicEnabled;

    // Clipboard and file transfer
    private AuxTransferChannel? _auxChannel;
    private AuxFeatureConfig? _lastSentFeatureConfig;
    private bool _sharedClipboardEnabled;
    private bool _fileTransferEnabled;
    private bool _hasHostFilePolicy;
    private bool _clipboardListenerRegistered;
    private byte[]? _lastSyncedClipboardHash;
}
