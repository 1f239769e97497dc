/*
 * Connects to a race server over TCP on a background STA thread and mirrors the server's object
 * model into a window built from XAML. The stream is a run of messages, each an 8-byte big-endian
 * message id, an 8-byte parent id and one JSON object whose end is found by counting braces.
 * Parsed objects are posted to the dispatcher captured in the constructor. There, parent id 0
 * rebuilds the root DragRace as the window's DataContext, and any other id applies fields onto an
 * object registered earlier in objectDictionary_. Show blocks on the dialog and sets done_ when it
 * closes, which ends the receive loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RaceCoordinator.Protocols;
using System.Reflection;

namespace RaceCoordinator
{
  public class TCPClient
  {
    /// <summary>
    /// Carries one decoded message from the receive thread to the dispatcher thread: its message
    /// id, its parent object id and its parsed JSON.
    /// </summary>
    class ModelEvent : Protocols.ProtocolEvent
    {
      public readonly long msgId_;
      public readonly long parentId_;
      public readonly JavaScriptObject model_;
      
      public ModelEvent( long msgId, long parentId, JavaScriptObject model )
      {
        msgId_ = msgId;
        parentId_ = parentId;
        model_ = model;
      }
    }

    /// <summary>
    /// Event type codes passed in ProtocolEventArgs to MainThreadTCPClientDataReceived.
    /// </summary>
    const int CONNECTION_CLOSED = 1000;
    const int OBJECT_MODEL = 1001;
    /// <summary>
    /// Size of the receive buffer. One read takes at most this many bytes, while a JSON body may
    /// span several reads because it is collected in a string.
    /// </summary>
    const int MAX_MSG_SIZE = 131072;
    Logger log_ = Logger.GetInstance();
    IPAddress serverIp_;
    int serverPort_;
    string startDir_;
    string xamlPath_;
    /// <summary>
    /// Id of the last message handled, used to spot gaps in the sequence; it is set from the root
    /// message and from every later one.
    /// </summary>
    long msgId_;
    Window clientWindow_;
    /// <summary>
    /// Maps each ObjectId seen to its live instance, so later messages update the same objects the
    /// window is bound to. It is touched only on the dispatcher thread.
    /// </summary>
    Dictionary< long, Object > objectDictionary_ = new Dictionary< long, Object >();
    Dispatcher dispatcher_;
    bool done_;

    public TCPClient( IPAddress serverIp, int serverPort, string startDir, string xamlPath )
    {
      serverIp_ = serverIp;
      serverPort_ = serverPort;
      startDir_ = startDir;
      xamlPath_ = xamlPath;
      done_ = false;

      // Captures the dispatcher of the constructing thread, so the client must be created on the
      // UI thread that owns the window; every decoded event is marshalled back to it.
      dispatcher_ = Dispatcher.CurrentDispatcher;
      clientWindow_ = Utils.GetGenericWindow( startDir_, xamlPath_ );
      // The window exists before the thread starts, since the first root message sets its
      // DataContext.
      Thread receiveThread = new Thread( new ParameterizedThreadStart( ReceiveThread ) );
      receiveThread.SetApartmentState( ApartmentState.STA );
      receiveThread.Start( this );
    }

    public void Show()
    {
      clientWindow_.ShowDialog();
      // Runs after the dialog closes; the receive loop sees the flag on its next pass and closes
      // the socket.
      done_ = true;
    }

    /// <summary>
    /// Reads eight bytes as a big-endian signed 64-bit value, so bytes 00 00 00 00 00 00 01 02 give
    /// 258.
    /// </summary>
    long Read64( byte[] buffer, int offset )
    {
      return ( ( long ) buffer[ offset     ] << 56 | ( long ) buffer[ offset + 1 ] << 48
             | ( long ) buffer[ offset + 2 ] << 40 | ( long ) buffer[ offset + 3 ] << 32
             | ( long ) buffer[ offset + 4 ] << 24 | ( long ) buffer[ offset + 5 ] << 16
             | ( long ) buffer[ offset + 6 ] << 8  | ( long ) buffer[ offset + 7 ] );
    }

    /// <summary>
    /// Makes sure count bytes are available from index on. If fewer remain, the remainder moves to
    /// the start of the buffer, index becomes 0, and the stream is read until count bytes are held;
    /// the new fill level is returned. With numRead 10, index 6 and count 8, four bytes move to the
    /// front and reads go on until at least 8 are present. A closed stream throws IOException,
    /// which the outer catch of ReceiveThread reports as a closed connection.
    /// </summary>
    int EnsureBytes( NetworkStream stream, byte[] buffer, ref int index, int numRead, int count )
    {
      if ( numRead - index >= count )
      {
        return numRead;
      }
      Array.Copy( buffer, index, buffer, 0, numRead - index );
      numRead -= index;
      index = 0;
      while ( numRead < count )
      {
        int n = stream.Read( buffer, numRead, buffer.Length - numRead );
        if ( n <= 0 )
        {
          throw new IOException( "Connection closed" );
        }
        numRead += n;
      }
      return numRead;
    }

    /// <summary>
    /// A Hashtable target takes the key as is; any other object needs a public property named by
    /// the key. FromToken leaves integers as long, so they are narrowed with Convert.ToInt32 to fit
    /// int properties, and a value outside the int range throws OverflowException.
    /// </summary>
    void HandleValue( Object baseObject, String key, Object value )
    {
      Hashtable hashTable = baseObject as Hashtable;
      if ( hashTable != null )
      {
        hashTable[ key ] = value;
      }
      else
      {
        PropertyInfo info = baseObject.GetType().GetProperty( key );
        if ( value is long )
        {
          info.SetValue( baseObject, Convert.ToInt32(value), null );
        }
        else
        {
          info.SetValue( baseObject, value, null );
        }
      }
    }

    /// <summary>
    /// A nested JSON object is rebuilt as the property's declared type and assigned. An array is
    /// merged into the list the property already holds, and anything else is set as a plain value.
    /// </summary>
    void HandleKeyValuePair( Object baseObject, KeyValuePair< String, Object > keyValue )
    {
      if ( keyValue.Value is JavaScriptObject )
      {
        PropertyInfo info = baseObject.GetType().GetProperty( keyValue.Key );
        Type type = info.PropertyType;
        Object reconstituted = HandleJavaScriptObject( type, keyValue.Value as JavaScriptObject );
        info.SetValue( baseObject, reconstituted, null );
      }
      else
      if ( keyValue.Value is JavaScriptArray )
      {
        HandleJavaScriptArray( baseObject, keyValue.Key, keyValue.Value as JavaScriptArray);
      }
      else
      {
        HandleValue( baseObject, keyValue.Key, keyValue.Value );
      }
    }

    /// <summary>
    /// Merges the JSON array into the existing list by position rather than replacing it, so bound
    /// controls keep the same list object. The list grows with default-constructed elements of its
    /// generic argument type until each position exists. A null entry leaves the current element,
    /// nested objects are rebuilt, booleans are stored as is and other scalars are stored as
    /// double. The list is never shortened, so an array of 2 items sent to a list of 5 leaves the
    /// last 3 in place. The owner must be a ModelBase.
    /// </summary>
    void HandleJavaScriptArray( Object baseObject, String listProperty, JavaScriptArray jsArray )
    {
      int index = 0;
      IList list = baseObject.GetType().GetProperty( listProperty ).GetValue( baseObject, null ) as IList;
      Type type = list.GetType().GetGenericArguments()[ 0 ];
      foreach ( Object value in jsArray )
      {
        while ( list.Count <= index )
        {
          list.Add( Activator.CreateInstance( type ) );
        }
        if ( value != null )
        {
          if (value is JavaScriptObject)
          {
            JavaScriptObject jso = value as JavaScriptObject;
            list[index] = HandleJavaScriptObject(type, jso);
          }
          else
          {
            if ( value is Boolean )
            {
              list[ index ] = value;
            }
            else
            {
              list[ index ] = Convert.ToDouble(value);
            }
          }
        }
        ++index;
      }
      (baseObject as ModelBase).NotifyPropertyChanged( listProperty );
    }

    /// <summary>
    /// Looks for the ObjectId key. A known id returns the registered instance, so updates reach
    /// objects already on screen, and a new id creates and registers an instance of type. Without
    /// an ObjectId, a fresh instance is made that later messages cannot address. The id is cast to
    /// long, matching how FromToken leaves integers.
    /// </summary>
    Object GetObject( JavaScriptObject jsObject, Type type )
    {
      foreach ( KeyValuePair
                < string,
                  Object
                > pair
       in jsObject )
      {
        if ( pair.Key == "ObjectId" )
        {
          if ( objectDictionary_.ContainsKey( ( long ) pair.Value ) )
          {
            return objectDictionary_[ ( long ) pair.Value ];
          }
          else
          if ( type != null )
          {
            Object obj = Activator.CreateInstance( type );
            objectDictionary_[ ( long ) pair.Value ] = obj;
            return obj;
          }
        }
      }
      return Activator.CreateInstance( type );
    }

    /// <summary>
    /// The ObjectId pair goes through HandleKeyValuePair like every other pair, so the target type
    /// needs a settable ObjectId property.
    /// </summary>
    Object HandleJavaScriptObject( Type baseType, JavaScriptObject jsObject )
    {
      Object obj = GetObject( jsObject, baseType );
      foreach ( KeyValuePair
                < string,
                  Object
                > pair
              in jsObject )
      {
        HandleKeyValuePair( obj, pair );
      }
      return obj;
    }

    /// <summary>
    /// Only JSON objects can be rebuilt; anything else is logged and yields null.
    /// </summary>
    Object ReconstructObject( Type type, Object baseJSObject )
    {
      if ( baseJSObject is JavaScriptObject )
      {
        return HandleJavaScriptObject( type, baseJSObject as JavaScriptObject);

      }
      log_.LogMsg( 7, "TCPClient", "Unknown object to reconstruct: " + baseJSObject.ToString() );

      return null;
    }

    // The object and array shapes of the old Json.NET reader, built from Json.NET 13 tokens
    // (integers stay long, as ObjectId is read).
    class JavaScriptObject : Dictionary< string, Object > { }
    class JavaScriptArray : List< Object > { }

    /// <summary>
    /// Converts recursively: a JObject becomes a JavaScriptObject, a JArray becomes a
    /// JavaScriptArray, and any other token becomes the .NET value its JValue holds.
    /// </summary>
    static Object FromToken( JToken token )
    {
      if ( token is JObject )
      {
        JavaScriptObject jsObject = new JavaScriptObject();
        foreach ( KeyValuePair< string, JToken > pair in token as JObject )
        {
          jsObject[ pair.Key ] = FromToken( pair.Value );
        }
        return jsObject;
      }
      if ( token is JArray )
      {
        JavaScriptArray jsArray = new JavaScriptArray();
        foreach ( JToken item in token )
        {
          jsArray.Add( FromToken( item ) );
        }
        return jsArray;
      }
      return ( token as JValue ).Value;
    }

    /// <summary>
    /// Yields null both when the text is not valid JSON and when its top level is not an object.
    /// </summary>
    JavaScriptObject Deserialize( string data )
    {
      try
      {
        return FromToken( JToken.Parse( data ) ) as JavaScriptObject;
      }
      catch
      {
        return null;
      }
    }

    delegate void TCPClientThreadDelegate( ProtocolEventArgs args );
    /// <summary>
    /// Runs on the dispatcher thread for each posted event. A root message (parent id 0) rebuilds
    /// the whole DragRace and resets the counter to its id. Any other message should carry the
    /// previous id plus one; a gap is only logged, and the counter still moves to the received id.
    /// The fields are then applied to the object registered under the parent id, or the message is
    /// dropped with a log entry if that id is unknown.
    /// </summary>
    void MainThreadTCPClientDataReceived( ProtocolEventArgs args )
    {
      switch ( args.type_ )
      {
        case CONNECTION_CLOSED:
          MessageBox.Show( "Connection to the server has been closed", "Server Closed", MessageBoxButton.OK, MessageBoxImage.Information );
          break;
        
        case OBJECT_MODEL :
          {
            ModelEvent modelEvent = args.event_ as ModelEvent;
            if ( modelEvent.parentId_ == 0)
            {
              // This is the root object
              DragRace dragRace = ReconstructObject(typeof(DragRace), modelEvent.model_) as DragRace;
              clientWindow_.DataContext = dragRace;
              msgId_ = modelEvent.msgId_;
            }
            else
            {
              if ( modelEvent.msgId_ != msgId_ + 1 )
              {
                log_.LogMsg( 7, "TCPClient", "Unexpected msgId: [Got " + modelEvent.msgId_.ToString() + " and Wanted " + ( msgId_ + 1 ).ToString() + "]" );
              }
              msgId_ = modelEvent.msgId_;
              if ( objectDictionary_.ContainsKey( modelEvent.parentId_ ) )
              {
                Object obj = objectDictionary_[ modelEvent.parentId_ ];
                foreach ( KeyValuePair
                           < String,
                             Object
                  > keyPair
                   in modelEvent.model_ )
                {
                  HandleKeyValuePair( obj, keyPair );
                }
              }
              else
              {
                log_.LogMsg( 7, "TCPClient", "Can't find base object: " );
                return;
              }
              
            }
          }
          break;
      }
    }
    /// <summary>
    /// Polls the socket in a loop. Each pass adds the timer's reading to readKeepAliveTime and
    /// sends a keep-alive once the sum reaches 1, then reads if data is waiting and otherwise
    /// sleeps 250 ms. Decoding is a three-state machine held across reads in readMessage,
    /// readSecondInt, openBraceCount and data, so a message split between reads resumes where it
    /// stopped.
    /// </summary>
    void ReceiveThread( Object parameters )
    {
      TcpClient client = new TcpClient();
      try
      {
        client.Connect( serverIp_, serverPort_ );
        NetworkStream stream = client.GetStream();
        byte[] buffer = new byte[ MAX_MSG_SIZE ];
        bool readMessage = true;
        bool readSecondInt = false;
        long messageId = 0, parentId = 0;
        int openBraceCount = 0;
        String data = "";
        double readKeepAliveTime = 0.0;
        
        RaceTimer keepAliveTimer = new RaceTimer();
        keepAliveTimer.Start();
        while ( !done_ )
        {
          readKeepAliveTime += keepAliveTimer.Time;
          if ( readKeepAliveTime >= 1 )
          {
            try
            {
              // Sends the receive buffer with its first byte zeroed. Any failure posts
              // CONNECTION_CLOSED and sets done_, which ends the loop.
              buffer[ 0 ] = 0;
              client.Client.Send( buffer );
              readKeepAliveTime = 0.0;
            }
            catch ( System.ObjectDisposedException )
            { 
              dispatcher_.BeginInvoke( 
                new TCPClientThreadDelegate( MainThreadTCPClientDataReceived ),
                new Object[] { new ProtocolEventArgs( CONNECTION_CLOSED, null ) } );
              done_ = true;
              continue;
            }
            catch ( SocketException )
            {
              dispatcher_.BeginInvoke(
                new TCPClientThreadDelegate( MainThreadTCPClientDataReceived ),
                new Object[] { new ProtocolEventArgs( CONNECTION_CLOSED, null ) } );
              done_ = true;
              continue;
            }
            catch ( Exception )
            {
              dispatcher_.BeginInvoke(
                new TCPClientThreadDelegate( MainThreadTCPClientDataReceived ),
                new Object[] { new ProtocolEventArgs( CONNECTION_CLOSED, null ) } );
              done_ = true;
              continue;
            }
          }
          bool dataAvailable = false;
          try
          {
            // A failure here counts as no data, so the loop sleeps and tries again.
            dataAvailable = stream.DataAvailable;
          }
          catch
          {
            Console.WriteLine( "Humph" );
          }
          if ( dataAvailable )
          {
            // Each read starts at offset 0. Nothing from the previous read is left over, because
            // the loop below consumes up to numRead and any partial JSON body lives in data.
            int numRead = stream.Read( buffer, 0, buffer.Length );
            log_.LogMsg( 5, "TCPClient", "dataAvailable: " + numRead.ToString() + ", " + data );
            int index = 0;
            while ( index < numRead )
            {
              if ( readMessage )
              {
                // EnsureBytes may shift the buffer and read more, so numRead and index are
                // refreshed before the id is decoded.
                numRead = EnsureBytes( stream, buffer, ref index, numRead, sizeof( Int64 ) );
                messageId = Read64( buffer, index );
                readMessage = false;
                readSecondInt = true;
                index += sizeof( Int64 );
              }
              else
              if ( readSecondInt )
              {
                numRead = EnsureBytes( stream, buffer, ref index, numRead, sizeof( Int64 ) );
                parentId = Read64( buffer, index );
                readSecondInt = false;
                index += sizeof( Int64 );
              }
              else
              {
                char ch = Convert.ToChar( buffer[ index++ ] );
                data += ch.ToString();
                // Braces are counted across the whole body, and the object is complete when the
                // count returns to 0.
                if ( ch == '{' )
                {
                  ++openBraceCount;
                }
                else
                if ( ch == '}' )
                {
                  --openBraceCount;
                  // The body is parsed and posted if parsing worked. The state then resets to
                  // expect a new message id whether or not parsing worked.
                  if ( openBraceCount == 0 )
                  {
                    log_.LogMsg( 5, "TCPClient", "Received: " + data );
                    log_.LogMsg( 5, "TCPClient", "   pid: " + parentId.ToString() + ", bb offset: " + index.ToString() );
                    JavaScriptObject jsObj = Deserialize( data );
                    if ( jsObj == null )
                    {
                      Console.WriteLine( "WTF" );
                    }
                    ModelEvent modelEvent = new ModelEvent( messageId, parentId, jsObj );
                    if ( jsObj != null )
                    {
                      dispatcher_.BeginInvoke(
                        new TCPClientThreadDelegate( MainThreadTCPClientDataReceived ),
                        new Object[] { new ProtocolEventArgs( OBJECT_MODEL, modelEvent ) } );
                    }
                    readMessage = true;
                    data = "";
                  }
                }
              }
            }
            log_.LogMsg( 5, "TCPClient", "Partial: " + data );
            log_.LogMsg( 5, "TCPClient", "   pid: " + parentId.ToString() );
          }
          else
          {
            Thread.Sleep( 250 );
          }
        }
        client.Close();
      }
      catch ( Exception e )
      {
        Console.WriteLine( "Error..... " + e.StackTrace );
        // Any exception, including the IOException from EnsureBytes, reaches the UI as a closed
        // connection; the finally block closes the socket on every path.
        dispatcher_.BeginInvoke(
          new TCPClientThreadDelegate( MainThreadTCPClientDataReceived ),
          new Object[] { new ProtocolEventArgs( CONNECTION_CLOSED, null ) } );
      }
      finally
      {
        client.Close();
      }
    }
  }
}
