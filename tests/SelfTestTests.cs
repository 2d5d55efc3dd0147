/*
 * Runs the built-in self-test through Main and checks its exit code and the result file it writes.
 */
using System;
using System.IO;
using Xunit;

public class SelfTestTests
{
    [Fact]
    public void SelfTestPassesAndWritesItsResult()
    {
        Assert.Equal(0, Hotkeys.Main(new[] { "--self-test" }));
        Assert.StartsWith("PASS 11", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self-test-result.txt")));
    }
}
