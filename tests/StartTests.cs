/*
 * Starts with the shipped data and entry script, checks the start-up log, then the first Step ends
 * the run and destroys ResourceManager.
 */
using UnityEngine;
using Xunit;

public class StartTests {
    [Fact]
    public void StartRunsTheEntryScriptThenTheNetworkLoopsAndQuits() {
        using (Game game = new Game(null)) {
            string log = game.output.ToString();
            Assert.Contains("Network.OnWXMsg\t{\"unionid\":\"test-union-id\",\"nickname\":\"Player One\"", log);
            Assert.Contains("net type\t1", log);
            Assert.Contains("ask wait response time:10", log);
            Assert.False(Host.Step(0));
            Assert.Contains("~ResourceManager was destroy!", game.output.ToString());
        }
    }
}
