/*
 * Loads a system configuration (from the first argument, or system.xml by default) and starts its
 * devices and components. It then prints each device and each of its components with their
 * accessibility and whether they are busy, and disposes the root. Exit code 2 means the
 * configuration could not be loaded, 1 means start-up reported an error, and 0 means everything
 * started.
 */
namespace ZENLELIO.MTB.Example
{
    using System;
    using ZENLELIO.MTB.Api;
    using ZENLELIO.MTB.MicControl;

    /// <summary>
    /// Does the host's part: loads a system configuration, starts every device and component on
    /// the stand-ins, prints each with its state and shuts them down.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string file = args.Length > 0 ? args[0] : "system.xml";
            MTBCtrlRoot loaded;
            try
            {
                loaded = MTBCtrlRoot.Load(file);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Cannot load {0}: {1}", file, e.Message);
                return 2;
            }

            using (MTBCtrlRoot root = loaded)
            {
                // A step that fails is only logged, and the remaining steps still run, so the
                // listing below is printed either way.
                bool ok = root.Initialize();
                for (int i = 0; i < root.GetDeviceCount(); i++)
                {
                    MTBCtrlDevice device = (MTBCtrlDevice)root.GetDevice(i);
                    Console.WriteLine("{0} ({1}): {2}", device.UniqueName, device.GetType().Name, device.Accessibility);
                    // The full configuration also holds components that Init took out of their
                    // device's live list, so those are printed even though they were never started
                    // further.
                    for (int j = 0; j < device.GetComponentCountFullConfig(); j++)
                    {
                        MTBCtrlComponent component = (MTBCtrlComponent)device.GetComponentFullConfig(j);
                        Console.WriteLine("  {0} ({1}): {2}{3}", component.UniqueName, component.GetType().Name,
                                          component.Accessibility, component.IsBusy ? ", busy" : string.Empty);
                    }
                }
                Console.WriteLine(ok ? "started" : "started with errors");
                // Returning here still disposes the root, which uninitializes components before
                // their devices.
                return ok ? 0 : 1;
            }
        }
    }
}
