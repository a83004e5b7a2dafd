using ScanRepeater.Common;

namespace ScanRepeater.Sender.Tests;

public sealed class GuardTests
{
    [Fact]
    public void A_second_start_asks_the_first_to_show_itself()
    {
        // A unique name keeps this guard apart from other runs and other tests.
        string name = "ScanRepeater.Tests." + Guid.NewGuid().ToString("N");
        using var ui = new UiThread(() => new Form());
        int shownOnThread = -1, uiThread = ui.Invoke(() => Environment.CurrentManagedThreadId);
        using (var first = SingleInstanceGuard.Create(name))
        {
            Assert.True(first.IsPrimary);
            first.StartActivationListener(ui.Form, () => shownOnThread = Environment.CurrentManagedThreadId);
            using (var second = SingleInstanceGuard.Create(name))
            {
                Assert.False(second.IsPrimary);
                Assert.True(second.NotifyPrimary());
            }
            // The show callback must run on the UI thread, not on the listener's thread.
            TestSupport.WaitUntil(() => Volatile.Read(ref shownOnThread) == uiThread);
        }

        // Once the first guard is disposed, the name can be taken as primary again.
        using var afterFirstEnded = SingleInstanceGuard.Create(name);
        Assert.True(afterFirstEnded.IsPrimary);
    }
}
