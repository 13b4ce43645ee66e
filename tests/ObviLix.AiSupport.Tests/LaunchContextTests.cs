/*
 * Each argument set lacks the pipe or the parent, leaves a flag without its value, names a pipe of
 * another form, writes its hex in upper case, or gives a parent id of zero or of no number, and
 * LaunchContext.Read must answer every one with an empty context instead of throwing.
 */
using System.Threading.Tasks;
using Belrario.Driver.AiSupport;
using Xunit;

namespace ObviLix.AiSupport.Tests;

public class LaunchContextTests
{
    private const string Pipe = "de-ai-support-0123456789abcdef0123456789abcdef0123456789abcdef";

    [Theory]
    [InlineData()]
    [InlineData("--parent-pid", "42")]
    [InlineData("--context-pipe", Pipe)]
    [InlineData("--parent-pid", "42", "--context-pipe")]
    [InlineData("--context-pipe", "other-pipe", "--parent-pid", "42")]
    [InlineData("--context-pipe", "de-ai-support-0123456789ABCDEF0123456789abcdef0123456789abcdef", "--parent-pid", "42")]
    [InlineData("--context-pipe", Pipe, "--parent-pid", "0")]
    [InlineData("--context-pipe", Pipe, "--parent-pid", "parent")]
    public async Task AMissingOrMalformedPipeOrParentGivesAnEmptyContext(params string[] args)
    {
        Assert.Empty(await LaunchContext.Read(args));
    }
}
