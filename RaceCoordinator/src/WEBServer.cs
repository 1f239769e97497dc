/*
 * Runs an HTTP listener that answers two kinds of request: paths starting with /api get a JSON
 * object whose "r" array is filled by handlers picked from the bits of the q query parameter, and
 * every other path is served as a file from the configured static folder, optionally through a
 * byte cache. Init reads the settings and starts, restarts or stops the listener, and it can be
 * called again after settings change. Each accepted request is passed from a pool thread onto the
 * UI dispatcher and handled there. Only then is the next accept armed, so requests run one at a
 * time and read currentRace_ without locking.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace RaceCoordinator
{
  class WEBServer : IDisposable
  {
    // Query bitmasks for section of interest
    public static int QUERY_TRACK_DATA = 0x0001;
    public static int QUERY_RACE_DATA = 0x0002;
    public static int QUERY_HEAT_DATA = 0x0004;
    public static int QUERY_RACE_DRIVER_DATA = 0x0008;
    public static int QUERY_HEAT_DRIVER_DATA = 0x0010;
    public static int QUERY_HEAT_DRIVER_LAP_DATA = 0x0020;
    public static int QUERY_RACE_CONFIG_DATA = 0x0080;
    public static int QUERY_RACE_DIRECTOR = 0x0100;

    private bool isDisposed_;
    private Settings settings_ = null;
    private Dispatcher uiDispatcher_ = null;
    private HttpListener listener_ = null;
    private String uri_ = null;
    /// <summary>
    /// Passed as-is to every query handler, so handlers see null until SetCurrentRace has been
    /// called.
    /// </summary>
    private Race currentRace_ = null;

    // Query handlers
    Hashtable queryHandlers_ = new Hashtable();

    private String baseDir_ = null;
    private int cacheSize_ = 0;
    /// <summary>
    /// Null means caching is off; entries are keyed by the combined file path built per request.
    /// </summary>
    private Cache fileCache_ = null;

    public WEBServer(Dispatcher dispatcher, Settings settings)
    {
      uiDispatcher_ = dispatcher;
      settings_ = settings;

      // Keys are boxed ints equal to the bitmask, so the per-bit lookup in
      // MainThreadWEBServerDataReceived finds a handler only when the bit matches a key exactly;
      // bit 0x0040 has no entry.
      queryHandlers_.Add(QUERY_TRACK_DATA, new WEBTrackDataQueryHandler());
      queryHandlers_.Add(QUERY_RACE_DATA, new WEBRaceDataQueryHandler());
      queryHandlers_.Add(QUERY_RACE_DRIVER_DATA, new WEBRaceDriverDataQueryHandler());
      queryHandlers_.Add(QUERY_HEAT_DATA, new WEBHeatDataQueryHandler());
      queryHandlers_.Add(QUERY_HEAT_DRIVER_DATA, new WEBHeatDriverDataQueryHandler());
      queryHandlers_.Add(QUERY_HEAT_DRIVER_LAP_DATA, new WEBHeatDriverLapDataQueryHandler());
      queryHandlers_.Add(QUERY_RACE_CONFIG_DATA, new WEBRaceConfig());
      queryHandlers_.Add(QUERY_RACE_DIRECTOR, new WEBRaceDirector(settings_));

      // Runs the same setup as a later settings change, so a server enabled in settings starts
      // listening as soon as it is constructed.
      Init();
    }

    /// <summary>
    /// The finalizer path passes false, so only an explicit Dispose stops the listener.
    /// </summary>
    ~WEBServer()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!isDisposed_)
      {
        if (disposing)
        {
          currentRace_ = null;
          FInit();
        }
      }

      // Set on both paths, so a second Dispose or a later finalizer run does nothing.
      isDisposed_ = true;
    }

    void FInit()
    {
      if (listener_ != null)
      {
        // A pending accept callback that still arrives after this finds listener_ null and ends in
        // the outer catch without arming another accept.
        listener_.Stop();
        listener_ = null;
      }

      uri_ = null;
    }

    /// <summary>
    /// Initialize the web server based upon user configuration.  The server
    /// will only be started when enabled.  It will also bind to a listener
    /// interface as setup in configuration.
    /// </summary>
    public void Init()
    {
      Boolean enable = settings_.GetBool("WebServerEnabled");
      if (enable == true) 
      {
        // Value is in megabytes; zero or negative disables the file cache.
        cacheSize_ = settings_.GetInt("WebServerCacheSizeMb");
        if (cacheSize_ <= 0)
        {
          fileCache_ = null;
        }
        else
        {
          fileCache_ = new Cache(cacheSize_);
        }

        baseDir_ = settings_.GetString("WebServerStaticBase");
        // A missing static folder stops the whole listener, so the /api queries go down as well as
        // the file serving.
        if (!Directory.Exists(baseDir_))
        {
          String msg = "Unable to find RCLive directory '" + baseDir_ + "'";
          System.Windows.Forms.MessageBox.Show(msg, "RCLive Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
          fileCache_ = null;
          FInit();
          return;
        }

        String uri = settings_.GetString("WebServerListener");
        // Re-running Init with an unchanged listener setting keeps the running listener; only a
        // different value stops it so the block below can bind the new prefix.
        if (listener_ != null)
        {
          String prefix = uri.StartsWith("http") ? uri : "http://+:" + uri + "/";
          if (!prefix.EndsWith("/"))
          {
            prefix += "/";
          }
          if (prefix.CompareTo(uri_) != 0)
          {
            FInit();
          }
        }

        if (listener_ == null)
        {
          try
          {
            listener_ = new HttpListener();
            if (uri.StartsWith("http"))
            {
              uri_ = uri;
            }
            else
            {
              uri_ = "http://+:" + uri + "/";
            }

            if (!uri_.EndsWith("/"))
            {
              uri_ += "/";
            }

            listener_.Prefixes.Add(uri_);
            listener_.Start();

            // Arms only the first accept; each later one is armed after the previous request has
            // been handled.
            listener_.BeginGetContext(new AsyncCallback(GetContextCallback), listener_);
          }
          catch (Exception e)
          {
            String[] errs = {e.Message};
            String msg = "Cannot initialize RCLive.  Most likely a configuration issue or lack of administrative privelges.  Details: ";
            for (int n = 0; n < errs.Length; ++n)
            {
                msg += errs[n];
            }
            System.Windows.Forms.MessageBox.Show(msg, "RCLive Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            // Both are cleared so the next Init call tries a fresh bind instead of comparing
            // against a failed prefix.
            listener_ = null;
            uri_ = null;
          }
        }
      }
      else
      {
        fileCache_ = null;
        FInit();
      }
    }

    delegate void WEBServerThreadDelegate(IAsyncResult result);

    /// <summary>
    /// This code is called once the web server has received input and is
    /// delegated to the main thread.  It will decode the request and
    /// handle the requests return any data or serve static files.
    /// This code should be thread safe.
    /// </summary>
    /// <param name="result"></param>
    private void MainThreadWEBServerDataReceived(IAsyncResult result)
    {
      try
      {
        HttpListenerContext ctx = listener_.EndGetContext(result);
        HttpListenerRequest request = ctx.Request;
        HttpListenerResponse response = ctx.Response;
        // 404 is the default. It stays when the file is missing or lies outside the base folder,
        // and when any API handler reports failure.
        ctx.Response.StatusCode = (int)HttpStatusCode.NotFound;
        try
        {
          String url = request.Url.LocalPath;
          if (url.StartsWith("/api"))
          {
            double version = -1.0;
            // For "/api/v1.5" the pieces are "api" and "v1.5", giving version 1.5; a bad number
            // leaves -1.0.
            String[] pieces = url.Split(new String[] { @"/" }, StringSplitOptions.RemoveEmptyEntries);
            if ((pieces.Length > 1) && (pieces[0].CompareTo("api") == 0))
            {
              if (pieces[1].StartsWith("v") || pieces[1].StartsWith("V"))
              {
                String verString = pieces[1].Substring(1);
                try
                {
                  version = Convert.ToDouble(verString);
                }
                catch { }
              }
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("{");

            // Append the query transaction id
            String tid = request.QueryString.Get(@"tid");
            if (tid != null)
            {
              sb.Append(WEBBaseQueryHandler.GetJSONKeyValuePair("tid", tid));
              sb.Append(", ");
            }

            // Otherwise, data is a bitmask of what we need to hand back
            sb.Append(WEBBaseQueryHandler.GetJSONArrayKeyStart("r"));
            // Convert.ToInt32 returns 0 for a null string, so a request without q gets an empty
            // "r" array. A non-numeric q throws, and the request ends with 501.
            Int32 queries = Convert.ToInt32(request.QueryString.Get(@"q"));
            bool first = true;
            bool ok = true;
            // Bits are walked from lowest to highest, so the order of results follows bit
            // position. For q=6, race data comes before heat data.
            for (int query = 0; query < 32; ++query)
            {
              int queryMask = 1 << query;
              if ((queries & queryMask) != 0)
              {
                WEBBaseQueryHandler handler = queryHandlers_[queryMask] as WEBBaseQueryHandler;
                if (handler != null) // we might not have one, android app does not send all yet, i.e. driver data
                {
                  if (first == false)
                  {
                    sb.Append(@",");
                  }
                  first = false;

                  // ok is the AND of every handler result, so one false leaves the 404 status
                  // while the JSON body is still written.
                  ok &= handler.Handle(currentRace_, sb, request);
                }
              }
            }
            sb.Append(WEBBaseQueryHandler.GetJSONArrayKeyEnd());

            sb.Append("}");

            if (ok)
            { 
              response.StatusCode = (int)HttpStatusCode.OK;
            }

            String json = sb.ToString();
            // The JSON is sent as text/html with no-cache headers. It also allows any origin, so
            // pages loaded from another host can poll it.
            byte[] buffer = Encoding.UTF8.GetBytes(json);
            response.ContentType = "text/html";
            response.AddHeader("Cache-Control", "no-cache, must-revalidate");
            response.AddHeader("Expires", "Mon, 26 Jul 1997 05:00:00 GMT");
            response.AddHeader("Access-Control-Allow-Origin", "*");
            using (System.IO.Stream stream = response.OutputStream)
            {
              stream.Write(buffer, 0, buffer.Length);
              stream.Flush();
            }
          }
          else
          {
            String fileName = url;
            // no file on URI means we give the default board page
            if (url.CompareTo(@"/") == 0)
            {
              // An empty path maps to the configured default board page name.
              fileName = settings_.GetString("WebServerDefaultPage");
            }
            // For "/board/index.html" this joins a backslash and forward slashes; Path.GetFullPath
            // in IsInsideBaseDir normalises them.
            String filePath = baseDir_ + @"\" + fileName;
            if (IsInsideBaseDir(filePath) && (File.Exists(filePath) == true))
            {

              byte[] buffer;
              if (fileCache_ != null)
              {
                // A cached entry is returned without checking the disk, so edits to a file are not
                // served while its bytes remain in the cache.
                buffer = fileCache_[filePath] as byte[];
                if (buffer == null)
                {
                  buffer = File.ReadAllBytes(filePath);
                  fileCache_[filePath] = buffer;
                }
              }
              else
              {
                buffer = File.ReadAllBytes(filePath);
              }

              // Stays true for every type except .html, .css and .js, which clear it below.
              bool noCache = true;

              response.StatusCode = (int)HttpStatusCode.OK;
              if (filePath.EndsWith(".html"))
              {
                noCache = false;
                response.ContentType = "text/html";
              }
              else if (filePath.EndsWith(".css"))
              {
                noCache = false;
                response.ContentType = "text/css";
              }
              else if (filePath.EndsWith(".js"))
              {
                noCache = false;
                response.ContentType = "application/x-javascript";
              }
              else if (filePath.EndsWith(".gif"))
              {
                response.ContentType = "image/gif";
              }
              else if ((filePath.EndsWith(".jpg")) || (filePath.EndsWith(".jpeg")))
              {
                response.ContentType = "image/jpeg";
              }
              else if (filePath.EndsWith(".tiff"))
              {
                response.ContentType = "image/tiff";
              }
              else if (filePath.EndsWith(".png"))
              {
                response.ContentType = "image/png";
              }
              else if (filePath.EndsWith(".bmp"))
              {
                response.ContentType = "image/bmp";
              }
              else if (filePath.EndsWith(".mp3"))
              {
                response.ContentType = "audio/mpeg";
              }
              else if (filePath.EndsWith(".wav"))
              {
                response.ContentType = "audio/wav";
              }
              else
              {
                response.ContentType = "application/octet-stream";
              }

              // The one-day max-age header goes out when the cache is on or noCache is still true;
              // only text types with the cache off get the no-cache headers.
              if ((fileCache_ != null) || (noCache == true))
              {
                // Cache here too
                response.AddHeader("Cache-Control", "max-age=86400, must-revalidate");
              }
              else
              {
                response.AddHeader("Cache-Control", "no-cache, must-revalidate");
                response.AddHeader("Expires", "Mon, 26 Jul 1997 05:00:00 GMT");
              }

              using (System.IO.Stream stream = response.OutputStream)
              {
                stream.Write(buffer, 0, buffer.Length);
                stream.Flush();
              }
            }
          }
        }
        catch
        {
          // Any exception while building or writing the response, including a failed file read or
          // a bad q value, turns into 501.
          response.StatusCode = (int)HttpStatusCode.NotImplemented;
        }
        finally
        {
          // Always closes the response so the client is released, whatever the outcome.
          response.Close();
        }
      }
      catch
      {
      }
      // Sits after both tries, so neither a failed request nor a failed EndGetContext stops the
      // accept loop. It is skipped when the listener was stopped or replaced since this accept.
      try
      {
        if ((listener_ != null) && (result.AsyncState == listener_))
        {
          listener_.BeginGetContext(new AsyncCallback(GetContextCallback), listener_);
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Returns true when the given path resolves to a location within the
    /// static base directory.
    /// </summary>
    /// <param name="filePath"></param>
    private bool IsInsideBaseDir(String filePath)
    {
      try
      {
        // Resolves the base folder and adds one trailing separator. That way "C:\rc" does not
        // accept "C:\rcx\page.html", and a path containing ".." is compared after it has been
        // resolved.
        String basePath = Path.GetFullPath(baseDir_).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        String fullPath = Path.GetFullPath(filePath);
        return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
      }
      catch
      {
        // Paths that GetFullPath rejects count as outside the folder, so the request ends as 404.
        return false;
      }
    }

    // NOTE: Need to decode any strings that would use %20 and the like...use this for text fields in the json body that need to be decoded that came from another API
    private String DecodeFrom64(string encodedData)
    {
      byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
      return System.Text.Encoding.UTF8.GetString(encodedDataAsBytes);
    }

    /// <summary>
    /// This function is failure safe.  It is called from the non-main
    /// thread so it delegates all calls to the main thread.
    /// </summary>
    /// <param name="result"></param>
    public void GetContextCallback(IAsyncResult result)
    {
        // BeginInvoke queues the work and returns at once, so the pool thread never waits. All
        // request handling then runs on the dispatcher's thread.
        uiDispatcher_.BeginInvoke(new WEBServerThreadDelegate(MainThreadWEBServerDataReceived), new Object[] { result });
    }

    /// <summary>
    /// Set the current active race for queries, call after the race has been
    /// created or updated.
    /// </summary>
    /// <param name="race"></param>
    public void SetCurrentRace(Race race)
    {
      // Only the reference is stored; handlers read the race when each query arrives, so changes
      // made to the same object show up in later responses.
      currentRace_ = race;
    }
  }
}
