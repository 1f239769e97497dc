/*
 * Bundles a TrackModel's lanes and traps with the communication list built from its interfaces,
 * which is sized by the lane count and by one more than the trap count.
 */
using System;
using System.Windows.Threading;

namespace RaceCoordinator
{
  public class Track
  {
    public Track( Dispatcher dispatcher, TrackModel model, bool demoMode )
    {
      model_ = model;
      lanes_ = model_.Lanes;
      traps_ = model.Traps;
      comms_ = RaceCoordinator.Protocols.CommunicationListDelegate.Init( dispatcher, model_.Interfaces, model.Lanes.Count, model_.Traps.Count + 1, demoMode );
    }

    public RaceCoordinator.Protocols.CommunicationListDelegate Comm
    {
      get { return comms_; }
    }

    public LaneModels Lanes
    {
      get { return lanes_; }
    }

    public SegmentModels Traps
    {
      get { return traps_; }
    }

    TrackModel model_;
    LaneModels lanes_;
    SegmentModels traps_;
    RaceCoordinator.Protocols.CommunicationListDelegate comms_;
  }
}
