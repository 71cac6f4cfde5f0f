using System.Collections.Generic;
using ValroRo;
using Xunit;

namespace RenlaVio.Tests
{
    public class BrirobexMsgTests
    {
        private static List<BrirobexMsg.Data> Messages(params string[] texts)
        {
            var list = new List<BrirobexMsg.Data>();
            foreach (var text in texts)
            {
                list.Add(new BrirobexMsg.Data { message = text });
            }

            return list;
        }

        [Fact]
        public void GetMsg_JoinsSuccessesAndWarningsEachByNewlines()
        {
            Assert.Equal("Saved\nSent", new BrirobexMsg { success = Messages("Saved", "Sent") }.GetMsg());
            Assert.Equal("Late\nNo SLA", new BrirobexMsg { warning = Messages("Late", "No SLA") }.GetMsg());
        }

        [Fact]
        public void GetErr_JoinsErrorsOnlyWithoutTrailingNewline()
        {
            var msg = new BrirobexMsg { success = Messages("Saved"), error = Messages("Denied", "Locked") };
            Assert.Equal("Denied\nLocked", msg.GetErr());
        }

        [Fact]
        public void NullListsGiveEmptyTextAndBecomeEmptyLists()
        {
            var msg = new BrirobexMsg();
            Assert.Equal("", msg.GetMsg());
            Assert.Equal("", msg.GetErr());
            Assert.NotNull(msg.success);
            Assert.NotNull(msg.warning);
            Assert.NotNull(msg.error);
            Assert.Equal("", new BrirobexMsg { error = Messages() }.GetErr());
        }
    }
}
