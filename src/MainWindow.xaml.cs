/*
 * Builds the audio, hotkey, loudness, licence and account services, then loads the active space's
 * config, clips, categories and safety profiles into fields that the handlers edit in place and
 * write back through ConfigService. While _loading is set, control events change nothing, so
 * filling the controls for a space never saves it. Events from the analysis queue, hotkey service,
 * microphone, login state and licence are posted to the dispatcher before they touch the lists or
 * controls. A clip plays only if the safety policy allows it, at a gain made from loudness and
 * volumes; StartRouting mixes the player's outputs with the microphone. Space actions compare the
 * active space id before and after, then either reload everything or only refresh the space list.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using GameMicSoundboard.App.Core;
using GameMicSoundboard.App.Models;
using Microsoft.Win32;

namespace GameMicSoundboard.App;

/// <summary>
/// The program's start: creates every service, keeps the active space's data in memory and offers
/// each job. Every outcome, refusal or error ends up in the one status line.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ConfigService _configService = new();
    private readonly SoundClipPlayer _player = new();
    private readonly AudioMixerService _mixer = new();
    private readonly MicCaptureService _micCapture = new();
    private readonly OutputRouter _outputRouter = new();
    private readonly AudioDeviceManager _deviceManager = new();
    private readonly HotkeyService _hotkeyService = new();
    private readonly LoudnessAnalysisService _loudnessService = new();
    /// <summary>
    /// Created in the constructor because it needs _loudnessService; its AnalysisCompleted event is
    /// handled by OnAnalysisCompleted.
    /// </summary>
    private readonly LoudnessAnalysisQueue _analysisQueue;
    /// <summary>
    /// Set in the constructor, where it can use the config directory and the shared AuthApiClient.
    /// </summary>
    private readonly LicenseService _licenseService;
    private readonly AuthApiClient _authApiClient;
    private readonly AuthStateService _authStateService;
    private readonly FeatureGateService _featureGate;
    /// <summary>
    /// Polls the player every 400 ms so the playing list follows clips that start or end.
    /// </summary>
    private readonly DispatcherTimer _playingTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    // Volume sliders fire on every step, so the routing restarts once they settle.
    private readonly DispatcherTimer _routingRestartTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Filled by the RegistrationFailed handler while Register runs, and emptied before each
    /// registration in RegisterHotkeys.
    /// </summary>
    private readonly List<string> _hotkeyFailures = [];
    /// <summary>
    /// These four fields hold the active space's data. ReloadSpace replaces all of them, and
    /// handlers change them in place before saving.
    /// </summary>
    private AppConfig _config = new();
    private List<SoundClip> _clips = [];
    private List<SoundCategory> _categories = [];
    /// <summary>
    /// Built from the default profiles only until the first ReloadSpace replaces it with the
    /// space's own profiles and selected profile id.
    /// </summary>
    private SafetyPolicyService _safetyPolicy = new(ConfigService.GetDefaultProfiles(), "friendly");
    // True while the window is built or a space is loaded, so control events do not save anything.
    private bool _loading = true;

    /// <summary>
    /// Order matters here: every service exists before LoadDeviceLists and ReloadSpace run, and the
    /// device lists are filled before ReloadSpace, whose SelectDevices picks items from them.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // At start the default space becomes the active one whenever the two ids differ.
        if (_configService.SpaceService.ActiveSpaceId != _configService.SpaceService.DefaultSpaceId)
        {
            _configService.SwitchSpace(_configService.SpaceService.DefaultSpaceId);
        }

        _analysisQueue = new LoudnessAnalysisQueue(_loudnessService);
        _analysisQueue.AnalysisCompleted += OnAnalysisCompleted;
        // A non-blank SOUNDBOARD_API_BASE_URL variable overrides the built-in base URL.
        var apiBaseUrl = Environment.GetEnvironmentVariable("SOUNDBOARD_API_BASE_URL");
        _authApiClient = new AuthApiClient(string.IsNullOrWhiteSpace(apiBaseUrl) ? GeneratedReleaseConfig.ApiBaseUrl : apiBaseUrl);
        // The licence service, the login state and the account view all get the same
        // AuthApiClient, whose AccessToken is set by login and session restore.
        _licenseService = new LicenseService(_authApiClient, _configService.ConfigDirectory);
        _authStateService = new AuthStateService(_authApiClient, new SecureTokenStore(_configService.ConfigDirectory), _licenseService);
        _featureGate = new FeatureGateService(_authStateService, _licenseService);
        // Each of these events is posted with BeginInvoke, so the UI work runs on the dispatcher
        // thread whichever thread raised the event.
        _authStateService.StateChanged += (_, _) => Dispatcher.BeginInvoke(RefreshAccountText);
        _licenseService.LicenseChanged += (_, _) => Dispatcher.BeginInvoke(RefreshAccountText);
        _hotkeyService.HotkeyPressed += (_, binding) => Dispatcher.BeginInvoke(() => OnHotkeyPressed(binding));
        // Failures are added without going through the dispatcher; RegisterHotkeys reads the list
        // right after Register returns.
        _hotkeyService.RegistrationFailed += (_, message) => _hotkeyFailures.Add(message);
        _micCapture.LevelChanged += (_, level) => Dispatcher.BeginInvoke(() => MicLevelBar.Value = level);
        _playingTimer.Tick += (_, _) => RefreshPlayingList();
        // The tick stops the timer first, so each burst of slider changes restarts the routing
        // only once.
        _routingRestartTimer.Tick += (_, _) =>
        {
            _routingRestartTimer.Stop();
            RestartRoutingIfRunning();
        };

        // A failure here only sets the status line; the window still loads, and the device boxes
        // may then stay empty.
        LoadDeviceLists();
        ReloadSpace();
        RefreshAccountText();
        _playingTimer.Start();
        // Hotkeys need the window handle, which exists from SourceInitialized on.
        SourceInitialized += (_, _) => RegisterHotkeys();
        // The saved session is restored asynchronously once the window has loaded, so startup does
        // not wait for the network.
        Loaded += async (_, _) => await RestoreSessionAsync();
        Closing += OnClosing;
    }

    /// <summary>
    /// Gives null when nothing is selected or the item is not a category; the handlers check for
    /// that before they act.
    /// </summary>
    private SoundCategory? SelectedCategory => CategoryList.SelectedItem as SoundCategory;

    private SoundClip? SelectedClip => ClipList.SelectedItem as SoundClip;

    private void SetStatus(string message) => StatusText.Text = message;

    /// <summary>
    /// Reads the active space again and refreshes every view; the safety profiles, hotkeys and
    /// running routing follow the new space's settings.
    /// </summary>
    private void ReloadSpace()
    {
        // The flag keeps OnDeviceChanged, OnVolumeChanged and OnProfileChanged from saving while
        // the controls below are filled.
        _loading = true;
        _config = _configService.LoadConfig();
        _clips = _configService.LoadClips();
        // Sorted by SortOrder into a new list that is the ItemsSource of both category controls,
        // so later adds go through _categories and a list refresh.
        _categories = [.. _configService.LoadCategories().OrderBy(c => c.SortOrder)];
        var profiles = _configService.LoadProfiles();
        _safetyPolicy = new SafetyPolicyService(profiles, _config.SelectedProfileId);
        ProfileCombo.ItemsSource = profiles;
        ProfileCombo.SelectedItem = _safetyPolicy.GetCurrentProfile();
        CategoryList.ItemsSource = _categories;
        ClipCategoryCombo.ItemsSource = _categories;
        // Selecting the first category raises OnCategorySelected, which fills the category editors
        // but skips the clip list while _loading is set.
        CategoryList.SelectedIndex = _categories.Count > 0 ? 0 : -1;
        SelectDevices();
        SelectByTag(NormalizationModeCombo, _config.AudioNormalization.Mode);
        CustomTargetBox.Text = _config.AudioNormalization.CustomTargetLufs.ToString("0.#");
        PeakProtectionCheck.IsChecked = _config.AudioNormalization.PeakProtectionEnabled;
        TrimBox.Text = _config.AudioNormalization.AutoNormalizeTrimDb.ToString("0.#");
        RefreshSpaces();
        // The flag is cleared before the clip list refresh and the work that follows, so their
        // events behave as normal edits.
        _loading = false;
        RefreshClipList();
        // Each clip of the space goes to the analysis queue with the space's normalization
        // settings.
        QueueLibraryAnalysis();
        // Does nothing before the window handle exists; otherwise it swaps the hotkeys for the new
        // space's bindings.
        RegisterHotkeys();
        RestartRoutingIfRunning();
    }

    private void QueueLibraryAnalysis()
    {
        foreach (var clip in _clips)
        {
            _analysisQueue.Enqueue(clip, _config.AudioNormalization);
        }
    }

    private void OnAnalysisCompleted(object? sender, LoudnessAnalysisCompletedEventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        // The result is stored on the clip object even when that clip no longer belongs to the
        // loaded space.
        e.Clip.LoudnessAnalysis = e.Analysis;
        // A clip of a space that was left meanwhile is not saved into the new one.
        if (_clips.Contains(e.Clip))
        {
            // The whole clip list is saved so the stored analysis survives a restart.
            _configService.SaveClips(_clips);
        }

        RefreshAnalysisText();
    });

    /// <summary>
    /// When no item's Tag matches, including a null tag, the selection is cleared.
    /// </summary>
    private static void SelectByTag(ComboBox combo, string? tag) =>
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>().FirstOrDefault(item => (string)item.Tag == tag);

    private static string? SelectedTag(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag as string;

    /// <summary>
    /// A blank box counts as valid and gives null. For example, "250" gives 250, while "-5" or
    /// "abc" return false with null.
    /// </summary>
    private static bool TryReadMilliseconds(string text, out int? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var parsed = int.TryParse(text.Trim(), out var number) && number >= 0;
        value = parsed ? number : null;
        return parsed;
    }

    // ---- Account ----

    private async Task RestoreSessionAsync()
    {
        // AuthStateService itself handles only ApiClientException, so other failures, such as
        // network errors, end up here and are shown in the status line.
        try
        {
            await _authStateService.RestoreSessionAsync();
        }
        catch (Exception ex)
        {
            SetStatus($"恢复登录失败：{ex.Message}");
        }
    }

    private void RefreshAccountText()
    {
        var user = _authStateService.CurrentUser;
        // Shows one of three texts: signed out; signed in but disabled, with no plan; or signed in
        // with the licence's plan text.
        AccountText.Text = user is null
            ? "未登录"
            : _authStateService.IsDisabled
                ? $"{user.DisplayName}（{user.AccountName}）· 账号已被禁用"
                : $"{user.DisplayName}（{user.AccountName}）· {_licenseService.Current.PlanText}";
    }

    /// <summary>
    /// async void as an event handler, so every exception is caught here and none leaves the
    /// handler.
    /// </summary>
    private async void OnSendCode(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(LoginAccountBox.Text))
        {
            SetStatus("请输入邮箱或手机号。");
            return;
        }

        try
        {
            // Shows the service's own message, or a fixed text when it returned none.
            SetStatus(await _authStateService.SendCodeAsync(LoginAccountBox.Text) ?? "验证码已发送。");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    private async void OnLogin(object sender, RoutedEventArgs e)
    {
        try
        {
            // The code box is cleared only after a successful login. A disabled account still
            // signs in, and the status line tells the user about it.
            await _authStateService.LoginAsync(LoginAccountBox.Text, LoginCodeBox.Text);
            LoginCodeBox.Clear();
            SetStatus(_authStateService.IsDisabled ? "账号已被禁用，请联系管理员。" : "登录成功。");
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
    }

    private void OnOpenAccountView(object sender, RoutedEventArgs e)
    {
        // Modal; the account text is refreshed once the dialog closes, which covers any change
        // made inside it.
        new AccountView(_authStateService, _licenseService, _authApiClient) { Owner = this }.ShowDialog();
        RefreshAccountText();
    }

    // ---- Devices and routing ----

    private void LoadDeviceLists()
    {
        try
        {
            InputDeviceCombo.ItemsSource = _deviceManager.GetInputDevices();
            // The same list of output devices feeds the main and the monitor box.
            var outputs = _deviceManager.GetOutputDevices();
            MainOutputCombo.ItemsSource = outputs;
            MonitorOutputCombo.ItemsSource = outputs;
            // The notice appears only when no device looks like a virtual cable.
            VirtualCableNotice.Visibility = _deviceManager.HasAnyVirtualCableLikeDevice() ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception ex)
        {
            SetStatus($"读取音频设备失败：{ex.Message}");
        }
    }

    /// <summary>
    /// A device id that is not in the list leaves the box empty, which means the system default.
    /// </summary>
    private void SelectDevices()
    {
        var audio = _config.Audio;
        InputDeviceCombo.SelectedItem = InputDeviceCombo.Items.OfType<AudioDevice>().FirstOrDefault(d => d.Id == audio.InputDeviceId);
        MainOutputCombo.SelectedItem = MainOutputCombo.Items.OfType<AudioDevice>().FirstOrDefault(d => d.Id == audio.MainOutputDeviceId);
        MonitorOutputCombo.SelectedItem = MonitorOutputCombo.Items.OfType<AudioDevice>().FirstOrDefault(d => d.Id == audio.MonitorOutputDeviceId);
        MonitorCheck.IsChecked = audio.MonitorSoundEffectsEnabled;
        // These slider settings happen while _loading is set, so OnVolumeChanged ignores them.
        MicVolumeSlider.Value = audio.MicVolume;
        SoundEffectVolumeSlider.Value = audio.SoundEffectVolume;
        MasterVolumeSlider.Value = audio.MasterVolume;
    }

    private void OnDeviceChanged(object sender, RoutedEventArgs e)
    {
        if (_loading)
        {
            return;
        }

        var audio = _config.Audio;
        // A box with no selection keeps the stored id rather than clearing it.
        audio.InputDeviceId = (InputDeviceCombo.SelectedItem as AudioDevice)?.Id ?? audio.InputDeviceId;
        audio.MainOutputDeviceId = (MainOutputCombo.SelectedItem as AudioDevice)?.Id ?? audio.MainOutputDeviceId;
        audio.MonitorOutputDeviceId = (MonitorOutputCombo.SelectedItem as AudioDevice)?.Id ?? audio.MonitorOutputDeviceId;
        audio.MonitorSoundEffectsEnabled = MonitorCheck.IsChecked == true;
        _configService.SaveConfig(_config);
        // A device change applies right away only if routing is running; otherwise it takes effect
        // on the next start.
        RestartRoutingIfRunning();
    }

    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_loading)
        {
            return;
        }

        // All three sliders are read together, whichever one raised the event.
        _config.Audio.MicVolume = (float)MicVolumeSlider.Value;
        _config.Audio.SoundEffectVolume = (float)SoundEffectVolumeSlider.Value;
        _config.Audio.MasterVolume = (float)MasterVolumeSlider.Value;
        _configService.SaveConfig(_config);
        // Stopping and starting again resets the 400 ms countdown, so while a slider is dragged
        // the routing restarts only once, 400 ms after the last step.
        _routingRestartTimer.Stop();
        _routingRestartTimer.Start();
    }

    private void OnStartRouting(object sender, RoutedEventArgs e) => StartRouting();

    private void OnStopRouting(object sender, RoutedEventArgs e)
    {
        // Stops the output first and then the microphone, the same order the failure path in
        // StartRouting uses.
        _outputRouter.Stop();
        _micCapture.Stop();
        SetStatus("混音已停止。");
    }

    private void RestartRoutingIfRunning()
    {
        // Setting changes never start routing on their own; they only restart routing that is
        // already running.
        if (_outputRouter.IsRunning)
        {
            StartRouting();
        }
    }

    /// <summary>
    /// The clips reach the virtual cable mixed with the microphone, and the headphones through the
    /// monitor mix; both carry the current profile's volume limit.
    /// </summary>
    private void StartRouting()
    {
        try
        {
            var audio = _config.Audio;
            var mainDevice = _deviceManager.GetOutputDevice(audio.MainOutputDeviceId);
            // Without a main device the method returns before anything is started or stopped.
            if (mainDevice is null)
            {
                SetStatus("未找到主输出设备，请选择虚拟声卡。");
                return;
            }

            // A missing microphone stops capture, and the mix then carries the clips only.
            var inputDevice = _deviceManager.GetInputDevice(audio.InputDeviceId);
            if (inputDevice is null)
            {
                _micCapture.Stop();
            }
            else
            {
                _micCapture.Start(inputDevice);
            }

            var profile = _safetyPolicy.GetCurrentProfile();
            // The main mix combines the microphone capture with the player's main output, while
            // the monitor mix below takes only the player's monitor output.
            var mainMix = _mixer.CreateMainMix(_micCapture.CaptureSampleProvider, _player.MainOutput, audio, profile);
            var monitorMix = _mixer.CreateMonitorMix(_player.MonitorOutput, audio, profile);
            // The monitor device is passed exactly as the lookup returns it, which may be null.
            _outputRouter.Start(mainDevice, mainMix, _deviceManager.GetOutputDevice(audio.MonitorOutputDeviceId), monitorMix);
            SetStatus(inputDevice is null ? "混音已开始（未找到麦克风，仅输出音效）。" : $"混音已开始：{mainDevice.FriendlyName}");
        }
        catch (Exception ex)
        {
            // On any failure both parts are stopped, so nothing stays half started.
            _outputRouter.Stop();
            _micCapture.Stop();
            SetStatus($"启动混音失败：{ex.Message}");
        }
    }

    private void OnPlayTestTone(object sender, RoutedEventArgs e)
    {
        _player.PlayTestTone();
        // The tone is queued either way; the status says whether it can be heard now.
        SetStatus(_outputRouter.IsRunning ? "正在播放测试音。" : "测试音已加入，开始混音后才能听到。");
    }

    // ---- Profiles ----

    private void OnProfileChanged(object sender, SelectionChangedEventArgs e)
    {
        // Also ignores a selection that is not a profile, such as the cleared selection while the
        // item source is replaced.
        if (_loading || ProfileCombo.SelectedItem is not PlaybackProfile profile)
        {
            return;
        }

        // The policy, the stored selection and the running mix all follow the new profile, since
        // both mixes take its settings.
        _safetyPolicy.ApplyProfile(profile);
        _config.SelectedProfileId = profile.Id;
        _configService.SaveConfig(_config);
        RestartRoutingIfRunning();
        SetStatus($"播放模式：{profile.Name}");
    }

    // ---- Categories ----

    private void OnCategorySelected(object sender, SelectionChangedEventArgs e)
    {
        // With no category selected the editors fall back to no mode, volume 1 and no hotkey.
        var category = SelectedCategory;
        SelectByTag(CategoryModeCombo, category?.PlaybackMode);
        CategoryVolumeSlider.Value = category?.Volume ?? 1;
        CategoryHotkeyBox.Text = category?.Hotkey ?? "";
        if (!_loading)
        {
            RefreshClipList();
        }
    }

    private void OnAddCategory(object sender, RoutedEventArgs e)
    {
        var name = NewCategoryBox.Text.Trim();
        if (name.Length == 0)
        {
            SetStatus("请输入分类名称。");
            return;
        }

        // The licence gate gets the current count before the new category is added.
        var gate = _featureGate.CanAddCategory(_categories.Count);
        if (!gate.Allowed)
        {
            SetStatus(gate.Message);
            return;
        }

        // Goes one past the highest SortOrder; for example, orders 0, 1 and 5 give 6, and an empty
        // list gives 0.
        var category = new SoundCategory { Name = name, SortOrder = _categories.Count == 0 ? 0 : _categories.Max(c => c.SortOrder) + 1 };
        _categories.Add(category);
        _configService.SaveCategories(_categories);
        NewCategoryBox.Clear();
        // Both controls show the same mutated list object, so they need Items.Refresh to show the
        // new entry.
        CategoryList.Items.Refresh();
        ClipCategoryCombo.Items.Refresh();
        CategoryList.SelectedItem = category;
        SetStatus($"已新增分类：{name}");
    }

    private void OnSaveCategory(object sender, RoutedEventArgs e)
    {
        if (SelectedCategory is not { } category)
        {
            SetStatus("请先选择分类。");
            return;
        }

        // The hotkey is checked first; if the gate refuses it, none of the category's fields
        // change.
        if (!TrySetHotkey(category.Hotkey, CategoryHotkeyBox.Text, hotkey => category.Hotkey = hotkey))
        {
            return;
        }

        // With no mode selected the category falls back to Random.
        category.PlaybackMode = SelectedTag(CategoryModeCombo) ?? CategoryPlaybackModes.Random;
        category.Volume = (float)CategoryVolumeSlider.Value;
        _configService.SaveCategories(_categories);
        // Re-registered so the category's new or cleared hotkey takes effect at once.
        RegisterHotkeys();
        SetStatus($"分类已保存：{category.Name}");
    }

    // ---- Clips ----

    /// <summary>
    /// A category's clips in name order, the order the list shows and sequential play follows.
    /// </summary>
    private List<SoundClip> ClipsOf(string? categoryId) =>
        [.. _clips.Where(c => c.CategoryId == categoryId).OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)];

    /// <summary>
    /// A null category id lists the clips that have no category.
    /// </summary>
    private void RefreshClipList() => ClipList.ItemsSource = ClipsOf(SelectedCategory?.Id);

    private void OnClipSelected(object sender, SelectionChangedEventArgs e)
    {
        var clip = SelectedClip;
        ClipNameBox.Text = clip?.Name ?? "";
        ClipHotkeyBox.Text = clip?.Hotkey ?? "";
        // With no clip selected, the editors show blank text and a volume of 0.7.
        ClipVolumeSlider.Value = clip?.Volume ?? 0.7;
        ClipStartBox.Text = clip?.StartMs.ToString() ?? "";
        ClipEndBox.Text = clip?.EndMs?.ToString() ?? "";
        ClipLoopCheck.IsChecked = clip?.Loop;
        ClipBgmCheck.IsChecked = clip?.IsBgm;
        ClipRankedCheck.IsChecked = clip?.AllowInRankedMode;
        ClipCategoryCombo.SelectedItem = _categories.FirstOrDefault(c => c.Id == clip?.CategoryId);
        RefreshAnalysisText();
    }

    private void RefreshAnalysisText() =>
        AnalysisText.Text = _loudnessService.GetAnalysisStatusText(SelectedClip, _config.AudioNormalization, _analysisQueue.IsQueuedOrRunning(SelectedClip));

    private void OnImportClips(object sender, RoutedEventArgs e)
    {
        if (SelectedCategory is not { } category)
        {
            SetStatus("请先选择要导入到的分类。");
            return;
        }

        // Only mp3 and wav files are offered, and several can be picked at once.
        OpenFileDialog dialog = new() { Title = "导入音频", Filter = "音频文件|*.mp3;*.wav", Multiselect = true };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The gate checks the whole batch at once, using the number of files picked rather than
        // the number that end up imported.
        var gate = _featureGate.CanAddSoundEffects(_clips.Count, dialog.FileNames.Length);
        if (!gate.Allowed)
        {
            SetStatus(gate.Message);
            return;
        }

        var imported = 0;
        var errors = new List<string>();
        foreach (var file in dialog.FileNames)
        {
            try
            {
                // The file is copied into the library before the clip is added. A file that fails
                // is recorded, and the rest still import.
                var clip = new SoundClip
                {
                    Name = Path.GetFileNameWithoutExtension(file),
                    FilePath = _configService.CopyAudioFileToLibrary(file),
                    CategoryId = category.Id
                };
                _clips.Add(clip);
                _analysisQueue.Enqueue(clip, _config.AudioNormalization);
                imported++;
            }
            catch (Exception ex)
            {
                errors.Add($"{Path.GetFileName(file)}：{ex.Message}");
            }
        }

        // Saved once after the loop, even if every file failed.
        _configService.SaveClips(_clips);
        RefreshClipList();
        // The count message comes first, then each file's error, all joined into one line.
        SetStatus(string.Join("；", errors.Prepend($"已导入 {imported} 个音效。")));
    }

    private void OnDeleteTickedClips(object sender, RoutedEventArgs e)
    {
        // Ticked clips are collected from every category in the space, not only the one shown.
        var ticked = _clips.Where(c => c.IsSelectedForBatchDelete).ToList();
        if (ticked.Count == 0)
        {
            SetStatus("请先勾选要删除的音效。");
            return;
        }

        if (MessageBox.Show(this, $"确定删除 {ticked.Count} 个音效吗？音效库中的文件也会删除。", "删除音效", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        foreach (var clip in ticked)
        {
            // Playback stops before the library file is deleted.
            _player.Stop(clip.Id);
            _configService.TryDeleteLibraryFile(clip.FilePath);
            _clips.Remove(clip);
        }

        _configService.SaveClips(_clips);
        RefreshClipList();
        // Re-registered so the deleted clips' hotkeys stop working.
        RegisterHotkeys();
        SetStatus($"已删除 {ticked.Count} 个音效。");
    }

    private void OnSaveClip(object sender, RoutedEventArgs e)
    {
        if (SelectedClip is not { } clip)
        {
            SetStatus("请先选择音效。");
            return;
        }

        // Both trim fields must be valid before anything changes; otherwise the clip stays as it
        // was.
        if (!TryReadMilliseconds(ClipStartBox.Text, out var startMs) || !TryReadMilliseconds(ClipEndBox.Text, out var endMs))
        {
            SetStatus("裁剪时间必须是不小于 0 的整数毫秒。");
            return;
        }

        if (!TrySetHotkey(clip.Hotkey, ClipHotkeyBox.Text, hotkey => clip.Hotkey = hotkey))
        {
            return;
        }

        // A blank name keeps the old name.
        clip.Name = string.IsNullOrWhiteSpace(ClipNameBox.Text) ? clip.Name : ClipNameBox.Text.Trim();
        clip.Volume = (float)ClipVolumeSlider.Value;
        // A blank start means 0 and a blank end means null, so the clip has no end limit.
        clip.StartMs = startMs ?? 0;
        clip.EndMs = endMs;
        clip.Loop = ClipLoopCheck.IsChecked == true;
        clip.IsBgm = ClipBgmCheck.IsChecked == true;
        clip.AllowInRankedMode = ClipRankedCheck.IsChecked == true;
        // With no category selected, the clip stays in its current category; a new category moves
        // it out of the list shown.
        clip.CategoryId = (ClipCategoryCombo.SelectedItem as SoundCategory)?.Id ?? clip.CategoryId;
        _configService.SaveClips(_clips);
        RefreshClipList();
        RegisterHotkeys();
        SetStatus($"音效已保存：{clip.Name}");
    }

    // ---- Playing ----

    private void OnPlaySelectedClip(object sender, RoutedEventArgs e)
    {
        if (SelectedClip is { } clip)
        {
            PlayClip(clip);
        }
    }

    /// <summary>
    /// The safety profile decides first; the gain is the clip's loudness gain times its own and
    /// its category's volume. Only a play that started counts towards the cooldowns.
    /// </summary>
    private bool PlayClip(SoundClip clip)
    {
        // A refusal is shown in the status line and returns false, so PlayCategory does not move
        // on to the next clip.
        var decision = _safetyPolicy.CanPlay(clip);
        if (!decision.Allowed)
        {
            SetStatus(decision.Message);
            return false;
        }

        // A missing category counts as volume 1.
        var categoryVolume = _categories.FirstOrDefault(c => c.Id == clip.CategoryId)?.Volume ?? 1f;
        // For example, a loudness gain of 0.5, a clip volume of 0.8 and a category volume of 0.5
        // give a gain of 0.2.
        var gain = _loudnessService.GetAutoNormalizeGain(clip, _config.AudioNormalization) * clip.Volume * categoryVolume;
        try
        {
            // The current profile's MaxClipDurationSec is passed together with the gain.
            _player.Play(clip, _safetyPolicy.GetCurrentProfile().MaxClipDurationSec, gain);
        }
        catch (Exception ex)
        {
            SetStatus($"{clip.Name}：{ex.Message}");
            return false;
        }

        // Recorded only after Play returned without an exception.
        _safetyPolicy.RecordPlay(clip);
        // The clip is queued for analysis again after each successful play.
        _analysisQueue.Enqueue(clip, _config.AudioNormalization);
        RefreshPlayingList();
        RefreshAnalysisText();
        SetStatus($"正在播放：{clip.Name}");
        return true;
    }

    /// <summary>
    /// Sequential categories play their clips in name order from NextClipIndex, which moves on
    /// only after a clip really played.
    /// </summary>
    private void PlayCategory(SoundCategory category)
    {
        var clips = ClipsOf(category.Id);
        if (clips.Count == 0)
        {
            SetStatus($"分类「{category.Name}」中没有音效。");
            return;
        }

        // Every mode other than Sequential picks a random clip of the category.
        if (category.PlaybackMode != CategoryPlaybackModes.Sequential)
        {
            PlayClip(clips[Random.Shared.Next(clips.Count)]);
            return;
        }

        // The double modulo keeps the index in range for a stale or negative value. For example,
        // with 3 clips, 7 gives 1 and -1 gives 2.
        var index = ((category.NextClipIndex % clips.Count) + clips.Count) % clips.Count;
        if (PlayClip(clips[index]))
        {
            // The next index is saved only when the clip played; a refused play keeps the same
            // clip for the next press.
            category.NextClipIndex = (index + 1) % clips.Count;
            _configService.SaveCategories(_categories);
        }
    }

    /// <summary>
    /// The list is replaced only when its entries change, so a selection survives the timer.
    /// </summary>
    private void RefreshPlayingList()
    {
        var playing = _player.GetPlayingClips();
        // Before the first fill the list has no source, which counts as empty.
        var shown = PlayingList.ItemsSource as IReadOnlyList<PlayingClip> ?? [];
        // Compares the PlaybackId values in order; any difference in order or count replaces the
        // source.
        if (!playing.Select(p => p.PlaybackId).SequenceEqual(shown.Select(p => p.PlaybackId)))
        {
            PlayingList.ItemsSource = playing;
        }
    }

    private void OnStopSelectedPlayback(object sender, RoutedEventArgs e)
    {
        if (PlayingList.SelectedItem is not PlayingClip playing)
        {
            SetStatus("请先在播放列表中选择音效。");
            return;
        }

        // Stops by the entry's ClipId, the same id the delete path passes to Stop.
        _player.Stop(playing.ClipId);
        RefreshPlayingList();
        SetStatus($"已停止：{playing.Name}");
    }

    /// <summary>
    /// Each status text follows the player's return value, which tells whether anything was paused
    /// or resumed.
    /// </summary>
    private void OnPauseAll(object sender, RoutedEventArgs e) => SetStatus(_player.PauseAll() ? "已全部暂停。" : "没有正在播放的音效。");

    private void OnResumeAll(object sender, RoutedEventArgs e) => SetStatus(_player.ResumeAll() ? "已全部继续。" : "当前没有暂停的音效。");

    private void OnStopAll(object sender, RoutedEventArgs e)
    {
        _player.StopAll();
        RefreshPlayingList();
        SetStatus("已全部停止。");
    }

    // ---- Hotkeys ----

    private int HotkeyCount =>
        _clips.Count(c => !string.IsNullOrWhiteSpace(c.Hotkey)) + _categories.Count(c => !string.IsNullOrWhiteSpace(c.Hotkey));

    /// <summary>
    /// A new or changed hotkey passes the licence gate first; clearing one never needs it.
    /// </summary>
    private bool TrySetHotkey(string? current, string text, Action<string?> apply)
    {
        // Blank text clears the hotkey, and any other text is trimmed.
        var hotkey = string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        // Keeping the same hotkey, even with a change of letter case, skips the gate.
        if (hotkey is not null && !string.Equals(hotkey, current, StringComparison.OrdinalIgnoreCase))
        {
            // replacesExisting is true when the item already had a hotkey, so a change such as one
            // key combination to another is gated as a replacement rather than an addition.
            var gate = _featureGate.CanAddHotkey(HotkeyCount, replacesExisting: !string.IsNullOrWhiteSpace(current));
            if (!gate.Allowed)
            {
                SetStatus(gate.Message);
                return false;
            }
        }

        // Applies null as well, which clears the hotkey without any gate.
        apply(hotkey);
        return true;
    }

    private void RegisterHotkeys()
    {
        // The handle is zero until SourceInitialized, so the call from the constructor's
        // ReloadSpace does nothing and the SourceInitialized handler registers instead.
        if (new WindowInteropHelper(this).Handle == IntPtr.Zero)
        {
            return;
        }

        // Clip bindings come first and category bindings after them; only items with a non-blank
        // hotkey get one.
        var bindings = _clips.Where(c => !string.IsNullOrWhiteSpace(c.Hotkey))
            .Select(c => new HotkeyBinding { ActionId = HotkeyBinding.PlayClipAction, ClipId = c.Id, Gesture = c.Hotkey! })
            .Concat(_categories.Where(c => !string.IsNullOrWhiteSpace(c.Hotkey))
                .Select(c => new HotkeyBinding { ActionId = HotkeyBinding.PlayCategoryAction, CategoryId = c.Id, Gesture = c.Hotkey! }))
            .ToList();
        // Cleared before Register, because the RegistrationFailed handler adds to this list while
        // Register runs.
        _hotkeyFailures.Clear();
        _hotkeyService.Register(this, bindings);
        // The registration messages, or a placeholder when there are none, come first and each
        // failure follows, all on one line.
        HotkeyText.Text = string.Join("；", _hotkeyFailures.Prepend("快捷键：" + string.Join("，", _hotkeyService.LastRegistrationMessages.DefaultIfEmpty("无"))));
    }

    private void OnHotkeyPressed(HotkeyBinding binding)
    {
        // Targets are looked up by id in the current lists, so a binding whose clip or category is
        // gone does nothing; every other action id is treated as a clip.
        if (binding.ActionId == HotkeyBinding.PlayCategoryAction)
        {
            if (_categories.FirstOrDefault(c => c.Id == binding.CategoryId) is { } category)
            {
                PlayCategory(category);
            }
        }
        else if (_clips.FirstOrDefault(c => c.Id == binding.ClipId) is { } clip)
        {
            PlayClip(clip);
        }
    }

    // ---- Loudness ----

    private void OnSaveNormalization(object sender, RoutedEventArgs e)
    {
        // Both boxes must parse, using the current culture's number format, before anything
        // changes.
        if (!double.TryParse(CustomTargetBox.Text, out var customTarget) || !double.TryParse(TrimBox.Text, out var trim))
        {
            SetStatus("目标响度和微调必须是数字。");
            return;
        }

        var normalization = _config.AudioNormalization;
        normalization.Mode = SelectedTag(NormalizationModeCombo) ?? AudioNormalizationModes.Standard;
        normalization.CustomTargetLufs = customTarget;
        normalization.PeakProtectionEnabled = PeakProtectionCheck.IsChecked == true;
        normalization.AutoNormalizeTrimDb = trim;
        // ConfigService normalizes the values before saving, and the boxes are rewritten from the
        // result so they show what was stored.
        ConfigService.NormalizeAudioNormalizationConfig(normalization);
        _configService.SaveConfig(_config);
        CustomTargetBox.Text = normalization.CustomTargetLufs.ToString("0.#");
        TrimBox.Text = normalization.AutoNormalizeTrimDb.ToString("0.#");
        // Every clip is queued again under the new settings.
        QueueLibraryAnalysis();
        RefreshAnalysisText();
        SetStatus("响度设置已保存。");
    }

    // ---- Config spaces ----

    private void RefreshSpaces()
    {
        var spaces = _configService.SpaceService;
        // A copy of the space list, so the list control does not hold the service's own
        // collection.
        SpaceList.ItemsSource = spaces.Spaces.ToList();
        SpaceList.SelectedItem = spaces.ActiveSpace;
        // The default name is empty if the default id names no existing space.
        ActiveSpaceText.Text = $"当前空间：{spaces.ActiveSpace.Name}　默认：{spaces.GetSpace(spaces.DefaultSpaceId)?.Name}";
    }

    /// <summary>
    /// Runs one space action; any change of the active space reloads everything.
    /// </summary>
    private void RunSpaceAction(Func<string> action)
    {
        // Taken before the action runs so any switch inside it can be detected.
        var activeBefore = _configService.SpaceService.ActiveSpaceId;
        string message;
        try
        {
            // An exception becomes the status message, and the reload check still runs because the
            // action may have changed spaces before it failed.
            message = action();
        }
        catch (Exception ex)
        {
            message = ex.Message;
        }

        ReloadIfSpaceChanged(activeBefore);
        SetStatus(message);
    }

    private void ReloadIfSpaceChanged(string activeBefore)
    {
        if (_configService.SpaceService.ActiveSpaceId != activeBefore)
        {
            ReloadSpace();
        }
        else
        {
            RefreshSpaces();
        }
    }

    private bool CheckAdvancedFeature(string featureName)
    {
        var gate = _featureGate.CanUseAdvancedFeature(featureName);
        if (!gate.Allowed)
        {
            SetStatus(gate.Message);
        }

        return gate.Allowed;
    }

    private void OnSwitchSpace(object sender, RoutedEventArgs e)
    {
        if (SpaceList.SelectedItem is ConfigSpaceRecord space)
        {
            // The space is switched inside RunSpaceAction, whose id comparison then triggers the
            // full reload.
            RunSpaceAction(() =>
            {
                _configService.SwitchSpace(space.Id);
                return $"已切换到：{space.Name}";
            });
        }
    }

    private void OnSetDefaultSpace(object sender, RoutedEventArgs e)
    {
        if (SpaceList.SelectedItem is ConfigSpaceRecord space)
        {
            RunSpaceAction(() =>
            {
                _configService.SpaceService.SetDefaultSpace(space.Id);
                return $"默认空间：{space.Name}";
            });
        }
    }

    private void OnDeleteSpace(object sender, RoutedEventArgs e)
    {
        // Does nothing unless a space is selected and the user confirms the deletion.
        if (SpaceList.SelectedItem is not ConfigSpaceRecord space ||
            MessageBox.Show(this, $"确定删除配置空间「{space.Name}」及其音效库吗？", "删除配置空间", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
        {
            return;
        }

        RunSpaceAction(() =>
        {
            // After the deletion, EnsureActiveSpaceSeedFiles runs before the reload check reads
            // the active space.
            _configService.SpaceService.DeleteSpace(space.Id);
            _configService.EnsureActiveSpaceSeedFiles();
            return $"已删除：{space.Name}";
        });
    }

    private void OnRenameSpace(object sender, RoutedEventArgs e)
    {
        if (SpaceList.SelectedItem is ConfigSpaceRecord space)
        {
            RunSpaceAction(() =>
            {
                // The new name is read from the shared name box, which creating and duplicating a
                // space also use.
                _configService.SpaceService.RenameSpace(space.Id, SpaceNameBox.Text);
                return $"已重命名为：{space.Name}";
            });
        }
    }

    private void OnCreateBlankSpace(object sender, RoutedEventArgs e)
    {
        if (CheckAdvancedFeature("新建配置空间"))
        {
            RunSpaceAction(() =>
            {
                // The new space is created and switched to within one action, so the reload
                // follows.
                var space = _configService.SpaceService.CreateBlankSpace(SpaceNameBox.Text);
                _configService.SwitchSpace(space.Id);
                return $"已新建并切换到：{space.Name}";
            });
        }
    }

    private void OnDuplicateSpace(object sender, RoutedEventArgs e)
    {
        if (CheckAdvancedFeature("复制配置空间"))
        {
            RunSpaceAction(() =>
            {
                var spaces = _configService.SpaceService;
                // A blank name box names the copy after the active space with a suffix added.
                var name = string.IsNullOrWhiteSpace(SpaceNameBox.Text) ? $"{spaces.ActiveSpace.Name} 副本" : SpaceNameBox.Text;
                var copy = spaces.DuplicateSpace(spaces.ActiveSpace, name);
                _configService.SwitchSpace(copy.Id);
                return $"已复制并切换到：{copy.Name}";
            });
        }
    }

    private async void OnImportPackage(object sender, RoutedEventArgs e)
    {
        var code = PackageCodeBox.Text.Trim();
        if (code.Length == 0)
        {
            SetStatus("请输入配置包分享码。");
            return;
        }

        if (!CheckAdvancedFeature("导入配置包"))
        {
            return;
        }

        // The import mode comes from the clicked button's Tag, which must hold a
        // ConfigPackageImportMode name.
        var mode = Enum.Parse<ConfigPackageImportMode>((string)((Button)sender).Tag);
        var activeBefore = _configService.SpaceService.ActiveSpaceId;
        string? zipPath = null;
        try
        {
            SetStatus("正在下载配置包...");
            // The share code is resolved to metadata first, and the package is then downloaded to
            // a temporary zip.
            var package = await _authApiClient.ResolveConfigPackageAsync(code);
            zipPath = await _authApiClient.DownloadConfigPackageAsync(package);
            var space = _configService.ImportConfigPackage(zipPath, package, mode);
            SetStatus($"已导入配置包「{package.Name}」{package.Version}，当前空间：{space.Name}");
        }
        catch (Exception ex)
        {
            SetStatus($"导入配置包失败：{ex.Message}");
        }
        finally
        {
            // The temporary zip is deleted whether or not the import worked, and a failed delete
            // is ignored.
            if (zipPath is not null)
            {
                try { File.Delete(zipPath); } catch { }
            }
        }

        // Runs after both success and failure, because an import can change the active space.
        ReloadIfSpaceChanged(activeBefore);
    }

    // ---- End ----

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // The timers stop first, so no tick reaches the player or the routing after they are
        // disposed.
        _playingTimer.Stop();
        _routingRestartTimer.Stop();
        // Hotkeys are released before the audio objects are disposed, and the HTTP client is
        // released last.
        _hotkeyService.Dispose();
        _outputRouter.Dispose();
        _micCapture.Dispose();
        _player.Dispose();
        _analysisQueue.Dispose();
        _deviceManager.Dispose();
        _authApiClient.Dispose();
    }
}
