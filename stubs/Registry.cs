// Stand-in for the Windows registry (Microsoft.Win32.Registry), which Linux lacks: keys and
// values are kept in memory for the life of the process. It holds only the members the setup
// calls and is compiled in only where the build does not run on Windows.
namespace Microsoft.Win32
{
    public enum RegistryValueKind
    {
        String,
        DWord
    }

    public static class Registry
    {
        public static readonly RegistryKey LocalMachine = new RegistryKey();
        public static readonly RegistryKey CurrentUser = new RegistryKey();
    }

    public sealed class RegistryKey : IDisposable
    {
        readonly Dictionary<string, RegistryKey> unterschluessel = new(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, object> werte = new(StringComparer.OrdinalIgnoreCase);

        public RegistryKey? OpenSubKey(string name, bool writable) => gehe(name, false);

        public RegistryKey CreateSubKey(string subkey, bool writable) => gehe(subkey, true)!;

        public void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            werte[name] = value;
        }

        public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
        {
            int i = subkey.LastIndexOf('\\');
            RegistryKey? eltern = i < 0 ? this : gehe(subkey[..i], false);
            if (eltern?.unterschluessel.Remove(subkey[(i + 1)..]) != true && throwOnMissingSubKey)
            {
                throw new ArgumentException("Der Registrierungsschlüssel existiert nicht.");
            }
        }

        /// <summary>
        /// The root keys are static, so disposing a key keeps its content.
        /// </summary>
        public void Dispose()
        {
        }

        RegistryKey? gehe(string name, bool anlegen)
        {
            RegistryKey key = this;
            foreach (string teil in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!key.unterschluessel.TryGetValue(teil, out var naechster))
                {
                    if (!anlegen)
                    {
                        return null;
                    }
                    naechster = new RegistryKey();
                    key.unterschluessel[teil] = naechster;
                }
                key = naechster;
            }
            return key;
        }
    }
}
