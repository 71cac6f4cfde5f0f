/*
 * Checks how InovaMsg turns its message lists into text: GetMsg joins the success or warning texts
 * with newlines, and GetErr joins only the error texts. A message whose lists were never set is
 * expected to give empty text and to leave non-null lists behind.
 */
using System.Collections.Generic;
using ValroRo;
using Xunit;

namespace RenlaVio.Tests
{
    public class InovaMsgTests
    {
        /// <summary>
        /// Wraps each text as the message of one InovaMsg.Data; no texts give an empty list, which
        /// the last check uses.
        /// </summary>
        private static List<InovaMsg.Data> Messages(params string[] texts)
        {
            var list = new List<InovaMsg.Data>();
            foreach (var text in texts)
            {
                list.Add(new InovaMsg.Data { message = text });
            }

            return list;
        }

        [Fact]
        public void GetMsg_JoinsSuccessesAndWarningsEachByNewlines()
        {
            Assert.Equal("Saved\nSent", new InovaMsg { success = Messages("Saved", "Sent") }.GetMsg());
            Assert.Equal("Late\nNo SLA", new InovaMsg { warning = Messages("Late", "No SLA") }.GetMsg());
        }

        [Fact]
        public void GetErr_JoinsErrorsOnlyWithoutTrailingNewline()
        {
            var msg = new InovaMsg { success = Messages("Saved"), error = Messages("Denied", "Locked") };
            Assert.Equal("Denied\nLocked", msg.GetErr());
        }

        [Fact]
        public void NullListsGiveEmptyTextAndBecomeEmptyLists()
        {
            var msg = new InovaMsg();
            Assert.Equal("", msg.GetMsg());
            Assert.Equal("", msg.GetErr());
            Assert.NotNull(msg.success);
            Assert.NotNull(msg.warning);
            Assert.NotNull(msg.error);
            Assert.Equal("", new InovaMsg { error = Messages() }.GetErr());
        }
    }
}
