/*
 * Lists serial port names from the SERIALCOMM device map in the Windows registry for the Scorpius
 * factories. A non-empty forced port goes first unless it is on the ignore list. Then each
 * registry value's data is appended unless it matches the forced port or an ignored name, with all
 * comparisons ordinal.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;


namespace RaceCoordinator
{
  public class ScorpiusPortHelper
  {
    public static List<String> BuildPortList(String forcedPort, List<String> portsToIgnore)
    {
      List<String> portNames = new List<String>();

      RegistryKey rk = Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");

      // If the key cannot be opened, the list comes back empty, even when a forced port was given.
      if (rk != null)
      {
        String[] ports = rk.GetValueNames();

        if ((forcedPort != null) && (forcedPort.Length > 0))
        {
          bool ignore = false;
          foreach (String ignoreString in portsToIgnore)
          {
            if (ignoreString.Equals(forcedPort, StringComparison.Ordinal))
            {
              ignore = true;
              break;
            }
          }

          if (!ignore)
          {
            portNames.Add(forcedPort);
          }
        }

        // make them unique
        foreach (String port in ports)
        {
          if (port != null)
          {
            object v = rk.GetValue(port);
            String checkPort = v as String;

            // Skipping entries equal to the forced port keeps it from appearing a second time
            // after the front of the list.
            if ((forcedPort == null) || (!checkPort.Equals(forcedPort, StringComparison.Ordinal)))
            {
              bool ignore = false;
              foreach (String ignoreString in portsToIgnore)
              {
                if (ignoreString.Equals(checkPort, StringComparison.Ordinal))
                {
                  ignore = true;
                  break;
                }
              }

              if (!ignore)
              {
                portNames.Add(checkPort);
              }
            }
          }
        }
        rk.Close();
      }
      return portNames;
    }

  }
}
