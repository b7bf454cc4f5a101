using Utility;
using Xunit;

namespace QualaLix.Tests
{
    public class StringHelpersTests
    {
        [Fact]
        public void XmlUnEscapeUndoesOneLevelPerCall()
        {
            string once = StringHelpers.XmlUnEscape("a&amp;amp;lt;b &quot;c&quot; &apos;d&apos; &gt;");
            Assert.Equal("a&amp;lt;b \"c\" 'd' >", once);
            Assert.Equal("a&lt;b \"c\" 'd' >", StringHelpers.XmlUnEscape(once));
        }
    }
}
