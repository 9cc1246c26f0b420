/*
 * Drives the launcher window. On load it asks the patch engine for version info and shows the
 * server state, version, news and an optional remote background. It then either patches the game
 * or reports it current, and finally turns the play button into a launch or retry control. The
 * engine reports status and progress through three events, and each handler moves its update onto
 * the UI thread with Dispatcher.Invoke. The play button's caption doubles as state: the retry
 * caption reruns the whole check, and any other enabled caption launches the game and shuts the
 * application down.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValdaBex;

public partial class MainWindow : Window
{
    private readonly PatcherEngine _patcherEngine;
    /// <summary>
    /// Holds the latest server response. It is null after a failed check, and in that case the play
    /// button stays disabled and the routine returns early.
    /// </summary>
    private VersionCheckResponse? _versionInfo;

    public MainWindow()
    {
        InitializeComponent();

        _patcherEngine = new PatcherEngine();
        // These subscriptions exist before the Loaded handler starts the check, because
        // CheckVersionAsync raises its events while it is running.
        _patcherEngine.StatusChanged += PatcherEngine_StatusChanged;
        _patcherEngine.ProgressChanged += PatcherEngine_ProgressChanged;
        _patcherEngine.VersionCheckCompleted += PatcherEngine_VersionCheckCompleted;

        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await RunUpdateCheckRoutineAsync();
    }

    /// <summary>
    /// Runs on first load and again from the retry button. It disables the play button first so a
    /// launch cannot start while checking or patching. Every path that finishes sets the caption
    /// that PlayButton_Click later reads.
    /// </summary>
    private async Task RunUpdateCheckRoutineAsync()
    {
        PlayButton.IsEnabled = false;
        PlayButton.Content = "KONTROL EDİLİYOR";

        // During this call the engine's VersionCheckCompleted handler writes a shorter version
        // string, and the assignment further down then replaces it with the form that includes the
        // build number.
        _versionInfo = await _patcherEngine.CheckVersionAsync();

        if (_versionInfo == null)
        {
            StatusText.Text = "Güncelleme sunucusuna bağlanılamadı! Lütfen internet bağlantınızı kontrol edin.";
            ServerStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
            PlayButton.IsEnabled = false;
            PlayButton.Content = "BAĞLANTI HATASI";
            return;
        }

        // Apply info to UI
        if (_versionInfo.server_online)
        {
            ServerStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
        }
        else
        {
            ServerStatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
        }

        VersionText.Text = $"v{_versionInfo.latest_version} (Build #{_versionInfo.latest_build})";

        if (!string.IsNullOrWhiteSpace(_versionInfo.release_notes))
        {
            NewsBodyText.Text = _versionInfo.release_notes;
        }

        if (!string.IsNullOrWhiteSpace(_versionInfo.message))
        {
            NewsTitleText.Text = _versionInfo.message;
        }

        // Load background image dynamically if URL is present
        if (!string.IsNullOrWhiteSpace(_versionInfo.background_url))
        {
            // The task is not awaited, so patching starts without waiting for the image, and the
            // task catches its own exceptions.
            _ = LoadBackgroundImageAsync(_versionInfo.background_url);
        }

        if (_versionInfo.has_update)
        {
            PlayButton.Content = "GÜNCELLENİYOR";

            // Both outcomes re-enable the button. The failure caption is the exact string
            // PlayButton_Click compares to decide on a rerun.
            bool success = await _patcherEngine.StartPatchAsync(_versionInfo);

            if (success)
            {
                PlayButton.IsEnabled = true;
                PlayButton.Content = "OYUNA BAŞLA";
            }
            else
            {
                PlayButton.IsEnabled = true;
                PlayButton.Content = "TEKRAR DENE";
            }
        }
        else
        {
            StatusText.Text = "Oyun güncel!";
            // No patch runs on this branch, so no progress event fills the bar and it is set to
            // full here.
            UpdateProgressBar(100);
            PlayButton.IsEnabled = true;
            PlayButton.Content = "OYUNA BAŞLA";
        }
    }

    private async Task LoadBackgroundImageAsync(string url)
    {
        try
        {
            using var httpClient = new HttpClient();
            var bytes = await httpClient.GetByteArrayAsync(url);
            using var stream = new MemoryStream(bytes);

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole image during EndInit, so the stream can be disposed when
            // the method exits. Freeze makes the bitmap usable from the UI thread whatever thread
            // this continuation runs on.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();

            Dispatcher.Invoke(() =>
            {
                BackgroundImage.Source = bitmap;
            });
        }
        catch (Exception)
        {
            // Background image download failed or no image provided, keeping default background
        }
    }

    private void PatcherEngine_StatusChanged(object? sender, string statusMessage)
    {
        // Engine events may arrive off the UI thread. Invoke runs the update on the UI thread and
        // blocks the caller until it finishes.
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = statusMessage;
        });
    }

    private void PatcherEngine_ProgressChanged(object? sender, PatchProgressEventArgs e)
    {
        Dispatcher.Invoke(() =>
        {
            StatusText.Text = e.StatusMessage;
            SpeedText.Text = e.SpeedText;
            // The percentage is formatted with no decimals, so 37.6 is shown as 38%.
            PercentageText.Text = $"{e.ProgressPercentage:F0}%";
            UpdateProgressBar(e.ProgressPercentage);
        });
    }

    private void PatcherEngine_VersionCheckCompleted(object? sender, VersionCheckResponse info)
    {
        Dispatcher.Invoke(() =>
        {
            if (!string.IsNullOrEmpty(info.latest_version))
            {
                VersionText.Text = "v" + info.latest_version;
            }
        });
    }

    /// <summary>
    /// Sizes the fill element as a fraction of its parent's measured width, falling back to 600
    /// before layout has given the parent a width. For example, 45 with a 400-wide parent gives
    /// 180, while values above 100 or below 0 clamp to 400 and 0.
    /// </summary>
    private void UpdateProgressBar(double percentage)
    {
        var maxWidth = 600.0;
        if (ProgressBarFill.Parent is FrameworkElement parent && parent.ActualWidth > 0)
        {
            maxWidth = parent.ActualWidth;
        }

        double targetWidth = Math.Max(0, Math.Min(maxWidth, (percentage / 100.0) * maxWidth));
        ProgressBarFill.Width = targetWidth;
    }

    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        // The retry state is recognised only by this exact caption text, so it must stay equal to
        // the caption set after a failed patch.
        if (PlayButton.Content?.ToString() == "TEKRAR DENE")
        {
            await RunUpdateCheckRoutineAsync();
            return;
        }

        // The application shuts down only after the process has started. On failure the engine has
        // also posted its reason to the status text.
        if (_patcherEngine.LaunchGame())
        {
            // Gracefully close the launcher
            Application.Current.Shutdown();
        }
        else
        {
            MessageBox.Show("Oyun başlatılamadı. Lütfen '1v1Client.exe' dosyasının oyun dizininde olduğunu doğrulayın.", "Başlatma Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void HeaderBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, so this guard skips it otherwise.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Application.Current.Shutdown();
    }
}
