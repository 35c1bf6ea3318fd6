/*
 * Starts the Avalonia application and moves it from a splash screen to the main UI. Initialize
 * loads the XAML under a dark theme and sets up the window icon.
 * OnFrameworkInitializationCompleted then loads settings once and passes that same object to the
 * support-file helpers, Android storage setup and the theme. On Android it also saves the settings
 * back. It then shows a splash window on desktop or a splash view on single-view platforms. That
 * splash's Opened or AttachedToVisualTree event starts building the main UI, which replaces the
 * splash. Only a XAML load failure stops startup; failures in the other optional steps are logged
 * and skipped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Alignment;
using CloudSync2;
using Platform;
using GalriNor.App.Models;
using GalriNor.App.ViewModels;
using GalriNor.App.Views;

namespace GalriNor.App;

/// <summary>
/// Application entry point; the lifetime type chosen by the host decides which splash-to-main path
/// runs.
/// </summary>
public class App : global::Avalonia.Application
{
    public override void Initialize()
    {
        AppLogger.RecordMessage("Application initialization started");
        AppLogger.HookUiThreadExceptions();
        AppLogger.RecordMessage("Starting application initialization - setting RequestedThemeVariant to Dark");
        try
        {
            // Dark is set before the XAML loads and stays in effect until the saved theme is
            // applied later in OnFrameworkInitializationCompleted.
            RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
            AppLogger.RecordMessage("Starting XAML initialization...");
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            AppLogger.RecordMessage("XAML initialization completed.");
        }
        catch (Exception ex)
        {
            AppLogger.LogException(ex, "Application initialization failed");
            // A XAML failure is rethrown because nothing can run without it, while an icon failure
            // below is only logged.
            throw;
        }

        try
        {
            AppLogger.RecordMessage("Starting window icon setup");
            WindowIconHelper.EnsureIcon();
            AppLogger.RecordMessage("Window icon setup completed");
        }
        catch (Exception iconEx)
        {
            AppLogger.LogException(iconEx, "Window icon setup failed");
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        AppLogger.RecordMessage("Framework initialization started");

        // Load theme before creating any windows
        var settingsService = new SettingsStore();
        AppLogger.RecordMessage("Loading settings");
        // This single settings instance is mutated by the helpers and the Android bootstrapper,
        // then read for the theme, so the order of these calls matters.
        AppSettings currentSettings = settingsService.Load();
        SupportFilesHelper.EnsureSupportSettings(currentSettings, null);
        SupportFilesHelper.ApplySupportRoot(currentSettings, null);
        if (OperatingSystem.IsAndroid())
        {
            try
            {
                // GetAwaiter().GetResult() blocks here until Android storage is ready, so settings
                // and the support root are final before any window or view exists. The log
                // callback writes synchronously and returns an already completed task.
                var initialization = new StorageBootstrapper(null)
                    .InitializeAndroidFileSystemAsync(
                        currentSettings,
                        settingsService,
                        message =>
                        {
                            AppLogger.WriteLog(message);
                            return Task.CompletedTask;
                        },
                        CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();

                // The bootstrapper reports some problems through ErrorMessage rather than by
                // throwing; such problems are logged and startup continues.
                if (!string.IsNullOrWhiteSpace(initialization.ErrorMessage))
                {
                    AppLogger.WriteLog(initialization.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                AppLogger.LogException(ex, "App.AndroidStorageInitFailed");
            }

            // Saving happens even when initialization threw, so any changes the bootstrapper made
            // to currentSettings before failing are still persisted.
            settingsService.Save(currentSettings);
            AppLogger.WriteLog("Android support file root: " + SupportFileLocator.Shared.SupportFilesRoot);
        }

        try
        {
            // Clearing the cache makes the font manager reload, so the count logged next reflects
            // the files found after the support root was set.
            FontManager.Shared.ClearCache();
            AppLogger.WriteLog($"Shared fonts initialized ({FontManager.Shared.LoadedFontFiles.Count} files loaded)");
        }
        catch (Exception fontInitEx)
        {
            AppLogger.LogException(fontInitEx, "Failed to initialize shared fonts");
        }

        AppLogger.RecordMessage("Loading theme from settings");

        try {
            AppThemeConverter.ApplyTheme(currentSettings.AppTheme);
            AppLogger.WriteLog("Theme manager initialized with saved theme: " + AppThemeConverter.ResolveTheme(currentSettings.AppTheme));
            AppLogger.RecordMessage("Application theme variant updated successfully");
        } catch (Exception ex2) {
            AppLogger.LogException(ex2, "Failed to update application theme variant - falling back to dark");
            // Fallback to dark
            RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
            AppLogger.RecordMessage("Application theme variant updated successfully");
        }

        // Desktop gets a real splash window; the main window is built only after the splash has
        // opened.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            AppLogger.RecordMessage("Desktop application detected - using async UI open after splash");
            WindowFitter.Initialize();
            var splashWindow = new SplashWindow();
            splashWindow.Opened += async (_, _) =>
            {
                await OpenMainWindowAsync(desktop, splashWindow);
            };
            // The splash is the lifetime's MainWindow only until OpenMainWindowAsync assigns the
            // real one.
            desktop.MainWindow = splashWindow;
            AppLogger.RecordMessage("Splash window prepared for desktop application");
        }
        else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewApplicationLifetime)
        {
            AppLogger.RecordMessage("Single-view application detected - scheduling splash window");
            var splashContent = new SplashView
            {
                DataContext = new SplashWindowViewModel()
            };

            // AttachedToVisualTree can fire again if the splash view is detached and reattached;
            // this flag makes the main view open only once.
            var hasOpenedMainView = false;
            splashContent.AttachedToVisualTree += async (_, _) =>
            {
                if (hasOpenedMainView)
                {
                    return;
                }

                hasOpenedMainView = true;
                await OpenMainViewAsync(singleViewApplicationLifetime);
            };

            singleViewApplicationLifetime.MainView = splashContent;
            AppLogger.RecordMessage("Splash view prepared for single-view application");
        }

        AppLogger.RecordMessage("Framework initialization completed");
        base.OnFrameworkInitializationCompleted();
        AppLogger.RecordMessage("Base framework initialization completed");
    }

    /// <summary>
    /// Runs after the splash opens: a short yield, file association registration, main window
    /// creation, then a wait so the splash stays up for at least 1400 ms measured from startedAt.
    /// </summary>
    private static async Task OpenMainWindowAsync(IClassicDesktopStyleApplicationLifetime desktop, Window splashWindow)
    {
        var startedAt = DateTimeOffset.UtcNow;
        AppLogger.RecordMessage("Desktop startup sequence started");
        // This first await returns control to the dispatcher before the heavier setup work starts.
        await Task.Delay(150);

        try
        {
            AppLogger.RecordMessage("Registering file associations");
            FileAssociationRegistrar.Register();
            AppLogger.RecordMessage("File associations registered");
        }
        catch (Exception registerEx)
        {
            AppLogger.LogException(registerEx, "Failed to register file associations");
        }

        AppLogger.RecordMessage("Creating main window");
        var mainWindow = CreateMainWindow();
        desktop.MainWindow = mainWindow;
        AppLogger.RecordMessage("Main window assigned to desktop lifetime");

        try
        {
            AppLogger.RecordMessage("Applying window icons");
            WindowIconHelper.ApplyIconToWindows(desktop);
            AppLogger.RecordMessage("Window icons applied");
        }
        catch (Exception iconEx)
        {
            AppLogger.LogException(iconEx, "Failed to apply window icons");
        }

        // Example: if registration and window creation finish 400 ms after startedAt, the method
        // waits another 1000 ms; if they take 2 s, it does not wait.
        var elapsed = DateTimeOffset.UtcNow - startedAt;
        var minimumSplashTime = TimeSpan.FromMilliseconds(1400);
        if (elapsed < minimumSplashTime)
        {
            await Task.Delay(minimumSplashTime - elapsed);
        }

        // The main window is shown before the splash closes, so a window is always open and the
        // closing splash is no longer the lifetime's MainWindow.
        mainWindow.Show();
        AppLogger.RecordMessage("Main window shown");
        splashWindow.Close();
        AppLogger.RecordMessage("Splash window closed");
    }

    /// <summary>
    /// The single-view path waits a fixed 1400 ms, then runs three UI-thread steps 80 ms apart:
    /// create the view, attach it, then create and bind its view model.
    /// </summary>
    private static async Task OpenMainViewAsync(ISingleViewApplicationLifetime lifetime)
    {
        AppLogger.RecordMessage("Single-view startup sequence started");
        await Task.Delay(1400);

        MainView? mainView = null;
        await OnUiThreadAsync(() =>
        {
            AppLogger.RecordMessage("Creating main view");
            mainView = new MainView();
            AppLogger.RecordMessage("Main view created");
        });

        await Task.Delay(80);

        await OnUiThreadAsync(() =>
        {
            // The view is attached before it has a DataContext; the view model is bound in the
            // next step.
            lifetime.MainView = mainView;
            AppLogger.RecordMessage("Main view attached");
        });

        await Task.Delay(80);

        await OnUiThreadAsync(() =>
        {
            AppLogger.RecordMessage("Creating main view model");
            var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
            AppLogger.RecordMessage("Main view model created");
            // mainView is non-null here because the creating step was awaited to completion first.
            mainView!.DataContext = viewModel;
            AppLogger.RecordMessage("Main view model bound");
        });
    }

    private static MainWindow CreateMainWindow()
    {
        AppLogger.RecordMessage("Creating main window instance");
        var window = new MainWindow();
        window.Opened += (_, _) =>
        {
            AppLogger.RecordMessage("Main window opened");
        };
        AppLogger.RecordMessage("Main window instance created");
        AppLogger.RecordMessage("Creating main window view model");
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        AppLogger.RecordMessage("Main window view model created");
        window.DataContext = viewModel;
        AppLogger.RecordMessage("Main window view model bound");
        return window;
    }

    /// <summary>
    /// Builds the view and binds a view model in one synchronous call, matching what
    /// OpenMainViewAsync does in separate steps.
    /// </summary>
    private static Control CreateMainView()
    {
        AppLogger.RecordMessage("Creating main view");
        var view = new MainView();
        AppLogger.RecordMessage("Main view created");
        AppLogger.RecordMessage("Creating main view model");
        var viewModel = new MainWindowViewModel(null, null, null, null, null, null, null);
        AppLogger.RecordMessage("Main view model created");
        view.DataContext = viewModel;
        AppLogger.RecordMessage("Main view model bound");
        return view;
    }

    /// <summary>
    /// Posts the action to the UI thread at Background priority and returns a task that completes
    /// after the action runs. If the action throws, the exception goes into the task, so the
    /// awaiting caller sees it. RunContinuationsAsynchronously stops the caller's continuation from
    /// running inline inside the dispatcher callback.
    /// </summary>
    private static Task OnUiThreadAsync(Action action)
    {
        var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                action();
                completionSource.SetResult();
            }
            catch (Exception exception)
            {
                completionSource.SetException(exception);
            }
        }, DispatcherPriority.Background);

        return completionSource.Task;
    }
}
