using Xunit;

namespace GaltaLia.Tests
{
    public class InstallPolicyTests
    {
        [Fact]
        public void AsksOnlyForAnUninstalledCopyRunFromElsewhere()
        {
            // The prompt appears only when the app is not installed and runs from outside the
            // install folder; either condition alone suppresses it.
            Assert.True(InstallPolicy.ShouldAsk("/home/u/Downloads/GaltaLia.exe", "/home/u/Programs/GaltaLia", "GaltaLia.exe", false));
            Assert.False(InstallPolicy.ShouldAsk("/home/u/Downloads/GaltaLia.exe", "/home/u/Programs/GaltaLia", "GaltaLia.exe", true));
            Assert.False(InstallPolicy.ShouldAsk("/home/u/Programs/GaltaLia/GaltaLia.exe", "/home/u/Programs/GaltaLia", "GaltaLia.exe", false));
        }
    }
}
