/*
 * Watches running processes for any program named in the saved settings' RecordingApplications
 * list and reports changes through RecordingStatusChanged. The constructor takes an initial
 * reading. Start launches a loop that rechecks every two seconds and raises the event with the new
 * state only when it differs from the last one. Stop cancels that loop and waits up to five
 * seconds. Dispose calls Stop and releases the token source.
 */
using System.Diagnostics;
using System.IO;
using TeleprompterApp.Models;

namespace TeleprompterApp.Services;

public class RecordingDetectionService : IDisposable
{
    /// <summary>
    /// Makes a second Start a no-op while the loop is running.
    /// </summary>
    private bool _isRunning;
    private Task? _detectionTask;
    private CancellationTokenSource? _cancellationTokenSource;
    private bool _isCurrentlyRecording;
    private bool _disposed;

    /// <summary>
    /// The bool argument is the new recording state.
    /// </summary>
    public event EventHandler<bool>? RecordingStatusChanged;

    public bool IsCurrentlyRecording => _isCurrentlyRecording;

    public RecordingDetectionService()
    {
        // The initial reading means the loop raises the event only on a real change, not on its
        // first pass.
        _isCurrentlyRecording = CheckRecordingStatus();
    }

    public void Start()
    {
        if (_isRunning) return;

        _isRunning = true;
        _cancellationTokenSource = new CancellationTokenSource();
        // The first check runs synchronously inside Start, up to the first await.
        _detectionTask = MonitorRecordingProcesses(_cancellationTokenSource.Token);
    }

    public void Stop()
    {
        _isRunning = false;
        _cancellationTokenSource?.Cancel();
        try
        {
            // Wait gives up after five seconds and returns false without throwing if the loop has
            // not ended.
            _detectionTask?.Wait(5000);
        }
        catch (OperationCanceledException)
        {
            // Expected when cancellation is requested
        }
        catch (AggregateException ex) when (ex.InnerException is OperationCanceledException)
        {
            // Expected when cancellation is requested (wrapped in an AggregateException)
        }
    }

    private async Task MonitorRecordingProcesses(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                bool currentStatus = CheckRecordingStatus();
                
                if (currentStatus != _isCurrentlyRecording)
                {
                    _isCurrentlyRecording = currentStatus;
                    RecordingStatusChanged?.Invoke(this,currentStatus);
                }

                // Cancelling during this delay throws OperationCanceledException, which the catch
                // below turns into a clean exit.
                await Task.Delay(2000, cancellationToken); // Check every 2 seconds
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Log the error but continue monitoring
                System.Diagnostics.Debug.WriteLine($"Recording detection error: {ex.Message}");
                // After an error the loop waits five seconds instead of two. Cancelling here is
                // not caught inside the loop, so the task ends as cancelled; Stop's catch blocks
                // absorb that.
                await Task.Delay(5000, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Reloads settings on every poll, so edits to the application list take effect within one
    /// interval.
    /// </summary>
    private bool CheckRecordingStatus()
    {
        try
        {
            var settings = AppSettings.Load();
            
            // Collect the names of all running processes
            var runningProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each Process object holds a handle, which is why all of them are disposed in the
            // finally block even if collecting names fails.
            var processes = Process.GetProcesses();
            try
            {
                foreach (var p in processes)
                {
                    try { runningProcessNames.Add(p.ProcessName); }
                    catch (UnauthorizedAccessException) { }
                    catch { }
                }
            }
            finally
            {
                foreach (var p in processes) p.Dispose();
            }

            foreach (var configName in settings.RecordingApplications)
            {
                if (string.IsNullOrWhiteSpace(configName)) continue;
                
                // Get base name without extension
                string cleanName = Path.GetFileNameWithoutExtension(configName).Trim();
                
                if (runningProcessNames.Contains(cleanName))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception)
        {
            // Any failure counts as not recording, so a broken settings file or process query
            // never hides the window.
            return false;
        }
    }

    public void Dispose()
    {
        // Guards against disposing twice; the flag is set only after Stop has returned.
        if (_disposed) return;

        Stop();
        _cancellationTokenSource?.Dispose();
        _disposed = true;
        GC.SuppressFinalize(this);
    }
}
