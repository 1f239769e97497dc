/*
 * Gives one shared access point to the tracks.db store in the app data folder. The store is loaded
 * on first use of INSTANCE and updated with defaults_ when its stored version differs from
 * VERSION. Stored lanes and traps lists are converted with ArrayListToList both at load and in
 * GetTrack. Update and Create run Validate first, so a track with an empty name, no lanes or an
 * unparsable lane color is not written. Errors come back as strings, with null meaning success.
 */
using System;
using System.Collections;
using System.Windows.Media;

using Newtonsoft.Json;

namespace RaceCoordinator
{
  public class TrackDatabase : Library.Database
  {
    private TrackDatabase() : base( App.GetDataFolder() + "\\tracks.db", NAME )
    {
      foreach ( Hashtable row in GetRows() )
      {
        row[ LANES ] = ArrayListToList( row[ LANES ] as ArrayList );
        row[ TRAPS ] = ArrayListToList( row[ TRAPS ] as ArrayList );
      }
    }

    public static readonly string INTERFACES = "interfaces";
    public static readonly string LANES = "lanes";
    public static readonly string NAME = "name";
    public static readonly string SCALE = "scale";
    public static readonly string TRAPS = "traps";
    
    public static readonly string INTERFACE_NAME = "name";
    public static readonly string INTERFACE_TYPE = "type";

    public const int ARDUINO_INTERFACE = 0;

    /// <summary>
    /// Created lazily on first access, and the version check runs only then, once per process.
    /// </summary>
    public static TrackDatabase INSTANCE
    {
      get
      {
        if ( instance_ == null )
        {
          instance_ = new TrackDatabase();
          if ( instance_.Version != VERSION )
          {
            instance_.Update( VERSION, defaults_ );
          }
        }
        return instance_;
      }
    }

    public ArrayList GetTracks()
    {
      return GetRows();
    }
    
    public TrackModel GetTrack( int trackId, bool clone )
    {
      Hashtable row = GetRow( trackId, clone );
      // The type checks leave columns that are already converted alone, so repeated calls don't
      // convert them twice.
      if ( row[ LANES ] is ArrayList )
      {
        row[ LANES ] = ArrayListToList( row[ LANES ] as ArrayList );   
      }
      if ( row[ TRAPS ] is ArrayList )
      {
        row[ TRAPS ] = ArrayListToList( row[ TRAPS ] as ArrayList );
      }

      return new TrackModel( row );
    }

    /// <summary>
    /// Returns the first problem found, checking the name, the lane count, then each lane's
    /// background, font and alert colors in order. The brushes only test that ColorConverter can
    /// parse each string, since it throws for text it cannot read.
    /// </summary>
    string Validate( TrackModel model )
    {
      if ( model.Name.Length < 1 )
      {
        return "Track name must not be empty";
      }
      if ( model.Lanes.Count <= 0 )
      {
        return "Track must have at least one lane";
      }
      foreach ( LaneModel lane in model.Lanes )
      {
        try
        {
          SolidColorBrush brush = new SolidColorBrush( (Color) ColorConverter.ConvertFromString( lane.BackgroundColor ) );
        }
        catch
        {
          return "Background color " + lane.BackgroundColor + " is not a valid color";
        }
        try
        {
          SolidColorBrush brush = new SolidColorBrush( (Color) ColorConverter.ConvertFromString( lane.FontColor ) );
        }
        catch
        {
          return "Font color " + lane.FontColor + " is not a valid color";
        }
        try
        {
          SolidColorBrush brush = new SolidColorBrush( (Color)ColorConverter.ConvertFromString( lane.FontAlertColor ) );
        }
        catch
        {
          return "Font alert color " + lane.FontAlertColor + " is not a valid color";
        }
      }
      return null; // Ok
    }

    public string Update( TrackModel model )
    {
      string error = Validate( model );
      if ( error == null )
      {
        Hashtable newModel = model.ToHashtable();
        // Copies TrackId into the row's id key so that UpdateRow writes the matching stored row.
        newModel[ ID_KEY ] = model.TrackId;
        error = UpdateRow( model.TrackId, newModel );
      }

      return error;
    }

    public string Create( TrackModel model, out int id )
    {
      // id stays 0 when validation fails; otherwise AddRow sets it and its result is returned.
      id = 0;
      string error = Validate( model );
      if ( error == null )
      {
        Hashtable newModel = model.ToHashtable();
        return AddRow( newModel, out id );
      }

      return error;
    }

    public string Remove( int id )
    {
      return RemoveRow( id );
    }

    private static readonly double VERSION = 0.6;
    private static TrackDatabase instance_ = null;
    /// <summary>
    /// Default row with one Arduino interface, one lane and one trap; the interface entry is the
    /// shared ArduinoModel.Default table itself.
    /// </summary>
    private static Hashtable defaults_ = new Hashtable()
                                        {
                                          { INTERFACES, new ArrayList() { RaceCoordinator.Protocols.ArduinoModel.Default } },
                                          { LANES, new ArrayList() { LaneModel.Default } },
                                          { NAME, "<Track Name>" },
                                          { TRAPS, new ArrayList() { TrapModel.Default } },
                                          { SCALE, 32 }
                                        };
  }
}
