/*
 * Checks that an instrument settings document read with XmlSerializer and then passed once through
 * UnEscapeStrings gives plain soft-key and menu texts, and that the Examples text becomes a list
 * of command and description pairs. The first test runs the whole load path on SettingsXml and
 * reads back SoftKeyOne, the nested menus and Settings. The second test sets Examples directly to
 * pin down the splitting rules.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Instrument;
using Xunit;

namespace QualaLix.Tests
{
    public class InstrumentSettingsTests
    {
        // Text in a settings file is escaped once more than XML needs, so "&amp;lt;" is a plain "<"
        // after loading. Backslash-t and backslash-n in Examples are literal two-character pairs.
        private const string SettingsXml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<GenericInstrument>
  <Name>SIM-PSU2</Name>
  <Type>DcPsu</Type>
  <SoftKeyOne>
    <Label>V&amp;lt;n&amp;gt;</Label>
    <Command>V{0} {1}</Command>
    <Description>Set &amp;quot;volts&amp;quot; &amp;amp; go</Description>
    <Examples>V1 12.5\tSet &amp;lt;12.5 V&amp;gt;\nV1?</Examples>
    <Options><string>it&amp;apos;s</string></Options>
  </SoftKeyOne>
  <Menu>
    <SubMenu>
      <Label>Out&amp;amp;In</Label>
      <Menu><SubMenu><Label>a&amp;amp;lt;b</Label></SubMenu></Menu>
      <OtherSettings><SoftKey><Label>I&amp;lt;1&amp;gt;</Label></SoftKey></OtherSettings>
    </SubMenu>
  </Menu>
  <Settings><SubMenu><Label>&amp;lt;Trip&amp;gt;</Label></SubMenu></Settings>
</GenericInstrument>";

        [Fact]
        public void SettingsFileLoadsWithPlainSoftKeyAndMenuTexts()
        {
            // The XML reader itself removes one level of escaping, so "&amp;lt;" arrives as
            // "&lt;"; the UnEscapeStrings call must follow before any text is plain.
            var instrument = (GenericInstrument)new XmlSerializer(typeof(GenericInstrument)).Deserialize(new StringReader(SettingsXml));
            instrument.UnEscapeStrings();

            SoftKey key = instrument.SoftKeyOne;
            Assert.Equal("V<n>", key.Label);
            Assert.Equal("V{0} {1}", key.Command);
            Assert.Equal("Set \"volts\" & go", key.Description);
            Assert.Equal("it's", key.Options[0]);
            // SoftKeyTwo has no element in SettingsXml, so this pins the label it keeps when the
            // file leaves it out.
            Assert.Equal("-", instrument.SoftKeyTwo.Label);

            // The list is built by the Examples setter as the file is read.
            Assert.Equal(2, key.ExampleList.Count);
            // The Examples text splits at the literal \n into two entries; the first splits at \t
            // into command "V1 12.5" and a description that also ends up unescaped.
            Assert.Equal("V1 12.5", key.ExampleList[0].Command);
            Assert.Equal("Set <12.5 V>", key.ExampleList[0].Description);
            Assert.Equal("V1?", key.ExampleList[1].Command);
            // An entry with no tab keeps a null description, not an empty string.
            Assert.Null(key.ExampleList[1].Description);

            SubMenu menu = instrument.Menu[0];
            Assert.Equal("Out&In", menu.Label);
            // One level per load: a doubly escaped text keeps one level.
            Assert.Equal("a&lt;b", menu.Menu[0].Label);
            Assert.Equal("I<1>", menu.OtherSettings[0].Label);
            // Children yields the nested Menu entries first, then the OtherSettings soft keys; the
            // lambda treats any child that is not a SubMenu as a SoftKey.
            Assert.Equal(new[] { "a&lt;b", "I<1>" }, menu.Children.Select(c => c is SubMenu s ? s.Label : ((SoftKey)c).Label));
            Assert.Equal("<Trip>", instrument.Settings[0].Label);
        }

        [Fact]
        public void ExamplesSplitOnFirstTabOnlyAndEmptyTextGivesNoExamples()
        {
            // In a regular C# string "\\t" is a backslash followed by t, the same two characters
            // the file holds; only the first tab splits, so "ignored" is dropped.
            var key = new SoftKey { Examples = "*IDN?\\tIdentify\\tignored\\n*RST" };
            Assert.Equal(2, key.ExampleList.Count);
            Assert.Equal("*IDN?", key.ExampleList[0].Command);
            Assert.Equal("Identify", key.ExampleList[0].Description);
            Assert.Equal("*RST", key.ExampleList[1].Command);

            // Setting an empty or null text replaces the two earlier entries with an empty list
            // rather than keeping them.
            key.Examples = "";
            Assert.Empty(key.ExampleList);
            key.Examples = null;
            Assert.Empty(key.ExampleList);
        }
    }
}
