/*
 * Exercises VersionGate and FlagFile against files in a fresh temporary folder that each test
 * removes afterwards, and checks Logger's redaction. VersionGate compares a stored minimum version
 * with the running build number. It allows one start at a time through TryBeginStart and
 * CompleteStart. An unreadable file counts as both a storage error and a required update.
 */
using App.Pipes;

namespace Dornefen.Tests;

/// <summary>
/// The state files under LocalApplicationData\Dornefen that decide whether the VPN may start:
/// the update policy and the connect intent, each in a folder of its own here.
/// </summary>
public class LocalStateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dornefen-state-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void TheUpdatePolicyLetsOneStartRunAndBlocksBelowAStoredMinimum()
    {
        string path = Path.Combine(_folder, "update-policy.txt");
        // With no file, the build at 100 needs no update, yet CanStart stays false until a start
        // has been begun and completed.
        VersionGate gate = new(path, 100);
        Assert.False(gate.Required);
        Assert.False(gate.CanStart);
        Assert.True(gate.TryBeginStart());
        // A second TryBeginStart fails while the first is pending, and Pending completes only at
        // CompleteStart.
        Assert.False(gate.TryBeginStart());
        Assert.False(gate.Pending.IsCompleted);
        gate.CompleteStart();
        Assert.True(gate.Pending.IsCompleted);
        Assert.True(gate.CanStart);

        // Upgrade writes the minimum as plain digits. 105 is above the build's 100, so an update
        // becomes required and starting is blocked, and a new gate reads the value back.
        gate.Upgrade(105);
        Assert.True(gate.Required);
        Assert.False(gate.CanStart);
        Assert.Equal("105", File.ReadAllText(path));
        Assert.Equal(105, new VersionGate(path, 100).Minimum);

        // A build that meets the stored minimum counts as upgraded and drops the file.
        VersionGate upgraded = new(path, 105);
        Assert.True(upgraded.WasUpgraded);
        // Downgrade deletes the file, so the next gate starts with no stored minimum.
        upgraded.Downgrade();
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// A negative number, zero and a comma decimal all count as malformed.
    /// </summary>
    [Theory]
    [InlineData("-3")]
    [InlineData("0")]
    [InlineData("1,5")]
    public void AMalformedPolicyFileBlocksStarting(string content)
    {
        string path = Path.Combine(_folder, "update-policy.txt");
        File.WriteAllText(path, content);
        VersionGate gate = new(path, 100);
        Assert.True(gate.StorageError);
        Assert.True(gate.Required);
        // The third argument is false here. With Required and StorageError both true, IsBlocked
        // reports blocked.
        Assert.True(VersionGate.IsBlocked(gate.Required, gate.StorageError, false));

        // A minimum the build meets replaces the unreadable file and unblocks starting.
        gate.Upgrade(90);
        // 90 is below the build's 100, so once it is written nothing is required.
        Assert.False(gate.Required);
        Assert.Equal("90", File.ReadAllText(path));
    }

    [Fact]
    public void TheConnectIntentIsSetOnlyByItsOwnWord()
    {
        // The file lives in a subfolder that does not exist yet. Only one file appears there after
        // all the writes.
        FlagFile intent = new(Path.Combine(_folder, "intent", "vpn-intent.txt"));
        Assert.False(intent.IsSet());
        intent.Set(true);
        Assert.True(intent.IsSet());
        intent.Set(false);
        Assert.False(intent.IsSet());
        // Any other word in the file reads as not set.
        File.WriteAllText(Path.Combine(_folder, "intent", "vpn-intent.txt"), "armed");
        Assert.False(intent.IsSet());
        Assert.Single(Directory.GetFiles(Path.Combine(_folder, "intent")));
    }

    [Fact]
    public void TheLogKeepsNoLinkOrPasswordAndOneLinePerEntry()
    {
        string marker = Guid.NewGuid().ToString("N");
        // The line combines a newline, a link, a quoted password, a short -p flag and 400
        // characters, so redaction, joining and truncation are tested together.
        Logger.Write(marker + " vless://secret-uuid@127.0.0.1:17890?pbk=key --password \"two words\"\nnext -p hunter2 " + new string('x', 400));
        // The random marker finds this test's entry among others in the shared log.
        string entry = Logger.Read().Split(Environment.NewLine).Last(line => line.Contains(marker));
        // The newline becomes a space, -p is rewritten as --password, and each secret is replaced
        // by [redacted].
        Assert.Contains("vless://[redacted] --password [redacted] next --password [redacted] ", entry);
        Assert.DoesNotContain("secret-uuid", entry);
        Assert.DoesNotContain("hunter2", entry);
        // The long tail is cut off and ends with an ellipsis.
        Assert.EndsWith("…", entry);
    }
}
