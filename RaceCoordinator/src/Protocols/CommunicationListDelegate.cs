/*
 * Combines several track controllers behind one ICommunicationProtocol. Init builds the child
 * list: in demo mode it holds only the simulator, otherwise one Arduino protocol per matching
 * config. When a dispatcher is given, Init subscribes to each child's events and opens it. Every
 * command is then sent to all children in list order, and every child event is re-raised through
 * EventCB_. Queries are combined: sensor flags are true if any child has them, and segment counts
 * add up.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows.Threading;

namespace RaceCoordinator.Protocols {

  public class CommunicationListDelegate : ICommunicationProtocol {

    public event ProtocolEventHandler EventCB_;
    /// <summary>
    /// Child protocols in creation order. The list is only assigned in the constructor, so every
    /// call below walks the same children in the same order.
    /// </summary>
    private List<ICommunicationProtocol> list_;

    // --------------------------------------------------------------- //
    public static CommunicationListDelegate Init(Dispatcher dispatcher, ArrayList configs, int numLanes, int numSegments, bool demoMode) {
      List<ICommunicationProtocol> list = new List<ICommunicationProtocol>();

      // Demo mode ignores configs entirely, so no hardware is contacted and the simulator is the
      // only child.
      if (demoMode) {
        list.Add(new DemoProtocol(dispatcher, numLanes, numSegments));
      } else {
        // Parse the configs and create them.
        foreach (Hashtable config in configs) {
          // Only interface type 0 produces a protocol, and configs of any other type are skipped
          // silently. The list can end up empty, and then every fan-out call does nothing and both
          // flags read false.
          if (Database.RowKeyToInt(config, TrackDatabase.INTERFACE_TYPE) == 0) {
            ArduinoModel model = ArduinoModel.Init(config);

            list.Add(new ArduinoProtocol(dispatcher, model));
          }
        }
      }

      CommunicationListDelegate laneDelegate = new CommunicationListDelegate(list);
      // Without a dispatcher no child is subscribed or opened here. A later Open call opens the
      // children, but their events still never reach EventCB_.
      if (dispatcher != null) {
        // Connect to all the lists
        foreach (ICommunicationProtocol protocol in list) {
          // Register a callback/open all the connections
          protocol.EventCB_ += new ProtocolEventHandler(laneDelegate.ComEventCb);
          // The delegate is subscribed before the connection is opened, so it is already listening
          // when the child comes up.
          protocol.Open();
        }
      }

      return laneDelegate;
    }

    // --------------------------------------------------------------- //
    private CommunicationListDelegate(List<ICommunicationProtocol> list) {
      list_ = list;
    }

    // --------------------------------------------------------------- //
    private void ComEventCb(object o, ProtocolEventArgs e) {
      // The child's own sender is passed on rather than this delegate, so listeners can tell which
      // controller raised the event.
      if (EventCB_ != null) {
        EventCB_(o, e);
      }
    }

    // --------------------------------------------------------------- //
    public bool Open() {
      // Stops at the first failure, so the remaining children are not opened and the caller only
      // sees false.
      foreach (ICommunicationProtocol protocol in list_) {
        if (!protocol.Open()) {
          return false;
        }
      }
      return true;
    }

    // --------------------------------------------------------------- //
    public void StartTimer(int lane) {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.StartTimer(lane);
      }
    }

    // --------------------------------------------------------------- //
    public void StopTimer() {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.StopTimer();
      }
    }

    // --------------------------------------------------------------- //
    public bool Heartbeat() {
      foreach (ICommunicationProtocol protocol in list_) {
        // Short-circuits like Open: a failing child hides the state of the ones after it.
        if (!protocol.Heartbeat()) {
          return false;
        }
      }
      return true;
    }

    // --------------------------------------------------------------- //
    public bool HasPrestaged {
      get {
        // True as soon as any controller reports the sensor. The setter below pushes one value to
        // every child.
        foreach (ICommunicationProtocol protocol in list_) {
          if (protocol.HasPrestaged) {
            return true;
          }
        }
        return false;
      }
      set {
        foreach (ICommunicationProtocol protocol in list_) {
          protocol.HasPrestaged = value;
        }
      }
    }

    // --------------------------------------------------------------- //
    public bool HasStaged {
      get {
        foreach (ICommunicationProtocol protocol in list_) {
          if (protocol.HasStaged) {
            return true;
          }
        }
        return false;
      }
      set {
        foreach (ICommunicationProtocol protocol in list_) {
          protocol.HasStaged = value;
        }
      }
    }

    // --------------------------------------------------------------- //
    public void MasterPower(bool on) {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.MasterPower(on);
      }
    }

    // --------------------------------------------------------------- //
    public void SetPrestagedLed(int index, bool on) {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.SetPrestagedLed(index, on);
      }
    }

    // --------------------------------------------------------------- //
    public void SetStagedLed(int index, bool on) {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.SetStagedLed(index, on);
      }
    }

    // --------------------------------------------------------------- //
    public void SetDQLed(int index, bool on) {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.SetDQLed(index, on);
      }
    }

    // --------------------------------------------------------------- //
    public void SetFalseStartLed(int index, bool on) {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.SetFalseStartLed(index, on);
      }
    }

    // --------------------------------------------------------------- //
    public void SetStartLed(int lane, int index, bool on) {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.SetStartLed(lane, index, on);
      }
    }

    // --------------------------------------------------------------- //
    public void SetWinnerLed(int index, bool on) {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.SetWinnerLed(index, on);
      }
    }

    // --------------------------------------------------------------- //
    public void SetDriverState(int lane, byte state) {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.SetDriverState(lane, state);
      }
    }

    // --------------------------------------------------------------- //
    public virtual void SetDriverET(int lane, double et) {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.SetDriverET(lane, et);
      }
    }

    // --------------------------------------------------------------- //
    public virtual void SetDriverMPH(int lane, double mph) {
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.SetDriverMPH(lane, mph);
      }
    }

    // --------------------------------------------------------------- //
    public int GetNumSegments() {
      // Segments add up across controllers. For example, children with 2 and 3 segments report 5,
      // and an empty list reports 0.
      int numSegments = 0;
      foreach (ICommunicationProtocol protocol in list_) {
        numSegments += protocol.GetNumSegments();
      }
      return numSegments;
    }

    // --------------------------------------------------------------- //
    public void Dispose() {
      // Disposes every child. Later calls still reach the disposed protocols, because the list is
      // not cleared.
      foreach (ICommunicationProtocol protocol in list_) {
        protocol.Dispose();
      }
    }
  }
}
