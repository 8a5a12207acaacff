/*
 * Checks ProcessAudio.Completion directly: when GetActivateResult itself fails, ActivateCompleted
 * still returns 0, keeps that failure as Result instead of the zero out status, and signals Done.
 */
using Xunit;

public class CompletionTests
{
    class FailingOperation : ProcessAudio.IOperation
    {
        public int GetActivateResult(out int result, out object instance)
        {
            result = 0; instance = null;
            return unchecked((int)0x80004005);
        }
    }

    [Fact]
    public void FailedGetActivateResultWinsOverItsStatusAndSetsDone()
    {
        var completion = new ProcessAudio.Completion();
        Assert.Equal(0, completion.ActivateCompleted(new FailingOperation()));
        Assert.Equal(unchecked((int)0x80004005), completion.Result);
        Assert.True(completion.Done.WaitOne(0));
    }
}
