/*
 * Checks that reading CLS_ImportMessage.Counter returns its value and then advances it, while
 * reading Progress does not: with Counter at 5 of Total 20, Progress reads 25 twice.
 */
using ImportCFDI.BusinessLayer;
using Xunit;

namespace ImportCFDI.Tests
{
    public class ImportMessageTests
    {
        [Fact]
        public void CounterAdvancesOnReadAndProgressIsAPercentOfTotal()
        {
            var message = new CLS_ImportMessage { Total = 20 };
            Assert.Equal(1, message.Counter);
            message.Counter = 5;
            Assert.Equal(25, message.Progress);
            Assert.Equal(25, message.Progress);
            Assert.Equal(5, message.Counter);
            Assert.Equal(6, message.Counter);
        }
    }
}
