/*
 * Gives each derived model an id from a shared counter and an IsChanged flag. The constructor
 * subscribes the object to its own PropertyChanged event, so notifying any other property sets the
 * flag, while AcceptChanges clears it. Each notification reaches local listeners first, then the
 * TCP server instance if one exists.
 */
using System;
using System.ComponentModel;
using System.Collections;
using Newtonsoft.Json;

namespace RaceCoordinator
{
  public abstract class ModelBase : IChangeTracking, INotifyPropertyChanged
  {
    static long nextObjId_ = 1;
    long objId_;

    private readonly object notifyingObjectIsChangedSyncRoot_ = new object();
    private bool notifyingObjectIsChanged_;

    public ModelBase()
    {
      PropertyChanged += OnNotifiedOfPropertyChanged;

      // Ids start at 1 and rise by one per construction, so the first object gets 1 and the second
      // 2; the ObjectId setter can overwrite this later.
      objId_ = System.Threading.Interlocked.Increment(ref nextObjId_) - 1;
    }

    private void OnNotifiedOfPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Skipping IsChanged keeps the flag's own notification from setting it again, so
      // AcceptChanges can leave it false.
      if (e != null && !string.Equals(e.PropertyName, "IsChanged", StringComparison.Ordinal))
      {
        IsChanged = true;
      }
    }

    public long ObjectId
    {
      get { return objId_; }
      set { objId_ = value; }
    }

    [JsonIgnore]
    public bool IsChanged
    {
      get
      {
        lock (notifyingObjectIsChangedSyncRoot_)
        {
          return notifyingObjectIsChanged_;
        }
      }
      protected set
      {
        lock (notifyingObjectIsChangedSyncRoot_)
        {
          if (!Equals(notifyingObjectIsChanged_, value))
          {
            notifyingObjectIsChanged_ = value;
            NotifyPropertyChanged("IsChanged");
          }
        }
      }
    }

    public void AcceptChanges()
    {
      IsChanged = false;
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public void NotifyPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
      // The server send runs even when no local handler is subscribed.
      TCPServer server = TCPServer.INSTANCE;
      if (server != null)
      {
        server.Send(this, propertyName);
      }
    }

    public abstract Hashtable ToHashtable();
  }
}
