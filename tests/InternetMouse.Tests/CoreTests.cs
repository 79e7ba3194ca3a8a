using System.Security.Cryptography;
using InternetMouse.Core.Input;
using InternetMouse.Core.Security;
using InternetMouse.Core.Session;
using static InternetMouse.Tests.SendInputLog;

namespace InternetMouse.Tests;

public class CoreTests
{
    [Fact]
    public void Trust_store_keeps_devices_encrypted_on_disk()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "trusted_devices.dat");
        var store = new DpapiTrustStore(path);
        TrustedDevice Device(string id, string fingerprint, DateTime pairedAt) =>
            new() { DeviceId = id, DisplayName = id, Fingerprint = fingerprint, PublicKey = [1], PairedAt = pairedAt };

        store.AddDevice(Device("a", "AAAA", DateTime.UtcNow));
        store.AddDevice(Device("b", "bbbb", DateTime.UtcNow.AddDays(-40)));
        store.TouchLastConnected("a", "Pixel");

        var reread = new DpapiTrustStore(path);
        Assert.Equal("Pixel", reread.FindByFingerprint("aaaa")?.DisplayName);
        Assert.NotNull(reread.FindByFingerprint("aaaa")?.LastConnectedAt);
        Assert.Equal("bbbb", reread.FindByDeviceId("B")?.Fingerprint);
        Assert.DoesNotContain("bbbb", File.ReadAllText(path));

        Assert.Equal(1, store.RemoveInactive(TimeSpan.FromDays(30)));
        Assert.Null(store.FindByDeviceId("b"));
        store.RemoveDevice("a");
        Assert.Empty(store.LoadAll());
        store.AddDevice(Device("c", "cccc", DateTime.UtcNow));
        store.Clear();
        Assert.Empty(store.LoadAll());

        // A store that can't be read is not overwritten by a change.
        File.WriteAllBytes(path, [1, 2, 3]);
        Assert.Empty(store.LoadAll());
        Assert.ThrowsAny<CryptographicException>(() => store.AddDevice(Device("d", "dddd", DateTime.UtcNow)));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(path));
    }

    [Fact]
    public void Pairing_code_format_match_expiry_attempts_and_invalidation()
    {
        var generator = new PairingCodeGenerator { ExpirationSeconds = 10 };
        var code = generator.Generate();
        Assert.Matches("^[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}$", code);
        Assert.InRange(generator.RemainingTime.TotalSeconds, 55, 60);
        Assert.True(generator.Validate(code.Replace("-", "").ToLowerInvariant()));

        generator.ExpirationSeconds = 100_000;
        code = generator.Generate();
        Assert.InRange(generator.RemainingTime.TotalSeconds, 3595, 3600);
        for (var i = 0; i < PairingCodeGenerator.MaxAttempts; i++)
            Assert.False(generator.Validate("WRONG-CODE"));
        Assert.False(generator.Validate(code));

        code = generator.Generate();
        generator.Invalidate();
        Assert.False(generator.Validate(code));
        Assert.Equal(TimeSpan.Zero, generator.RemainingTime);
    }

    [Fact]
    public async Task Coalescer_merges_moves_keeps_order_and_drops_moves_when_full()
    {
        var coalescer = new EventCoalescer(windowMs: 100);
        var ready = new List<ProtocolMessage>();
        var button = new MouseButtonMessage(3, 0, MouseButton.Left, ButtonAction.Down, 1);
        coalescer.MessageReady += ready.Add;

        coalescer.Enqueue(new MouseMoveMessage(1, 0, 3, 4));
        coalescer.Enqueue(new MouseMoveMessage(2, 0, 2, -1));
        coalescer.Enqueue(button);
        Assert.Equal([new MouseMoveMessage(2, 0, 5, 3), button], ready);
        coalescer.Enqueue(new MouseMoveMessage(4, 0, 1, 1));
        await Phone.Eventually(() => ready.Count == 3);
        Assert.Equal(new MouseMoveMessage(4, 0, 1, 1), ready[2]);

        // Steady moves, each within the window of the one before, still go out every window.
        for (var i = 0; i < 20; i++)
        {
            coalescer.Enqueue(new MouseMoveMessage(5 + i, 0, 1, 0));
            await Task.Delay(20);
        }
        Assert.True(ready.Count >= 5);

        // With no one taking messages the queue fills; the next message then drops the moves.
        var full = new EventCoalescer();
        for (var i = 0; i < EventCoalescer.MaxQueueSize / 2; i++)
        {
            full.Enqueue(new MouseMoveMessage(i, 0, 1, 0));
            full.Enqueue(button);
        }
        full.Enqueue(new ReleaseAllMessage(9, 0));
        ready.Clear();
        full.MessageReady += ready.Add;
        full.Flush();
        Assert.Equal(EventCoalescer.MaxQueueSize / 2 + 1, ready.Count);
        Assert.DoesNotContain(ready, m => m is MouseMoveMessage);
        Assert.IsType<ReleaseAllMessage>(ready[^1]);
    }

    [Fact]
    public async Task Watchdog_fires_once_unless_heartbeats_defer_or_stop_it()
    {
        var fired = 0;
        using var watchdog = new HeartbeatWatchdog(() => Interlocked.Increment(ref fired));
        watchdog.Start(600);
        await Task.Delay(300);
        watchdog.RecordHeartbeat();
        await Task.Delay(450);
        Assert.Equal(0, fired);
        await Task.Delay(700);
        Assert.Equal(1, fired);

        watchdog.Start(200);
        watchdog.Stop();
        await Task.Delay(500);
        Assert.Equal(1, fired);
    }

    [Fact]
    public void Keys_go_as_characters_or_virtual_keys_by_keyboard_mode()
    {
        Clear();
        var tracker = new PressedStateTracker();
        KeyEventMessage KeyDown(int code, char character, int metaState = 0) =>
            new(1, 0, KeyAction.Down, code, 0, character, metaState, 0);

        tracker.ApplyKeyEvent(KeyDown(29, 'a'));              // Hybrid: the character
        tracker.ApplyKeyEvent(KeyDown(30, 'b', 0x1000));      // Hybrid with Ctrl: the virtual key
        tracker.ApplyKeyboardSettings(KeyboardMode.Physical, KeyboardLayout.Us);
        tracker.ApplyKeyEvent(KeyDown(31, 'c'));              // Physical: the virtual key
        tracker.ApplyKeyEvent(KeyDown(21, '\0'));             // an extended key
        tracker.ApplyKeyEvent(KeyDown(55, ','));              // no mapping: the character
        tracker.ApplyKeyEvent(KeyDown(0, '\0'));              // neither: ignored
        tracker.ApplyKeyEvent(new KeyEventMessage(2, 0, KeyAction.Up, 29, 0, 'a', 0, 0)); // released as pressed

        Assert.Equal([Key(0, 'a', 4), Key('B', 0, 0), Key('C', 0, 0), Key(0x25, 0, 1), Key(0, ',', 4), Key(0, 'a', 6)], Lines());
    }
}
