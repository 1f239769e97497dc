/*
 * Produces fixed byte sequences for laps and the call button, plus a heartbeat carrying a time,
 * and passes each to the caller's DataReceivedEventHandler with this object as sender. Each public
 * method invokes the handler at once on the calling thread and does nothing when the handler is
 * null.
 */
using System.Windows.Threading;

namespace RaceCoordinator {
  public class FakeTrakmate {
    private byte[] INIT_COMMAND_ = new byte[] {(byte)'A', (byte)'4', (byte)'\n',
                                               (byte)'C', (byte)'1', (byte)'\n', 
                                               (byte)'D', (byte)'1', (byte)'\n', 
                                               (byte)'I', (byte)'0', (byte)'\n', 
                                               (byte)'S', (byte)'\n'};
    private byte[] ON_COMMAND_ = new byte[] { (byte)'E', (byte)'\n' };
    private byte[] OFF_COMMAND_ = new byte[] { (byte)'R', (byte)'\n' };
    private byte[] CALL_BUTTON_COMMAND_ = new byte[] { (byte)'W' };
    /// <summary>
    /// HeartBeat overwrites the first three bytes on every call; only the trailing CR LF stays
    /// fixed.
    /// </summary>
    private byte[] HEART_BEAT_COMMAND_ = new byte[] {(byte)'2', (byte)'0', (byte)'0', (byte)'\r', (byte)'\n'};
    private byte[] RELAY_COMMAND_ = new byte[] { (byte)'W' };
    /// <summary>
    /// Each lap message is a carriage return followed by a letter, from A for lane 0 through H for
    /// lane 7.
    /// </summary>
    private byte[] LANE1_LAP_COMMAND_ = new byte[] { (byte)'\r', (byte)'A' };
    private byte[] LANE2_LAP_COMMAND_ = new byte[] { (byte)'\r', (byte)'B' };
    private byte[] LANE3_LAP_COMMAND_ = new byte[] { (byte)'\r', (byte)'C' };
    private byte[] LANE4_LAP_COMMAND_ = new byte[] { (byte)'\r', (byte)'D' };
    private byte[] LANE5_LAP_COMMAND_ = new byte[] { (byte)'\r', (byte)'E' };
    private byte[] LANE6_LAP_COMMAND_ = new byte[] { (byte)'\r', (byte)'F' };
    private byte[] LANE7_LAP_COMMAND_ = new byte[] { (byte)'\r', (byte)'G' };
    private byte[] LANE8_LAP_COMMAND_ = new byte[] { (byte)'\r', (byte)'H' };

    public static int MAX_LANES_ = 8;

    public void Callbutton(DataReceivedEventHandler dataReceived)
    {
      if (dataReceived != null) dataReceived(this, new DataReceivedEventArgs(CALL_BUTTON_COMMAND_.Length, CALL_BUTTON_COMMAND_));
    }

    /// <summary>
    /// Lane numbers are zero-based; a lane outside 0 to 7 sends nothing.
    /// </summary>
    public void Lap(int lane, DataReceivedEventHandler dataReceived) {
      if (dataReceived != null) {
        switch (lane) {
          case 0: dataReceived(this, new DataReceivedEventArgs(LANE1_LAP_COMMAND_.Length, LANE1_LAP_COMMAND_)); break;
          case 1: dataReceived(this, new DataReceivedEventArgs(LANE2_LAP_COMMAND_.Length, LANE2_LAP_COMMAND_)); break;
          case 2: dataReceived(this, new DataReceivedEventArgs(LANE3_LAP_COMMAND_.Length, LANE3_LAP_COMMAND_)); break;
          case 3: dataReceived(this, new DataReceivedEventArgs(LANE4_LAP_COMMAND_.Length, LANE4_LAP_COMMAND_)); break;
          case 4: dataReceived(this, new DataReceivedEventArgs(LANE5_LAP_COMMAND_.Length, LANE5_LAP_COMMAND_)); break;
          case 5: dataReceived(this, new DataReceivedEventArgs(LANE6_LAP_COMMAND_.Length, LANE6_LAP_COMMAND_)); break;
          case 6: dataReceived(this, new DataReceivedEventArgs(LANE7_LAP_COMMAND_.Length, LANE7_LAP_COMMAND_)); break;
          case 7: dataReceived(this, new DataReceivedEventArgs(LANE8_LAP_COMMAND_.Length, LANE8_LAP_COMMAND_)); break;
        }
      }
    }

    public void HeartBeat(DataReceivedEventHandler dataReceived, double timeS) {
      if (dataReceived != null) {
        // Each digit takes one decimal place of the fractional seconds: scale by 10, 100 or 1000,
        // keep the remainder mod 10, and add 48, the ASCII code of '0'; the byte cast truncates.
        // E.g. 0.25 gives 2.5, 25 and 250, so the digits are '2', '5' and '0'. A time of 1.25
        // gives the same bytes, because whole seconds are dropped.
        byte digit1 = (byte)(timeS * 10 % 10 + 48);
        byte digit2 = (byte)(timeS * 100 % 10 + 48);
        byte digit3 = (byte)(timeS * 1000 % 10 + 48);

        HEART_BEAT_COMMAND_[0] = digit1;
        HEART_BEAT_COMMAND_[1] = digit2;
        HEART_BEAT_COMMAND_[2] = digit3;
        
        Logger.GetInstance().LogMsg(5, "FTC", "Sending heartbeat time: " + timeS + ", t1: " + digit1 + ", t2: " + digit2 + ", t3: " + digit3);

        dataReceived(this, new DataReceivedEventArgs(HEART_BEAT_COMMAND_.Length, HEART_BEAT_COMMAND_));
      }
    }
  }
}
