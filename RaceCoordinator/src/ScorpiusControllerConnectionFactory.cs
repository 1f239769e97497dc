/*
 * Builds Scorpius controller connections with the same port listing and serial settings as the
 * car-data factory: ports from ScorpiusPortHelper, no parity, two stop bits.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;


namespace RaceCoordinator
{
  public class ScorpiusControllerConnectionFactory : IScorpiusConnectionFactory
  {
    public List<String> GetPortNames(String forcedPort, List<String> portsToIngore)
    {
      return ScorpiusPortHelper.BuildPortList(forcedPort, portsToIngore);
    }

    public IConnection Create(String portName)
    {
      return new SerialConnection(portName, 512000, Parity.None, 1, StopBits.Two, null);
    }
  }
}
