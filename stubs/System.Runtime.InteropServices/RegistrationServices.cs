// Stand-in for Windows' COM registration (RegistrationServices), which Mono does not implement. Compiled into
// MelleVan on builds not on Windows, with only the member that MelleVan calls. It writes each COM class's ProgId
// and CLSID entries into Mono's registry (HKEY_CLASSES_ROOT, under MONO_REGISTRY_PATH when set).
using System.Reflection;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
    internal class RegistrationServices
    {
        /// <returns>true when at least one class was registered</returns>
        public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
        {
            bool registered = false;
            foreach (Type type in assembly.GetExportedTypes())
            {
                if (!type.IsClass || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null || !IsComVisible(type))
                    continue;

                string clsid = type.GUID.ToString("B").ToUpperInvariant();
                ProgIdAttribute progId = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey((progId != null ? progId.Value : type.FullName) + @"\CLSID"))
                {
                    key.SetValue("", clsid);
                    key.Flush();
                }
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(@"CLSID\" + clsid + @"\InprocServer32"))
                {
                    key.SetValue("", "mscoree.dll");
                    key.SetValue("Class", type.FullName);
                    key.SetValue("Assembly", assembly.FullName);
                    key.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
                    if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
                        key.SetValue("CodeBase", assembly.CodeBase);
                    key.Flush();
                }
                registered = true;
            }
            return registered;
        }

        private static bool IsComVisible(Type type)
        {
            ComVisibleAttribute visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false)
                ?? (ComVisibleAttribute)Attribute.GetCustomAttribute(type.Assembly, typeof(ComVisibleAttribute));
            return visible == null || visible.Value;
        }
    }
}
