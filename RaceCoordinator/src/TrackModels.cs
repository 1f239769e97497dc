/*
 * Builds an observable collection holding one TrackModel per track row from the shared
 * TrackDatabase, in the order GetTracks returns them.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace RaceCoordinator
{
  [Serializable]
  public class TrackModels : ObservableCollection< TrackModel >
  {
    public TrackModels() {}

    public static TrackModels GetTracks( string startDir )
    {
      ArrayList rows = TrackDatabase.INSTANCE.GetTracks();
      TrackModels models = new TrackModels();
      foreach ( Hashtable row in rows )
      {
        models.Add( new TrackModel( row ) );
      }

      return models;
    }
  }
}
