/*
 * Holds one Carrera track connection setup: a name, a COM port, and an on/off Carduino flag with
 * its own port. ToJSON writes the four values by string concatenation, together with an interface
 * number supplied by the caller. FromJSON rebuilds a config from an already parsed Hashtable, so
 * the two methods must agree on the key names.
 */
using System;
using System.Collections;

namespace RaceCoordinator
{
  public class CarreraConfig
  {
    private String COMPort_;
    private String name_;
    private int carduinoEnabled_;
    private String carduinoPort_;

    /// <summary>
    /// Defaults are port COM1, Carduino off (0) and an empty Carduino port.
    /// </summary>
    public CarreraConfig(String name)
    {
      name_ = name;
      COMPort_ = "COM1";
      carduinoEnabled_ = 0;
      carduinoPort_ = "";
    }

    public CarreraConfig(String name, String COMPort, int carduinoEnabled, String carduinoPort)
    {
      name_ = name;
      COMPort_ = COMPort;
      carduinoEnabled_ = carduinoEnabled;
      carduinoPort_ = carduinoPort;
    }

    public void Copy(CarreraConfig copy)
    {
      name_ = copy.Name;
      COMPort_ = copy.COMPort;
      carduinoEnabled_ = copy.carduinoEnabled_;
      carduinoPort_ = copy.carduinoPort_;
    }

    public String Name
    {
      get
      {
        return name_;
      }

      set
      {
        name_ = value;
      }
    }

    public String COMPort
    {
      get
      {
        return COMPort_;
      }

      set
      {
        COMPort_ = value;
      }
    }

    public int CarduinoEnabled
    {
      get
      {
        return carduinoEnabled_;
      }

      set
      {
        carduinoEnabled_ = value;
      }
    }

    public String CarduinoPort
    {
      get
      {
        return carduinoPort_;
      }

      set
      {
        carduinoPort_ = value;
      }
    }

    private static String EscapeJSON(String s)
    {
      if (s == null)
      {
        return s;
      }
      // Only backslashes and double quotes are escaped, so a"b becomes a\"b. A null string stays
      // null, and the concatenation in ToJSON turns it into an empty quoted value.
      return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    public String ToJSON(int interfaceType)
    {
      String json = "{\"Name\":\"" + EscapeJSON(name_) + "\", \"Interface\":" + interfaceType;
      json += ", \"COMPort\":\"" + EscapeJSON(COMPort_) + "\"";
      json += ", \"CarduinoEnabled\":" + carduinoEnabled_;
      json += ", \"CarduinoPort\":\"" + EscapeJSON(carduinoPort_) + "\"";
      json += "}";
      return json;
    }

    public static CarreraConfig FromJSON(System.Collections.Hashtable table)
    {
      String name = (String)table["Name"];
      String COMPort = (String)table["COMPort"];
      int carduinoEnabled = 0;
      String carduinoPort = "";
      try
      {
        // The cast expects CarduinoEnabled as a boxed double. If that key is missing, the unbox
        // throws and the catch keeps 0 and the empty port; if only CarduinoPort is missing, the
        // port becomes null. FromJSON never reads Interface.
        carduinoEnabled = (int)(double)table["CarduinoEnabled"];
        carduinoPort = (String)table["CarduinoPort"];
      }
      catch (Exception)
      {
        // Ignore
      }

      return new CarreraConfig(name, COMPort, carduinoEnabled, carduinoPort);
    }
  }
}
