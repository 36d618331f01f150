/*
 * Checks that GetString follows Program.language and falls back to the English text for an
 * unsupported language. It also returns an unknown key unchanged and formats arguments into the
 * text.
 */
using Xunit;

namespace DeskPet.Tests;

public class LocalizationHelperTests
{
    [Fact]
    public void GetString_FollowsLanguageAndFallsBack()
    {
        try
        {
            Program.language = "ja-JP";
            Assert.Equal("終了(_X)", LocalizationHelper.GetString("MenuExit"));

            Program.language = "fr-FR";
            Assert.Equal("E_xit", LocalizationHelper.GetString("MenuExit"));
            Assert.Equal("NoSuchKey", LocalizationHelper.GetString("NoSuchKey"));
            Assert.Equal("150%", LocalizationHelper.GetString("ScalePercent", 150));
        }
        finally
        {
            Program.language = "";
        }
    }
}
