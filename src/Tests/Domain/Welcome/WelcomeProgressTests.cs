/*
 * Checks that WelcomeProgress keeps its finished flag in the file it is given. A fresh instance on
 * the same path sees the flag, while one on another file name in the same folder does not. The
 * test works in a random temp folder and deletes it afterwards.
 */
using Dalvodor.Windows.ClientGate.Domain.Welcome;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Welcome;

/// <summary>The flag that keeps the welcome from opening again once it was finished.</summary>
public sealed class WelcomeProgressTests
{
    [Fact]
    public void FinishingIsRememberedInItsOwnFileAcrossRunsAndNowhereElse()
    {
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var setup = new WelcomeProgress(Path.Combine(folder, "ClientGate", "welcome-setup.seen"));
        try
        {
            Assert.False(setup.HasBeenSeen);

            setup.Remember();

            Assert.True(new WelcomeProgress(Path.Combine(folder, "ClientGate", "welcome-setup.seen")).HasBeenSeen);
            Assert.False(new WelcomeProgress(Path.Combine(folder, "ClientGate", "welcome-preview.seen")).HasBeenSeen);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
