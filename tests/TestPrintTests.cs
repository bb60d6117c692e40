/*
 * Calls BridgeService.TestPrint directly against a temporary printer folder. It checks which
 * printer receives the sample receipt, the trailing feed and cut bytes for a full and a partial
 * cut, and the failure results when no printer can be found.
 */
using System.Linq;
using System.Text;
using Xunit;

namespace MiviLin.Tests;

public class TestPrintTests
{
    [Fact]
    public void TestPrintPutsTheSampleReceiptWithFeedAndFullCutIntoThePrinter()
    {
        using var printers = new Printers("Receipt", "Receipt", "Kitchen");

        var (ok, _) = new BridgeService().TestPrint("Kitchen", cutFull: true);

        Assert.True(ok);
        var printed = printers.Printed("Kitchen");
        Assert.StartsWith("      RALDEREN RETAIL\n", Encoding.UTF8.GetString(printed));
        // The sample ends with three line feeds and then the cut, whose last byte is 0 for a full
        // cut, the same tail that Printers.Receipt builds.
        Assert.Equal(new byte[] { 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x00 }, printed.Skip(printed.Length - 6));
        Assert.Empty(printers.Printed("Receipt"));
    }

    [Fact]
    public void BlankPrinterPrintsToTheDefaultWithPartialCut()
    {
        using var printers = new Printers("Receipt", "Receipt");

        // A whitespace-only name counts as blank and falls back to the default printer.
        Assert.True(new BridgeService().TestPrint(" ", cutFull: false).ok);

        var printed = printers.Printed("Receipt");
        // A partial cut ends in 1 instead of 0.
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x01 }, printed.Skip(printed.Length - 3));
    }

    [Fact]
    public void TestPrintFailsWithNoDefaultOrAMissingPrinter()
    {
        using var printers = new Printers(null, "Receipt");
        var svc = new BridgeService();

        // With no default printer set, an empty name fails with this exact message.
        Assert.Equal((false, "No printer selected and no Windows default printer found."), svc.TestPrint("", true));
        var (ok, message) = svc.TestPrint("Bar", true);
        Assert.False(ok);
        // Bar has no file in the folder, so opening it fails and the message carries the error
        // code.
        Assert.StartsWith("OpenPrinter failed for 'Bar' (winerr=1801)", message);
        Assert.Empty(printers.Printed("Receipt"));
    }
}
