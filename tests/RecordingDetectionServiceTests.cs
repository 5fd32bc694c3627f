/*
 * Starts RecordingDetectionService, runs a copy of /bin/sleep named obs64, and expects
 * RecordingStatusChanged to report true when it starts and false after it ends, each within ten
 * seconds.
 */
using System.Diagnostics;
using TeleprompterApp.Services;
using Xunit;

namespace TeleprompterApp.Tests;

public class RecordingDetectionServiceTests : AppDataFolder
{
    [Fact]
    public void ARecorderFromTheDefaultListStartingAndEndingIsReported()
    {
        // A harmless program under a recorder's name.
        var fakeRecorder = Path.Combine(Root, "obs64");
        File.Copy("/bin/sleep", fakeRecorder);
        // A BlockingCollection lets the test wait, with a timeout, for events from whatever thread
        // raises them.
        var changes = new System.Collections.Concurrent.BlockingCollection<bool>();
        using var service = new RecordingDetectionService();
        service.RecordingStatusChanged += (_, recording) => changes.Add(recording);
        service.Start();

        using var process = Process.Start(fakeRecorder, "60");
        try
        {
            Assert.True(changes.TryTake(out var started, TimeSpan.FromSeconds(10)));
            Assert.True(started);
        }
        finally
        {
            // Killed in finally so the 60-second sleep never outlives a failed assertion.
            process.Kill();
            process.WaitForExit();
        }
        Assert.True(changes.TryTake(out var ended, TimeSpan.FromSeconds(10)));
        Assert.False(ended);
    }
}
