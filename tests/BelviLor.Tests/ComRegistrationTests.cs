/*
 * Checks that registering AIController as an ActiveX control writes its CLSID key with Control,
 * MiscStatus, TypeLib and Version subkeys, and that unregistering removes the whole key.
 */
using BelviLor;
using Microsoft.Win32;
using Xunit;

public class ComRegistrationTests
{
    [Fact]
    public void RegisterWritesTheActiveXKeysAndUnregisterRemovesThem()
    {
        var chave = @"CLSID\{" + AIController.ClassId + "}";
        ComRegistration.RegisterControl(typeof(AIController));
        try
        {
            using (var clsid = Registry.ClassesRoot.OpenSubKey(chave))
            {
                Assert.NotNull(clsid);
                Assert.NotNull(clsid.OpenSubKey("Control"));
                Assert.Equal("131457", clsid.OpenSubKey("MiscStatus").GetValue(""));
                Assert.StartsWith("{", (string)clsid.OpenSubKey("TypeLib").GetValue(""));
                Assert.Equal("1.0", clsid.OpenSubKey("Version").GetValue(""));
            }
        }
        finally
        {
            // Unregisters in finally so the CLSID key is removed even when an assertion fails.
            ComRegistration.UnregisterControl(typeof(AIController));
        }
        Assert.Null(Registry.ClassesRoot.OpenSubKey(chave));
    }
}
