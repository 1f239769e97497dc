/*
 * Lists usable port names, given a forced port and ports to ignore, and creates an IConnection for
 * a port.
 */
using System.Collections.Generic;

namespace RaceCoordinator
{
public interface IScorpiusConnectionFactory
   {
   List<string> GetPortNames(string forcedPort, List<string> portsToIngore);
   IConnection Create(string portName);
   };
}
