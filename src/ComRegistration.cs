using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BelviLor
{
    /// <summary>
    /// Writes and removes the ActiveX keys under HKEY_CLASSES_ROOT\CLSID\{guid} that COM hosts
    /// look for when they list and create the control.
    /// </summary>
    public static class ComRegistration
    {
        private const int MiscStatus = 131457;

        public static void RegisterControl(Type t)
        {
            var chave = @"CLSID\" + t.GUID.ToString("B");
            using (var clsid = Registry.ClassesRoot.CreateSubKey(chave))
            {
                clsid.CreateSubKey("Control").Close();
                using (var misc = clsid.CreateSubKey("MiscStatus"))
                {
                    misc.SetValue("", MiscStatus.ToString());
                }
                using (var typeLib = clsid.CreateSubKey("TypeLib"))
                {
                    // The type library takes the assembly's Guid, as the exported .tlb does.
                    var guid = (GuidAttribute)Attribute.GetCustomAttribute(t.Assembly, typeof(GuidAttribute));
                    typeLib.SetValue("", "{" + guid.Value + "}");
                }
                using (var versao = clsid.CreateSubKey("Version"))
                {
                    var v = t.Assembly.GetName().Version;
                    versao.SetValue("", v.Major + "." + v.Minor);
                }
            }
        }

        public static void UnregisterControl(Type t)
        {
            Registry.ClassesRoot.DeleteSubKeyTree(@"CLSID\" + t.GUID.ToString("B"), false);
        }
    }
}
