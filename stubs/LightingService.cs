// Stand-in for the vendor's lighting service, a device's service that is not on this machine.
// It watches GlobalSwitch under the program's LedKey, "applies" True or False by recording the LED
// state and printing it, and acknowledges by clearing the value, as the real service does.
// Mono caches the registry per process and AppDomain, so it must run in the program's own domain.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;

public sealed class LightingService : MarshalByRefObject
{
    public string Key { get; private set; }
    public bool? Led { get; private set; }

    /// <summary>Takes the key from the program itself, creates it if missing and starts polling.</summary>
    public void Start(string programPath)
    {
        Key = (string)Assembly.LoadFrom(programPath).GetType("Hotkeys").GetField("LedKey", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
        using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)) root.CreateSubKey(Key).Dispose();
        new Thread(Poll) { IsBackground = true, Name = "Lighting service stand-in" }.Start();
    }

    /// <summary>
    /// A round with the key absent is skipped, so the program's "key not found" branch stays
    /// reachable; so is one whose key is deleted midway, which Mono reports as an IOException.
    /// Mono files open keys of equal name and access as one and forgets it when either closes,
    /// so the value is read through a read-only key, never equal to the program's writable one
    /// that waits for the answer, and a writable key is opened only to acknowledge.
    /// </summary>
    void Poll()
    {
        for (;;)
        {
            Thread.Sleep(75);
            try
            {
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey k = root.OpenSubKey(Key))
                {
                    string value = Convert.ToString(k?.GetValue("GlobalSwitch", ""));
                    if (value != "True" && value != "False") continue;
                    Led = value == "True";
                    Console.WriteLine(Led.Value ? "LED on" : "LED off");
                    using (RegistryKey acknowledge = root.OpenSubKey(Key, true)) acknowledge?.SetValue("GlobalSwitch", "");
                }
            }
            catch (IOException) { }
        }
    }
}
