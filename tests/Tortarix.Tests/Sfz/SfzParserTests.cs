using Tortarix.FileFormats.Sfz;
using Tortarix.FileFormats.Sfz.DTO;
using Xunit;

namespace Tortarix.Tests.Sfz;

public class SfzParserTests
{
    /// <summary>
    /// Each test parses the fixture anew from the Data/Sfz folder copied next to the test binaries.
    /// </summary>
    private static SfzFile ParsePiano() => new SfzParser().Parse(Path.Combine(AppContext.BaseDirectory, "Data", "Sfz", "piano.sfz"));

    [Fact]
    public void Parse_ExpandsIncludesDefinesAndGroupsUnderTheirMasters()
    {
        var file = ParsePiano();

        // The default path comes from the control header and is handed down to every group.
        Assert.Equal("samples/", file.Control.DefaultPath);
        Assert.Equal(2, file.Masters.Count);
        var low = Assert.Single(file.Masters[0].Groups);
        Assert.Equal("Low", low.Label);
        Assert.Equal("samples/", low.DefaultPath);
        // The global's opcodes reach the group: both are inherited here.
        Assert.Contains(low.Opcodes, o => o is IntOpCode { Type: OpCodeType.Volume, Value: -3 });
        // $KEYSW is replaced whole, not as $KEY followed by "SW".
        Assert.Contains(low.Opcodes, o => o is IntOpCode { Type: OpCodeType.SwLast, Value: 24 });
        var region = Assert.Single(low.Regions);
        Assert.Equal("a.wav", region.Sample);
        Assert.Contains(region.Opcodes, o => o is IntOpCode { Type: OpCodeType.Key, Value: 60 });

        // A group's own opcode replaces the global's of the same type.
        var high = Assert.Single(file.Masters[1].Groups);
        // The high group's own volume of 2 replaces the global -3 that the low group inherits.
        Assert.Equal(2, high.Opcodes.OfType<IntOpCode>().Single(o => o.Type == OpCodeType.Volume).Value);
        Assert.Equal("b.wav", Assert.Single(high.Regions).Sample);
    }

    [Fact]
    public void Parse_DropsBlockCommentsAndDoesNotCarryAMasterLabelOn()
    {
        var file = ParsePiano();

        // ignored.wav must not show up in any group, so the block comment around it is dropped.
        Assert.DoesNotContain(file.Masters.SelectMany(m => m.Groups).SelectMany(g => g.Regions), r => r.Sample == "ignored.wav");
        Assert.Equal("Soft", file.Masters[0].Label);
        // The second master has no label of its own, and it must not inherit "Soft" from the
        // first.
        Assert.Null(file.Masters[1].Label);
    }
}
