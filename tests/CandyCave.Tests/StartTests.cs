using UnityEngine;
using Xunit;

// Starting the game from scene 0.
public class StartTests
{
    [Fact]
    public void LoaderOpensTheTutorialFirstThenTheCave()
    {
        string log = null;
        string dir = Game.NewDataDir();
        log = Game.Output(delegate {
            Game.Start(0, dir);
            Assert.True(Game.Until(() => CandyCave.connected, 10));
        });
        Assert.NotNull(Tutorial.GetCurrentTutorial());
        Assert.Contains("My seed:", log);
        Assert.Equal(1, CandyCave.world.level);

        // Once the tutorial has been played, the loader goes to the cave.
        Game.Start(0, dir);
        Assert.True(Game.Until(() => CandyCave.connected, 10));
        Assert.Null(Tutorial.GetCurrentTutorial());
        Assert.NotNull(Garden.instance);
    }
}
