/*
 * Checks that the licence gate blocks two commands and one LISP function, clears the pending
 * office action, and prints the locked message once per refused command.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Valbeno.OfficeTools;
using Xunit;

public class LicenceGateTests
{
    [Fact]
    public void LockedCommandsRefuseAndDropTheirRequest()
    {
        // Registers the command and LISP methods of the plug-in assembly so CommandHost can run
        // them by name.
        CommandHost.Load(typeof(PluginEntry).Assembly);
        var doc = PlantCadStoreTests.Drawing("LINE 0 0 1 1");
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is captured so the locked messages can be counted, and the finally block
        // restores it even if a command throws.
        Console.SetOut(output);
        try
        {
            OfficeDesignCommands.Pending = new OfficeActionRequest { Document = doc, Action = "RefreshTables" };
            CommandHost.Run("MOTOFFICEACTION");
            CommandHost.Run("MOTLINKPLANT");
            Assert.Null(CommandHost.InvokeLisp("MOTLICENSECHECK", new ResultBuffer()));
        }
        finally { Console.SetOut(console); }
        Assert.Null(OfficeDesignCommands.Pending);
        // Split yields one more piece than there are occurrences, so subtracting 1 counts the
        // message, which appears exactly twice.
        Assert.Equal(2, output.ToString().Split("الأداة مقفولة").Length - 1);
    }
}
