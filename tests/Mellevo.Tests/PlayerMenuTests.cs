using ModestTree.Mellevo.Explorer;
using Xunit;
using Assert = Xunit.Assert;

namespace Mellevo.Tests
{
    public class PlayerMenuTests
    {
        [Fact]
        public void InitPlayerRunsThroughToTheMenuShown()
        {
            using var built = PlayerLessonTests.BuildPlayer(PlayerLessonTests.MakeLesson(PlayerLessonTests.State("Intro"), PlayerLessonTests.State("Engine")));

            Assert.True(built.Player.IsLoaded.Value);
            var ui = built.Resolve<PlayerUiFacade>().PlayerUi;
            Assert.True(ui.IsViewInitialized.Value);
            Assert.True(ui.View.Root.gameObject.activeInHierarchy);
        }
    }
}
