using Xunit;
public class SmokeTests { [Fact] public void Runs() { Assert.Equal(0, Player.Program.Main(new string[0])); } }
